/*
 * Counts wrong password entries for the whole process under one lock and freezes entry after a set
 * number of consecutive misses. StillFrozenSeconds reports the time left, Fail records a miss and
 * may start a freeze, and Reset clears all three fields.
 */
using System;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 密码输错计数与冻结（本进程内所有密码框共用一份）。
    /// 连续输错 N 次冻结一次，冻结时长从设定值起每次翻倍（30 秒 → 1 分钟 → 2 分钟…）；输对一次全部清零。
    /// </summary>
    internal static class PasswordFailures
    {
        private static readonly object Sync = new object();
        private static int _failures;
        private static int _freezes;
        private static DateTime _frozenUntil = DateTime.MinValue;

        /// <summary>冻结还剩几秒；&lt;= 0 表示没有冻结。</summary>
        public static int StillFrozenSeconds()
        {
            lock (Sync)
            {
                // The result is rounded up, so 0.3 s left reports 1 rather than 0.
                return (int)Math.Ceiling((_frozenUntil - DateTime.Now).TotalSeconds);
            }
        }

        /// <summary>记一次输错；到达次数时开始冻结并返回冻结秒数，否则返回 0。</summary>
        public static int Fail(int maxFailures, int freezeSeconds)
        {
            lock (Sync)
            {
                _failures++;
                // A maxFailures below 1 counts as 1, so every miss freezes. With 5, the fifth call
                // passes this check and the count restarts from zero.
                if (_failures < Math.Max(1, maxFailures)) return 0;
                _failures = 0;
                // 上限 2^10 倍，避免移位溢出
                int sec = Math.Max(1, freezeSeconds) * (1 << Math.Min(_freezes, 10));
                _freezes++;
                _frozenUntil = DateTime.Now.AddSeconds(sec);
                return sec;
            }
        }

        public static void Reset()
        {
            lock (Sync)
            {
                _failures = 0;
                _freezes = 0;
                _frozenUntil = DateTime.MinValue;
            }
        }
    }
}
