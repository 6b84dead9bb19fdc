/*
 * Ends processes by name within the current logon session, sparing a protected list plus the
 * helper's own two process names, and guesses from a browser window title whether a blocked site
 * is open. KillApps and KillAllBrowsers share one loop: each name goes through IsProtected, is
 * added to a comma-separated skipped string if protected, and otherwise goes to KillByName.
 * MatchBlockedSiteInTitle normalizes each blocked domain through HostsBlocker and reduces it with
 * BrandToken to a core word. Words that are short or listed in GenericTokens are dropped, and
 * DescribeToken applies the same reduction for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace KidsPCGuard.Core
{
    // 按名结束进程：只影响当前用户会话内的进程。
    // 受保护名单内的进程一律不动。
    internal static class ProcessGuard
    {
        // 返回成功结束的数量；skipped = 因受保护而跳过的名单（供提示）
        public static int KillApps(IEnumerable<string> names, ICollection<string> protectedList, out string skipped)
        {
            int killed = 0;
            skipped = "";
            // A null list yields zero kills and an empty skipped string; empty names are ignored
            // rather than reported.
            if (names == null) return 0;
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                // Example: names {"game", "notepad"} with notepad protected returns the kill count
                // for game and sets skipped to "notepad".
                if (IsProtected(n, protectedList))
                {
                    if (skipped.Length > 0) skipped += ", ";
                    skipped += n;
                    continue;
                }
                killed += KillByName(n);
            }
            return killed;
        }

        public static bool IsProtected(string processName, ICollection<string> protectedList)
        {
            if (string.IsNullOrEmpty(processName)) return true; // 名称未知：保守不杀
            if (protectedList != null)
            {
                foreach (string p in protectedList)
                {
                    // The comparison ignores case, so a protected entry matches however the caller
                    // capitalized the name.
                    if (string.Equals(p, processName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            // 助手自身永远不能被自己杀掉
            if (string.Equals(processName, "kidsPCGuard", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(processName, "guardwatchdog", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static int KillByName(string processName)
        {
            int count = 0;
            Process[] procs;
            // An enumeration failure is logged and counted as zero kills, so one bad name does not
            // stop the caller's loop over the rest.
            try { procs = Process.GetProcessesByName(processName); }
            catch (Exception ex)
            {
                Log.Warn("枚举进程失败 " + processName + ": " + ex.Message);
                return 0;
            }
            foreach (Process p in procs)
            {
                try
                {
                    if (!IsSameSession(p)) { p.Dispose(); continue; } // 不碰其他登录者的进程
                    // Only processes in this process's session reach here, and count rises only
                    // after Kill returns without throwing.
                    p.Kill();
                    count++;
                    Log.Info("已结束进程 " + processName + " (pid " + SafeId(p) + ")");
                }
                catch (Exception ex)
                {
                    Log.Warn("结束进程失败 " + processName + ": " + ex.Message);
                }
                finally
                {
                    // Dispose runs in finally so each handle returned by the enumeration is
                    // released even when Kill throws.
                    try { p.Dispose(); } catch { }
                }
            }
            return count;
        }

        private static int SafeId(Process p)
        {
            // Reading Id can throw once the process has exited, so the log line falls back to 0.
            try { return p.Id; } catch { return 0; }
        }

        private static bool IsSameSession(Process p)
        {
            try
            {
                return p.SessionId == Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                // If either session id cannot be read, the process is treated as belonging to
                // another session and is spared.
                return false;
            }
        }

        public static bool IsRunning(string processName)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(processName);
                // All enumerated handles are disposed before returning; an enumeration failure
                // reports not running.
                try { return ps.Length > 0; }
                finally { foreach (Process p in ps) try { p.Dispose(); } catch { } }
            }
            catch { return false; }
        }

        // 结束浏览器类进程，受保护的跳过。
        public static int KillAllBrowsers(ICollection<string> browserList, ICollection<string> protectedList, out string skipped)
        {
            int killed = 0;
            skipped = "";
            // Same loop as KillApps, so a browser that is also in the protected list is reported
            // in skipped instead of killed.
            if (browserList == null) return 0;
            foreach (string b in browserList)
            {
                if (string.IsNullOrEmpty(b)) continue;
                if (IsProtected(b, protectedList))
                {
                    if (skipped.Length > 0) skipped += ", ";
                    skipped += b;
                    continue;
                }
                killed += KillByName(b);
            }
            return killed;
        }

        // 判断某窗口标题是否“正在访问”拦截名单里的域名（启发式）。
        // 规则：窗口属于浏览器进程 + 标题里出现被拦域名的主干词（去掉常见子域和后缀后的第一段）。
        // 返回命中的域名，未命中返回 null。
        // 主干词太短或过于通用时不参与匹配，避免误杀无辜窗口。
        public static string MatchBlockedSiteInTitle(string windowTitle, string procName, ICollection<string> blockedSites, ICollection<string> browsers)
        {
            if (string.IsNullOrEmpty(windowTitle) || blockedSites == null || blockedSites.Count == 0) return null;
            // A null browsers list skips the process check entirely; with a non-null list, an
            // empty or unlisted process name returns null.
            if (browsers != null && !Contains(browsers, procName)) return null;

            // 规范化匹配目标：窗口标题全小写
            string titleLower = windowTitle.ToLowerInvariant();

            foreach (string site in blockedSites)
            {
                string norm = HostsBlocker.NormalizeDomain(site);
                // Sites that HostsBlocker cannot normalize are ignored.
                if (norm == null) continue;
                // 只取第一个点之前的主干
                //  example123.com     → "example123"
                //  www.example123.com → "example123"
                string token = BrandToken(norm);
                // 主干太短（少于 4 字符）或为通用词时跳过
                if (token.Length < 4 || GenericTokens.Contains(token)) continue;
                // The first blocked site whose token appears in the lowercased title wins and its
                // normalized domain is returned; a title "Example123 - Player" contains
                // "example123".
                if (titleLower.Contains(token)) return norm;
            }
            return null;
        }

        // example123.com.cn  → "example123"
        // www.example123.com → "example123"
        // m.example123.com   → "example123"
        public static string BrandToken(string domain)
        {
            if (string.IsNullOrEmpty(domain)) return "";

            // 剥掉常见子域
            string d = domain;
            string[] subdomains = { "www.", "m.", "mobile.", "video.", "api.", "cdn." };
            bool stripped = true;
            while (stripped)
            {
                stripped = false;
                foreach (string k in subdomains)
                {
                    if (d.StartsWith(k, StringComparison.Ordinal) && d.Length > k.Length)
                    {
                        d = d.Substring(k.Length);
                        stripped = true;
                        break;
                    }
                }
            }

            // 保留第一段
            int dot = d.IndexOf('.');
            // No dot, or a dot at index 0, leaves d whole, so "localhost" stays "localhost".
            if (dot > 0) d = d.Substring(0, dot);

            return d;
        }

        private static bool Contains(ICollection<string> list, string value)
        {
            if (list == null || string.IsNullOrEmpty(value)) return false;
            foreach (string s in list)
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The set ignores case, so "News" is excluded the same as "news".
        /// </summary>
        private static readonly HashSet<string> GenericTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // 过于通用的词，不参与标题匹配
            "www", "com", "net", "org", "cn", "gov", "edu", "co", "io", "info", "biz",
            "top", "xyz", "site", "online", "home", "app", "apps", "web", "www2", "m",
            "cdn", "news", "mail", "search", "blog", "shop", "live", "video", "user",
            "login", "google", "chrome", "edge", "firefox", "safari", "opera", "mozilla",
            "microsoft", "windows", "newtab", "about", "blank", "设置", "选项卡", "新标签",
            "主页", "收藏", "历史"
        };

        /// <summary>
        /// Returns the word that title matching uses for a site, the normalized domain when that
        /// word is too short or generic, or the raw input when normalization fails.
        /// </summary>
        public static string DescribeToken(string rawSite)
        {
            string norm = HostsBlocker.NormalizeDomain(rawSite);
            if (norm == null) return rawSite;
            string token = BrandToken(norm);
            if (token.Length < 4 || GenericTokens.Contains(token)) return norm;
            return token;
        }
    }
}
