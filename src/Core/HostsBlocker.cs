using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 通过系统 hosts 文件拦截网站：把域名指向 0.0.0.0。
    /// 我们写的行放在一对标记行之间，Remove 只删这一段，hosts 里其它内容原样保留；
    /// 第一次写入前把原始 hosts 备份到 Paths.HostsBackup，卸载时可整份还原。
    /// 失败一律通过返回值（Ok / Message）告诉调用方，不往外抛。
    /// </summary>
    internal static class HostsBlocker
    {
        private const string BeginMark = "# >>> KidsPCGuard 网站拦截（由程序托管，请勿手改） >>>";
        private const string EndMark = "# <<< KidsPCGuard 网站拦截 <<<";
        /// <summary>
        /// Every blocked name resolves to this non-routable address.
        /// </summary>
        private const string Sink = "0.0.0.0";

        public sealed class Result
        {
            public bool Ok;
            public string Message = "";

            public Result(bool ok, string message)
            {
                Ok = ok;
                Message = message;
            }
        }

        /// <summary>能不能改 hosts：要有管理员权限，而且找得到系统的 hosts 文件。</summary>
        public static bool HasAdminPrivilege
        {
            get
            {
                try
                {
                    // Only ArgumentException from Paths.HostsFile is caught; other exceptions
                    // propagate.
                    return Paths.HostsFile.Length > 0 && AutoStart.IsElevated;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 把用户输入的网址或域名规范成小写域名（去掉协议、路径、端口、开头的 www.）。
        /// 不是有效域名时返回 null。
        /// </summary>
        public static string NormalizeDomain(string raw)
        {
            if (raw == null) return null;
            string s = raw.Trim().ToLowerInvariant();
            int scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) s = s.Substring(scheme + 3);
            int cut = s.IndexOfAny(new[] { '/', '?', '#' });
            if (cut >= 0) s = s.Substring(0, cut);
            int at = s.LastIndexOf('@');
            // This runs after the path is cut, so only an '@' in the authority part is stripped.
            if (at >= 0) s = s.Substring(at + 1);
            int colon = s.IndexOf(':');
            if (colon >= 0) s = s.Substring(0, colon);
            s = s.Trim('.');
            if (s.StartsWith("*.", StringComparison.Ordinal)) s = s.Substring(2);
            if (s.StartsWith("www.", StringComparison.Ordinal)) s = s.Substring(4);
            // Enforces 253 characters overall and at least one dot, so single-label names are
            // rejected.
            if (s.Length == 0 || s.Length > 253 || s.IndexOf('.') < 0) return null;
            foreach (string label in s.Split('.'))
            {
                if (label.Length == 0 || label.Length > 63) return null;
                if (label[0] == '-' || label[label.Length - 1] == '-') return null;
                foreach (char c in label)
                {
                    // Only ASCII letters, digits and hyphens are accepted; other characters reject
                    // the whole name.
                    if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return null;
                }
            }
            return s;
        }

        /// <summary>黑名单 → hosts 行（每个域名本身和它的 www. 子域各一行），去重。</summary>
        public static List<string> BuildEntries(List<string> sites)
        {
            List<string> lines = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (sites == null) return lines;
            foreach (string raw in sites)
            {
                string d = NormalizeDomain(raw);
                if (d == null) continue;
                foreach (string host in new[] { d, "www." + d })
                {
                    if (seen.Add(host)) lines.Add(Sink + " " + host);
                }
            }
            return lines;
        }

        /// <summary>把 hosts 里我们那一段换成当前黑名单。</summary>
        public static Result Apply(List<string> sites)
        {
            try
            {
                string path = Paths.HostsFile;
                string text = File.Exists(path) ? File.ReadAllText(path) : "";
                // The backup is written only once, before the first write. A missing hosts file
                // gives an empty backup.
                if (!File.Exists(Paths.HostsBackup)) File.WriteAllBytes(Paths.HostsBackup, File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]);
                List<string> entries = BuildEntries(sites);
                // New lines follow the file's existing style; an empty or absent file gets CRLF.
                string nl = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
                // Trailing newlines are trimmed so repeated Apply calls do not pile up blank lines
                // before the marker.
                StringBuilder sb = new StringBuilder(StripOurs(text).TrimEnd('\r', '\n'));
                if (sb.Length > 0) sb.Append(nl);
                // The markers are written even when there are no entries.
                sb.Append(BeginMark).Append(nl);
                foreach (string e in entries) sb.Append(e).Append(nl);
                sb.Append(EndMark).Append(nl);
                // UTF-8 keeps the Chinese marker text readable on later reads; no BOM is written.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                Log.Info("hosts 拦截已写入 " + entries.Count + " 条");
                return new Result(true, "已写入 " + entries.Count + " 条拦截规则。");
            }
            catch (Exception ex)
            {
                Log.Warn("写入 hosts 失败: " + ex.Message);
                return new Result(false, "写入 hosts 失败：" + ex.Message);
            }
        }

        /// <summary>只删掉我们写的那一段。</summary>
        public static Result Remove()
        {
            try
            {
                string path = Paths.HostsFile;
                if (!File.Exists(path)) return new Result(true, "hosts 文件不存在，无需清理。");
                string text = File.ReadAllText(path);
                string left = StripOurs(text);
                // The file is written only when our section was actually present.
                if (left != text) File.WriteAllText(path, left, new UTF8Encoding(false));
                return new Result(true, "已清除 hosts 里的拦截规则。");
            }
            catch (Exception ex)
            {
                Log.Warn("清理 hosts 失败: " + ex.Message);
                return new Result(false, "清理 hosts 失败：" + ex.Message);
            }
        }

        /// <summary>用安装前备份的原始 hosts 整份覆盖；没有备份时退回到只删我们那一段。</summary>
        public static string RestoreOriginal()
        {
            try
            {
                if (!File.Exists(Paths.HostsBackup)) return Remove().Message;
                // Overwrites the whole file, including any changes made after the backup was
                // taken.
                File.Copy(Paths.HostsBackup, Paths.HostsFile, true);
                return "hosts 已还原为安装前的原始内容。";
            }
            catch (Exception ex)
            {
                Log.Warn("还原 hosts 失败: " + ex.Message);
                return "还原 hosts 失败：" + ex.Message;
            }
        }

        /// <summary>hosts 里我们那一段现有几条规则；读不到算 0。</summary>
        public static int CurrentEntryCount()
        {
            try
            {
                string path = Paths.HostsFile;
                if (!File.Exists(path)) return 0;
                int n = 0;
                bool inside = false;
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = line.Trim();
                    // Markers must match exactly after trimming. Blank and # lines inside the
                    // section are not counted.
                    if (t == BeginMark) { inside = true; continue; }
                    if (t == EndMark) { inside = false; continue; }
                    if (inside && t.Length > 0 && !t.StartsWith("#", StringComparison.Ordinal)) n++;
                }
                return n;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>去掉标记行之间我们写的那一段，其余行和原来的换行符都不变。</summary>
        private static string StripOurs(string text)
        {
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            List<string> kept = new List<string>();
            bool inside = false;
            // Splits on normalized \n and rejoins with the detected style, so a file that mixes
            // line endings comes back in one style.
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                string t = line.Trim();
                if (t == BeginMark) { inside = true; continue; }
                if (t == EndMark) { inside = false; continue; }
                if (!inside) kept.Add(line);
            }
            return string.Join(nl, kept.ToArray());
        }
    }
}
