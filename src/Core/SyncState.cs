/*
 * Data shapes for cloud sync: executed command ids, a pulled command list, one command with id,
 * action, payload, issue time and signature, and the status snapshot the helper shows, including a
 * pairing code and its expiry.
 */
using System;
using System.Collections.Generic;

namespace KidsPCGuard.Core
{
    // 命令去重状态：已执行过的命令 id
    internal sealed class SyncState
    {
        /// <summary>
        /// The list starts non-null so a fresh instance can be appended to without checks.
        /// </summary>
        public List<string> DoneCommands = new List<string>();
    }

    // 拉取命令的响应信封
    internal sealed class CommandEnvelope
    {
        public List<CloudCommand> Commands = new List<CloudCommand>();
    }

    // 单条云端命令
    internal sealed class CloudCommand
    {
        public string Id = "";
        public string Action = "";
        public string Payload = "";
        public long IssuedAt;
        public string Signature = "";
    }

    // 助手本地可见的同步状态
    internal sealed class SyncStatus
    {
        public bool Enabled;
        public bool Configured;
        public bool Paired;
        public long LastSyncAt;
        public long LastCommandAt;
        public int QueueLength;
        public string LastError = "";
        public long LastErrorAt;
        public int IntervalMinutes;
        public string Url = "";
        public string Device = "";

        // 配对码
        public string PairCode = "";
        public int PairCodeExpiresIn;
    }
}
