/*
 * Appends timestamped lines to one text file per day under a "logs" folder and deletes old files
 * from it. Init must run first: until it sets the folder every write is dropped, and Enabled can
 * switch writing off at any time. All public writers funnel into Write, which holds one lock for
 * both the append and the periodic trim and swallows every I/O error, so logging never throws to
 * the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace KidsPCGuard.Core
{
    internal static class Log
    {
        /// <summary>
        /// Null until Init runs; Write treats null or empty as not initialized and returns.
        /// </summary>
        private static string _dir;
        private static readonly object Sync = new object();
        private static bool _enabled = true;
        /// <summary>
        /// MinValue makes the first successful write after start trigger a trim at once.
        /// </summary>
        private static DateTime _lastTrim = DateTime.MinValue;

        public static void Init(string dataDir)
        {
            // Creation failures are ignored here; later appends to a missing folder then fail and
            // are swallowed in Write.
            _dir = Path.Combine(dataDir, "logs");
            try
            {
                Directory.CreateDirectory(_dir);
            }
            catch
            {
            }
        }

        public static void Enabled(bool value)
        {
            _enabled = value;
        }

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Warn(string msg)
        {
            Write("WARN", msg);
        }

        /// <summary>
        /// Appends the exception's full ToString, stack trace included, after a " | " separator; a
        /// null exception logs the message alone.
        /// </summary>
        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", msg + (ex == null ? "" : " | " + ex.ToString()));
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        private static void Write(string level, string msg)
        {
            if (!_enabled || string.IsNullOrEmpty(_dir))
            {
                return;
            }
            lock (Sync)
            {
                try
                {
                    // Names use the local date with invariant formatting, so each day starts a new
                    // guard-yyyy-MM-dd.log, and a line written around midnight lands in whichever
                    // day DateTime.Now reports.
                    string file = Path.Combine(_dir, "guard-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                    // Each line is the local timestamp, the level in brackets, the thread tag in
                    // brackets, then the message.
                    string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] [{2}] {3}", DateTime.Now, level, SafeThread(), msg);
                    // UTF8Encoding(false) writes no byte-order mark, so appending never inserts
                    // one in the middle of a file.
                    File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(false));
                    // Trim runs at most once every six hours and from inside the lock, so no
                    // append overlaps with deletion.
                    if ((DateTime.Now - _lastTrim).TotalHours >= 6.0)
                    {
                        _lastTrim = DateTime.Now;
                        Trim();
                    }
                }
                catch
                {
                }
            }
        }

        private static string SafeThread()
        {
            try
            {
                // Unnamed threads report as "main", so the tag does not tell an unnamed worker
                // thread from the main one.
                return Thread.CurrentThread.Name ?? "main";
            }
            catch
            {
                return "main";
            }
        }

        private static void Trim()
        {
            try
            {
                // Age is judged by last write time, not by the date in the name; each failed
                // delete is skipped so one locked file does not stop the rest.
                DateTime cutoff = DateTime.Now.AddDays(-30.0);
                string[] files = Directory.GetFiles(_dir, "guard-*.log");
                foreach (string f in files)
                {
                    if (File.GetLastWriteTime(f) < cutoff)
                    {
                        try
                        {
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
