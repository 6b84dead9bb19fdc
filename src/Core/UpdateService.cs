/*
 * Checks for, downloads and starts new installer versions described by a JSON release manifest.
 * ResolveManifestUrl picks the manifest address, either an explicit URL or one derived from the
 * cloud sync base, and appends device and channel. FetchManifest downloads and parses the
 * manifest, and HasUpdate, IsBelowMinimum and MustUpdate compare its versions with CurrentVersion.
 * DownloadInstaller streams the installer to the temp folder and, when the manifest carries a
 * SHA-256, verifies it with a length-independent comparison before returning the path.
 * LaunchInstaller starts it directly, while BeginTwoPhaseUpgrade writes a shutdown flag first and
 * deletes it if the start fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace KidsPCGuard.Core
{
    /// <summary>家长端在云端发布的升级清单。</summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// Fields are filled by Json.Deserialize in FetchManifest; an empty Version means no
        /// update, an empty MinVersion disables the minimum check, and an empty Sha256 skips
        /// verification.
        /// </summary>
        public string Version = "";
        public string Url = "";
        public string Notes = "";
        public bool Force;
        public bool AllowDowngrade;
        public string Sha256 = "";
        public string MinVersion = "";
        public string Channel = "";
    }

    /// <summary>升级清单拉取、判定、下载、拉起安装包。</summary>
    internal static class UpdateService
    {
        // GET /api/release：返回发布单（含 sha256 与回退判定字段）。
        public const string DefaultReleasePath = "/api/release";
        /// <summary>
        /// Six seconds bounds both the response wait and each read for the manifest; the installer
        /// download keeps this response timeout but allows 60 seconds per read.
        /// </summary>
        private const int TimeoutMs = 6000;

        public static string CurrentVersion
        {
            get
            {
                try { return Assembly.GetEntryAssembly().GetName().Version.ToString(); }
                catch { return "0.0.0.0"; }
            }
        }

        // ------------------------------------------------------------------
        // 语义化版本比较（按 "."，每段 Int32，缺段按 0）
        //   返回 -1 / 0 / 1
        // ------------------------------------------------------------------
        public static int CompareVersion(string a, string b)
        {
            int[] va = Parse(a);
            int[] vb = Parse(b);
            for (int i = 0; i < 4; i++)
            {
                if (va[i] != vb[i]) return va[i] < vb[i] ? -1 : 1;
            }
            return 0;
        }

        private static int[] Parse(string v)
        {
            int[] r = new int[4];
            if (string.IsNullOrEmpty(v)) return r;
            string[] parts = v.Split('.');
            for (int i = 0; i < 4 && i < parts.Length; i++)
            {
                int n;
                // A segment that is not a whole integer, such as "2-beta", stays 0, and negative
                // numbers are raised to 0.
                if (int.TryParse(parts[i].Trim(), out n)) r[i] = Math.Max(0, n);   // 只取数值部分
            }
            return r;
        }

        public static string ResolveManifestUrl(AppConfig cfg)
        {
            // Adds no device parameter and takes the channel from cfg.UpdateChannel.
            return ResolveManifestUrl(cfg, "", "");
        }

        public static string ResolveManifestUrl(AppConfig cfg, string deviceId, string channel)
        {
            if (cfg == null) return "";
            string explicitUrl = (cfg.UpdateManifestUrl ?? "").Trim();
            // An explicit UpdateManifestUrl takes precedence over the address derived from
            // CloudSyncUrl; an empty result means there is no manifest to check.
            string baseUrl = explicitUrl.Length > 0
                ? explicitUrl
                : CloudManifestUrl(cfg.CloudSyncUrl);
            if (baseUrl.Length == 0) return "";
            if (string.IsNullOrEmpty(channel)) channel = (cfg.UpdateChannel ?? "").Trim();
            return AppendQuery(baseUrl, deviceId, channel);
        }

        public static string AppendQuery(string url, string deviceId, string channel)
        {
            if (string.IsNullOrEmpty(url)) return "";
            StringBuilder sb = new StringBuilder(url);
            // Uses & when the URL already has a query; device comes before channel and values are
            // percent-escaped, so device "a b" becomes device=a%20b.
            char sep = url.IndexOf('?') >= 0 ? '&' : '?';
            if (!string.IsNullOrEmpty(deviceId))
            {
                sb.Append(sep).Append("device=").Append(Uri.EscapeDataString(deviceId));
                sep = '&';
            }
            if (!string.IsNullOrEmpty(channel))
            {
                sb.Append(sep).Append("channel=").Append(Uri.EscapeDataString(channel));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 把 CloudSyncUrl（例如 https://host:9655）转成清单地址：复用同一协议 + 主机，+ /api/release。
        /// 空 / 解析不出 host 返回 ""（不抛异常）。
        /// </summary>
        public static string CloudManifestUrl(string cloudBase)
        {
            if (string.IsNullOrEmpty(cloudBase)) return "";
            string baseUrl = cloudBase.Trim();
            if (baseUrl.Length == 0) return "";

            int schemeEnd = baseUrl.IndexOf("://", StringComparison.Ordinal);
            // Requires a non-empty scheme before "://" and accepts only http or https, compared in
            // lower case.
            if (schemeEnd <= 0) return "";

            string scheme = baseUrl.Substring(0, schemeEnd).ToLowerInvariant();
            if (scheme != "http" && scheme != "https") return "";

            // Keeps everything after the scheme, including any path, and trims only slashes, so
            // bases with and without a trailing "/" give the same address and a base path gets
            // /api/release appended after it.
            string rest = baseUrl.Substring(schemeEnd + 3).Trim('/');
            if (rest.Length == 0) return "";

            return scheme + "://" + rest + DefaultReleasePath;
        }

        /// <summary>清单给出的版本是否该提醒更新（高于 current，或显式允许降级）。</summary>
        public static bool HasUpdate(UpdateInfo info, string current)
        {
            if (info == null || string.IsNullOrEmpty(info.Version)) return false;
            // Equal versions never count; a lower published version counts only when
            // AllowDowngrade is set.
            int cmp = CompareVersion(info.Version, current);          // 正数 = 新版本更高
            if (cmp > 0) return true;
            if (cmp < 0 && info.AllowDowngrade) return true;
            return false;
        }

        /// <summary>硬阻断判定：current 是否低于 MinVersion。MinVersion 为空恒返回 false。</summary>
        public static bool IsBelowMinimum(UpdateInfo info, string current)
        {
            if (info == null || string.IsNullOrEmpty(info.MinVersion)) return false;
            return CompareVersion(current, info.MinVersion) < 0;
        }

        /// <summary>是否必须升级（force=true 或低于 MinVersion）。</summary>
        public static bool MustUpdate(UpdateInfo info, string current)
        {
            if (info == null) return false;
            // Force makes the update mandatory regardless of how the versions compare.
            return info.Force || IsBelowMinimum(info, current);
        }

        /// <summary>拉取并解析升级清单；失败/无清单返回 null（绝不抛异常）。</summary>
        public static UpdateInfo FetchManifest(string manifestUrl)
        {
            int ignored;
            return FetchManifest(manifestUrl, out ignored);
        }

        /// <summary>
        /// 同拉取，额外输出 HTTP 状态码（供调用方做回退判定使用）；语义同 FetchManifest。
        /// </summary>
        public static UpdateInfo FetchManifest(string manifestUrl, out int httpStatus)
        {
            // Stays 0 when no response arrives, such as on a bad URL or timeout; a non-OK success
            // like 204 returns null with its code, and error codes like 404 are read from the
            // WebException's response.
            httpStatus = 0;
            if (string.IsNullOrEmpty(manifestUrl)) return null;
            HttpWebRequest req = null;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(manifestUrl);
                req.Method = "GET";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    httpStatus = (int)res.StatusCode;
                    if (res.StatusCode != HttpStatusCode.OK) { return null; }
                    using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                    {
                        string json = sr.ReadToEnd();
                        UpdateInfo info = Json.Deserialize<UpdateInfo>(json);
                        // A manifest without Version or Url counts as no manifest; if reading or
                        // parsing throws, httpStatus may already be 200 while null is returned.
                        if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Url))
                        { return null; }
                        return info;
                    }
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null) httpStatus = (int)hr.StatusCode;
                Log.Warn("拉取升级清单失败: " + wex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("拉取升级清单失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 把安装包下载到系统临时目录，返回绝对路径；失败返回 null。
        /// version 仅用于文件名；progress 可为 null（回调 0..100，无法读到长度也照常流式落盘）。
        /// </summary>
        public static string DownloadInstaller(string url, string version)
        {
            return DownloadInstaller(url, version, "", null);
        }

        public static string DownloadInstaller(string url, string version, string sha256, Action<int> progress)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // The version string goes into the file name unchanged, and FileMode.Create overwrites
            // any file already there with that name.
            string path = Path.Combine(Path.GetTempPath(), "KidsPCGuard-setup-" + version + ".exe");
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = 60000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (Stream rs = res.GetResponseStream())
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // ContentLength is -1 when the server sends no length, so only the final 100
                    // is reported; with a length, progress is got*100/total in long arithmetic, so
                    // 32768 of 65536 bytes reports 50.
                    long total = res.ContentLength;
                    byte[] buf = new byte[64 * 1024];
                    long got = 0;
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        got += n;
                        if (progress != null && total > 0)
                        {
                            progress((int)Math.Min(100, got * 100 / total));
                        }
                    }
                    if (progress != null) progress(100);
                }
                // 清单带 sha256 时下载后必校验，不符删文件返回 null（绝不拉起损坏/被替换的 setup）。
                if (!string.IsNullOrEmpty(sha256))
                {
                    // Hashing runs after the using block has closed the file, so the whole
                    // download is read back from disk.
                    string actual = Sha256File(path);
                    if (!FixedTimeHexEquals(actual, sha256))
                    {
                        Log.Error("安装包 SHA-256 校验失败，已删除可疑文件，期望 "
                                  + NormalizeHex(sha256) + "，实际 " + actual, null);
                        try { File.Delete(path); } catch { }   // 删掉可疑文件
                        return null;
                    }
                    Log.Info("安装包 SHA-256 校验通过");
                }
                // 读取程序集名称：文件不完整或不是程序集时抛异常，走下面的清理分支
                AssemblyName.GetAssemblyName(path);
                return path;
            }
            catch (Exception ex)
            {
                Log.Error("下载安装包失败", ex);
                // A failure anywhere from the request to the assembly-name read deletes the
                // partial file and returns null, so callers never get a path to a half-written
                // download.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
        }

        /// <summary>计算文件 SHA-256（小写 hex，64 字符）；读失败返回 ""。</summary>
        public static string Sha256File(string path)
        {
            try
            {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    // Two lowercase hex digits per byte give 64 characters for the 32-byte digest.
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("计算 SHA-256 失败: " + ex.Message);
                return "";
            }
        }

        /// <summary>expected 为空视为跳过校验（返回 true）；否则校验文件 SHA-256 == expected（忽略大小写与空白）。</summary>
        public static bool VerifySha256(string path, string expected)
        {
            if (string.IsNullOrEmpty(expected)) return true;           // 清单无 sha256 → 跳过校验
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string actual = Sha256File(path);
            // An empty actual hash means the file could not be read, so it is rejected whatever
            // expected contains.
            return actual.Length > 0 && FixedTimeHexEquals(actual, expected);
        }

        private static string NormalizeHex(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Keeps only hex digits, lower-cased, so "AB:cd 12" becomes "abcd12" and
                // separators or whitespace do not affect the comparison.
                if (Uri.IsHexDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 定长比较两个 hex 摘要：不因首个差异而早退。
        /// 长度不同也照常走完全部 diff 计算，最后才合并出判定结果。
        /// </summary>
        internal static bool FixedTimeHexEquals(string a, string b)
        {
            string na = NormalizeHex(a);
            string nb = NormalizeHex(b);
            int maxLen = Math.Max(na.Length, nb.Length);
            // A length mismatch is recorded first and the shorter string is padded with '\0', so
            // every position is still XORed: "ab" against "abc" loops three times and returns
            // false.
            int diff = na.Length == nb.Length ? 0 : 1;
            for (int i = 0; i < maxLen; i++)
            {
                char ca = i < na.Length ? na[i] : '\0';
                char cb = i < nb.Length ? nb[i] : '\0';
                diff |= ca ^ cb;
            }
            return diff == 0;
        }

        /// <summary>用默认方式拉起安装包（向导升级），调用方随后让主程序退出以释放文件占用；成功返回 true。</summary>
        public static bool LaunchInstaller(string setupPath)
        {
            if (string.IsNullOrEmpty(setupPath) || !File.Exists(setupPath))
            { return false; }
            try
            {
                // UseShellExecute=true：交给系统外壳按默认方式打开安装包
                ProcessStartInfo start = new ProcessStartInfo(setupPath);
                // Shell execution lets the system open the installer through its file association
                // instead of starting it as a plain process.
                start.UseShellExecute = true;
                Process.Start(start);
                Log.Info("已拉起新版安装包");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("拉起安装包失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 两阶段升级发起端：先写停机标记，再带 /upgrade 拉起安装包，成功后由调用方
        /// 立即退出让出全部文件句柄与互斥体。启动失败时清理标记返回 false：
        /// 安装包没跑起来，守护不得停机，否则等于无限期无计时。
        /// </summary>
        public static bool BeginTwoPhaseUpgrade(string setupPath)
        {
            if (string.IsNullOrEmpty(setupPath) || !File.Exists(setupPath))
            {
                Log.Error("两阶段升级中止：安装包不存在 " + setupPath, null);
                return false;
            }
            try
            {
                // Written before the start so the flag already exists when the installer runs; the
                // catch below deletes it if writing or starting throws.
                File.WriteAllText(Paths.ShutdownFlag, "upgrade");                              // 停机标记
                ProcessStartInfo start = new ProcessStartInfo(setupPath, "/upgrade");
                start.UseShellExecute = true;
                Process.Start(start);
                Log.Info("两阶段升级已启动，主程序即将退出让出文件句柄");
                return true;
            }
            catch (Exception ex)
            {
                try { File.Delete(Paths.ShutdownFlag); } catch { }                              // 拉起失败清标记
                Log.Error("启动升级流程失败", ex);
                return false;
            }
        }
    }
}
