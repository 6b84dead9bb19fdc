/*
 * Plain data holders for device pairing: a code and token with an expiry and used flag, a
 * registration record that adds a name and version, and a status result with bound and paired
 * flags plus a remaining-expiry count.
 */
using System;

namespace KidsPCGuard.Core
{
    // 配对状态
    internal sealed class PairingState
    {
        public string Code = "";
        public string Token = "";
        public long ExpiresAt;
        public bool Used;
    }

    // 配对登记信息
    internal sealed class PairingRegister
    {
        public string Code = "";
        public string Token = "";
        public long ExpiresAt;
        public string Name = "";
        public string Version = "";

        /// <summary>
        /// The parameterless constructor leaves every string empty rather than null.
        /// </summary>
        public PairingRegister() { }

        public PairingRegister(string code, string token, long expiresAt, string name, string version)
        {
            Code = code;
            Token = token;
            ExpiresAt = expiresAt;
            Name = name;
            Version = version;
        }
    }

    // 配对状态查询结果
    internal sealed class PairingStatusDto
    {
        public bool Bound;
        public bool Paired;
        public int ExpiresIn;
    }
}
