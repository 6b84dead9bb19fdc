/*
 * Works out where the program and its data live and builds the program's own file paths from one
 * data folder. DataDir picks that folder on first use, a "Data" folder beside the program if a
 * test write there succeeds and otherwise a folder under the user's roaming application data, and
 * caches the choice for the life of the process, so every data path resolves under the same root.
 * Reading any path built on DataDir creates that folder as a side effect; HostsFile alone is built
 * from the system drive instead.
 */
using System;
using System.IO;
using System.Reflection;

namespace KidsPCGuard.Core
{
    internal static class Paths
    {
        private static string _appDir;
        private static string _dataDir;

        public static string AppDir
        {
            get
            {
                if (_appDir == null)
                {
                    // Cached on first read; BaseDirectory is the folder the process loaded from.
                    _appDir = AppDomain.CurrentDomain.BaseDirectory;
                }
                return _appDir;
            }
        }

        public static string ExePath
        {
            get
            {
                try
                {
                    // GetEntryAssembly can be null under an unmanaged host and Location can be
                    // empty; both cases, the null one as a caught exception, fall through to the
                    // fixed file name beside AppDir.
                    string p = Assembly.GetEntryAssembly().Location;
                    if (!string.IsNullOrEmpty(p))
                    {
                        return p;
                    }
                }
                catch
                {
                }
                return Path.Combine(AppDir, "KidsPCGuard.exe");
            }
        }

        public static string DataDir
        {
            get
            {
                if (_dataDir != null)
                {
                    return _dataDir;
                }
                string preferred = Path.Combine(AppDir, "Data");
                // Probing by an actual write rather than by reading permissions catches read-only
                // media and folders that deny writes without elevation. The choice is made once;
                // later changes in writability do not move the cached path.
                if (CanWrite(preferred))
                {
                    _dataDir = preferred;
                }
                else
                {
                    _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KidsPCGuard");
                }
                // Not wrapped in a catch like CanWrite, so this can throw; _dataDir is already set
                // by then, so the next read returns the path without trying creation again.
                Directory.CreateDirectory(_dataDir);
                return _dataDir;
            }
        }

        /// <summary>
        /// Creates dir as a side effect even when the test write then fails; the probe file is
        /// deleted right after being written.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string test = Path.Combine(dir, ".wtest");
                File.WriteAllText(test, "1");
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string ConfigFile
        {
            get
            {
                return Path.Combine(DataDir, "config.json");
            }
        }

        public static string UsageDir
        {
            get
            {
                return Path.Combine(DataDir, "usage");
            }
        }

        public static string LogDir
        {
            get
            {
                return Path.Combine(DataDir, "logs");
            }
        }

        /// <summary>
        /// dateKey is used as given; DayUsage writes its keys as yyyy-MM-dd.
        /// </summary>
        public static string UsageFile(string dateKey)
        {
            return Path.Combine(UsageDir, "usage-" + dateKey + ".json");
        }

        public static string ShutdownFlag
        {
            get
            {
                return Path.Combine(DataDir, "guard.stopped");
            }
        }

        public static string SyncQueueFile
        {
            get
            {
                return Path.Combine(DataDir, "sync-queue.json");
            }
        }

        public static string PairingFile
        {
            get
            {
                return Path.Combine(DataDir, "pairing.json");
            }
        }

        public static string SyncStateFile
        {
            get
            {
                return Path.Combine(DataDir, "sync-state.json");
            }
        }

        public static string HostsFile
        {
            get
            {
                // Built from the drive root of the system directory, not from SystemDirectory
                // itself: with a system directory of C:\Windows\System32 the result is
                // C:\Windows\System32\drivers\etc\hosts, always under a folder named Windows on
                // that drive.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                return Path.Combine(root, "Windows\\System32\\drivers\\etc\\hosts");
            }
        }

        public static string HostsBackup
        {
            get
            {
                // Kept in DataDir, not beside the hosts file.
                return Path.Combine(DataDir, "hosts.original.bak");
            }
        }
    }
}
