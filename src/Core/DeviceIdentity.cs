using System;
using System.IO;

namespace KidsPCGuard.Core
{
    /// <summary>本机的设备标识：第一次用时随机生成，保存在数据目录的 device.id 里，以后不变。</summary>
    internal static class DeviceIdentity
    {
        private static readonly object Sync = new object();
        private static string _id;

        public static string Get()
        {
            lock (Sync)
            {
                // Cached after the first call; the file is read at most once per process.
                if (_id != null) return _id;
                string path = Path.Combine(Paths.DataDir, "device.id");
                try
                {
                    if (File.Exists(path))
                    {
                        string s = File.ReadAllText(path).Trim();
                        // Content shorter than 16 characters, such as an empty or truncated file,
                        // is replaced with a new id.
                        if (s.Length >= 16) { _id = s; return _id; }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("读取设备标识失败: " + ex.Message);
                }
                _id = SyncAgent.RandomHex(16);
                // If saving fails, the id lasts only for this process, and the next start
                // generates another one.
                try { File.WriteAllText(path, _id); }
                catch (Exception ex) { Log.Warn("保存设备标识失败: " + ex.Message); }
                return _id;
            }
        }
    }
}
