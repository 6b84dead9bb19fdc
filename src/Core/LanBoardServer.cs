/*
 * Serves a read-only family dashboard over one HTTP port: an HTML page whose script polls
 * /lan/status every 10 seconds and renders the JSON it gets back. Start tries listener prefixes in
 * order and runs Loop on a background thread, which passes each request, one at a time, to Handle.
 * Handle answers non-GET methods with 405 and unknown paths with 404, then checks the configured
 * opening window. Outside the window the page shows a notice and the status endpoint returns 403
 * without reading usage data. Inside it, BuildStatus runs on the UI thread through OnUi, and a
 * wait longer than three seconds becomes a 503.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 局域网只读看板 ── 让家里手机/平板看孩子今天用了多久。
    ///
    ///   设计上只开「一扇门」：同一个 HTTP 端口
    ///     GET /            只读看板页面（只能看，没有任何改动入口）
    ///     GET /lan/status  只读数字快照（只能读，不能改配置）
    ///   没有可写接口，也没有密码；凡是非 GET 请求一律 405。
    ///
    ///   隐私：快照只有时长数字与开关状态（用看板自己的一组数据类，
    ///   类型里就不存在应用名 / 窗口标题 / 域名字段）。
    ///
    ///   开放时间取自配置；不在开放时间内时，页面只显示提示，
    ///   状态接口返回 403。
    /// </summary>
    internal sealed class LanBoardServer
    {
        /// <summary>
        /// Used whenever the constructor receives a port outside 1024–65535.
        /// </summary>
        public const int DefaultPort = 29518;
        /// <summary>
        /// How long OnUi waits for the UI thread before throwing TimeoutException.
        /// </summary>
        const int UiTimeoutMs = 3000;

        readonly GuardEngine _engine;
        readonly ConfigStore _store;
        /// <summary>
        /// Target for marshalling BuildStatus onto the UI thread; when null, the snapshot is built
        /// directly on the listener thread.
        /// </summary>
        readonly ISynchronizeInvoke _sync;
        readonly int _port;

        HttpListener _listener;
        Thread _loop;
        /// <summary>
        /// Volatile because Start and Stop write it on the caller's thread while Loop reads it on
        /// its own thread.
        /// </summary>
        volatile bool _running;
        public LanBoardServer(GuardEngine engine, ConfigStore store,
            ISynchronizeInvoke sync, int port)
        {
            _engine = engine;
            _store = store;
            _sync = sync;
            // Example: a requested port of 80 or 70000 becomes 29518.
            _port = (port >= 1024 && port <= 65535) ? port : DefaultPort;
        }
        public int Port { get { return _port; } }
        /// <summary>启动监听。返回 true 表示已生效（含「本来就在跑」）。</summary>
        public bool Start()
        {
            // A second Start while running does nothing and reports success.
            if (_running) return true;
            // 先尝试绑定全部地址，失败再绑定本机局域网地址
            string[] prefixes = new[] {
                "http://+:" + _port + "/"
            };
            // When a LAN address is found, it becomes a second candidate prefix that is tried only
            // if the wildcard "+" binding fails.
            string lan = LocalIPv4();
            if (lan.Length > 0)
                prefixes = new[] { "http://+:" + _port + "/", "http://" + lan + ":" + _port + "/" };
            // 仅测试用：可钉到指定前缀，避免依赖机器当下的网络状态
            if (!string.IsNullOrEmpty(TestOnlyPrefixOverride))
                prefixes = new[] { TestOnlyPrefixOverride };
            // Each candidate gets a fresh HttpListener; the first one that starts wins and
            // launches Loop, and later candidates are never tried.
            foreach (string p in prefixes)
            {
                try
                {
                    var l = new HttpListener();
                    l.Prefixes.Add(p);
                    l.Start();
                    _listener = l;
                    _running = true;
                    _loop = new Thread(Loop);
                    _loop.IsBackground = true;
                    _loop.Start();
                    Log.Info("局域网只读看板已启动: " + p.TrimEnd('/') + "（免登录、只读、仅聚合数字）");
                    return true;
                }
                catch (Exception e)
                {
                    Log.Warn("局域网看板绑定失败 " + p + "：" + e.Message);
                }
            }
            // Reached only after every candidate failed; the message names the URL reservation
            // command for the wildcard prefix.
            Log.Error("局域网看板启动失败（端口 " + _port + "）。"
                + "若确认端口没被占用，可执行："
                + "netsh http add urlacl url=http://+:" + _port + "/ user=Everyone", null);
            _running = false;
            return false;
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so the exception that ends the
            // blocked GetContext call is treated as shutdown rather than logged.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        void Loop()
        {
            // Requests are served one after another, so a status call waiting up to UiTimeoutMs on
            // the UI thread delays the next request.
            while (_running)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = _listener.GetContext();   // 阻塞至有请求；Stop() 后抛错退出
                    Handle(ctx);
                }
                catch (Exception e)
                {
                    // After Stop the flag is false, so the error is silent and the while condition
                    // ends the thread.
                    if (_running) Log.Warn("局域网看板请求异常: " + e.Message);
                }
                finally
                {
                    // Every accepted request is closed here, including failed ones; Send only
                    // writes the status, headers and body.
                    try { if (ctx != null) ctx.Response.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Only GET passes, in any letter case; HEAD, POST and the rest are answered with 405.
        /// </summary>
        public static bool IsReadOnlyMethod(string method)
        {
            return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsStatusPath(string path)
        {
            return string.Equals(path, "/lan/status", StringComparison.OrdinalIgnoreCase);
        }

        void Handle(HttpListenerContext ctx)
        {
            // Uppercased for consistency, although IsReadOnlyMethod already ignores case.
            string method = ctx.Request.HttpMethod.ToUpperInvariant();
            // 路径先归一化为小写再判断
            string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();

            try
            {
                if (!IsReadOnlyMethod(method))
                {
                    // Tells the client which method the 405 response would accept.
                    ctx.Response.Headers.Add("Allow", "GET");
                    Send(ctx, 405, "text/plain; charset=utf-8", "只读看板：只接受 GET 请求");
                    return;
                }

                bool isStatus = IsStatusPath(path);
                // Three aliases serve the same page.
                bool isPage = path == "/" || path == "/board" || path == "/index.html";
                if (!isStatus && !isPage)
                {
                    Send(ctx, 404, "text/plain; charset=utf-8", "没有这个页面");
                    return;
                }

                // 不在开放时间内直接给出提示，且不读取任何使用数据。
                string window;
                // Routing is checked first, so unknown paths get 404 even outside the window.
                if (!IsOpenNow(out window))
                {
                    if (isStatus)
                    {
                        var closed = new BoardClosed();
                        closed.Window = window;
                        closed.Message = "看板当前不在开放时间";
                        // The closed body still carries the window text and server time, so a
                        // client can show when the board reopens.
                        closed.ServerTime = DateTime.Now.ToString("HH:mm:ss");
                        Send(ctx, 403, "application/json; charset=utf-8",
                            Json.Serialize(closed));
                    }
                    else
                    {
                        // The page gets 200 with a notice, while the JSON endpoint signals closure
                        // through its 403 status.
                        Send(ctx, 200, "text/html; charset=utf-8", ClosedHtml(window));
                    }
                    return;
                }

                if (isStatus)
                {
                    // UI 线程忙时短超时，宁可返回 503，也不卡死
                    BoardStatus snap = OnUi(() => BuildStatus());
                    Send(ctx, 200, "application/json; charset=utf-8", Json.Serialize(snap));
                    return;
                }

                // 页面
                Send(ctx, 200, "text/html; charset=utf-8", Html);
            }
            catch (TimeoutException)
            {
                Send(ctx, 503, "text/plain; charset=utf-8", "主界面繁忙，请稍后刷新");
            }
            catch (Exception e)
            {
                Log.Error("局域网看板端点异常 " + path, e);
                // Send already swallows its own errors; the path logged above is the lowercased
                // one.
                try { Send(ctx, 500, "text/plain; charset=utf-8", "内部错误"); }
                catch { }
            }
        }

        // ---------- 开放时间 ----------

        public static bool IsOpenNow(AppConfig cfg, DateTime now)
        {
            // No configuration means no restriction.
            if (cfg == null) return true;
            int from = cfg.LanBoardOpenFrom;
            int to = cfg.LanBoardOpenTo;
            // A negative start or end disables the window.
            if (from < 0 || to < 0) return true;     // 未约定窗口
            // Both ends are clamped to 0–1440 minutes of the day.
            from = ClampMinute(from);
            to = ClampMinute(to);
            // Equal ends mean open all day rather than never.
            if (from == to) return true;              // 起止相同，按全天看
            int m = now.Hour * 60 + now.Minute;
            if (from < to)
                return m >= from && m < to;
            // A window crossing midnight, for example 1260 to 420: 23:00 (1380) and 06:59 (419)
            // are open, while 07:00 (420) is closed.
            return m >= from || m < to;              // 跨午夜，如 21:00-07:00
        }

        public static string OpenWindowText(AppConfig cfg)
        {
            // Repeats IsOpenNow's checks, so the text is empty in exactly the cases where the
            // board is open all day.
            if (cfg == null) return "";
            int from = cfg.LanBoardOpenFrom;
            int to = cfg.LanBoardOpenTo;
            if (from < 0 || to < 0) return "";
            from = ClampMinute(from);
            to = ClampMinute(to);
            if (from == to) return "";
            // Example: 1260 and 420 give "21:00 - 07:00".
            return Hm(from) + " - " + Hm(to);
        }

        static int ClampMinute(int v)
        {
            if (v < 0) return 0;
            // The upper bound is 1440, not 1439, so an end of 1440 means end of day and renders as
            // "24:00".
            if (v > 24 * 60) return 24 * 60;
            return v;
        }

        static string Hm(int minutes)
        {
            // Example: 1260 gives h = 21 and m = 0, so "21:00".
            int h = minutes / 60;
            int m = minutes % 60;
            if (h >= 24) return "24:00";
            return h.ToString("00") + ":" + m.ToString("00");
        }

        bool IsOpenNow(out string window)
        {
            // Window starts empty so it is defined even if the config read throws; any exception
            // there counts as open.
            window = "";
            try
            {
                AppConfig cfg = _store.Clone();
                window = OpenWindowText(cfg);
                return IsOpenNow(cfg, DateTime.Now);
            }
            catch { return true; }
        }

        // ---------- 快照（只含聚合数字） ----------

        BoardStatus BuildStatus()
        {
            // Runs on the UI thread whenever OnUi had to marshal, so the engine and store are read
            // from that thread.
            GuardStatus g = _engine.Snapshot();
            var s = new BoardStatus();
            s.Version = UpdateService.CurrentVersion;
            s.Machine = Environment.MachineName;
            s.ServerTime = DateTime.Now.ToString("HH:mm:ss");
            DateTime today = DateTime.Today;
            s.Date = today.ToString("yyyy-MM-dd");
            s.WeekDay = BoardSnapshot.WeekName((int)today.DayOfWeek);

            s.Counting = g.Counting;
            s.ReasonText = g.ReasonText == null ? "" : g.ReasonText;
            s.Unlimited = g.Unlimited;
            // Math.Round rounds half to even, so 90 s (1.5 min) gives 2 and 150 s (2.5 min) also
            // gives 2.
            s.UsedMinutes = (int)Math.Round(g.UsedSeconds / 60.0);
            s.LimitMinutes = g.LimitMinutes;
            // -1 marks unlimited, which the page's clock() shows as unlimited; otherwise a
            // negative remainder is floored at 0.
            s.RemainingMinutes = g.Unlimited ? -1
                : (int)Math.Max(0, Math.Round(g.RemainingSeconds / 60.0));
            s.PeriodText = g.PeriodText == null ? "" : g.PeriodText;
            s.ForbiddenText = g.ForbiddenText == null ? "" : g.ForbiddenText;
            s.ForbiddenLeftMinutes = g.ForbiddenLeftMinutes;

            LocalApiServer.WeekReport week = BoardSnapshot.BuildWeek(_engine, _store);
            s.WeekTotalMinutes = (int)Math.Round(week.TotalSeconds / 60.0);
            s.WeekAvgMinutes = (int)Math.Round(week.AvgSeconds / 60.0);
            s.WeekRecordedDays = week.Days;
            // Counts the days whose Over flag is set; this total feeds OverLimitDays.
            int over = 0;
            foreach (LocalApiServer.DayStat d in week.Daily)
            {
                var day = new BoardDay();
                day.Date = d.Date;
                day.Week = d.Week;
                day.Minutes = (int)Math.Round(d.TotalSeconds / 60.0);
                day.LimitMinutes = d.LimitMinutes;
                // Compares raw seconds, not rounded minutes: with a 60-minute limit, 3601 s is
                // over even though Minutes shows 60; a limit of 0 or less is never over.
                day.Over = d.LimitMinutes > 0 && d.TotalSeconds > d.LimitMinutes * 60;
                day.Future = IsFuture(day.Date);
                if (day.Over) over++;
                s.Daily.Add(day);
            }
            s.OverLimitDays = over;
            return s;
        }

        static bool IsFuture(string dateKey)
        {
            DateTime d;
            // Parsed with the current culture; a key that does not parse counts as not in the
            // future.
            if (!DateTime.TryParse(dateKey, out d)) return false;
            return d.Date > DateTime.Today;
        }

        // ---------- UI 线程隔离 ----------

        T OnUi<T>(Func<T> f)
        {
            // Calls directly when there is no sync target or the caller is already on the UI
            // thread.
            if (_sync == null || !_sync.InvokeRequired) return f();
            // Queues the delegate on the UI thread. After a timeout it still runs later, but this
            // method never collects its result.
            IAsyncResult ar = _sync.BeginInvoke(f, null);
            if (!ar.AsyncWaitHandle.WaitOne(UiTimeoutMs))
                throw new TimeoutException("UI 线程忙");
            // EndInvoke returns object, so the result is cast back to T.
            return (T)_sync.EndInvoke(ar);
        }

        /// <summary>本机可用的局域网 IPv4，没有则返回空串。</summary>
        public static string LocalIPv4()
        {
            try
            {
                // Returns the first usable IPv4 address, in the order GetAllNetworkInterfaces
                // lists interfaces and their addresses.
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties ip = nic.GetIPProperties();
                    UnicastIPAddressInformationCollection uni = ip.UnicastAddresses;
                    foreach (UnicastIPAddressInformation u in uni)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = u.Address.ToString();
                        // Loopback and link-local (169.254.x.x) addresses are skipped, because
                        // phones on the LAN cannot reach the board through them.
                        if (s.StartsWith("127.", StringComparison.Ordinal)) continue;
                        if (s.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                        return s;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("获取本机局域网地址失败: " + e.Message);
            }
            // Empty on failure or when nothing qualifies, so Start then tries only the wildcard
            // prefix.
            return "";
        }

        static void Send(HttpListenerContext ctx, int code, string contentType, string body)
        {
            // Write failures, such as a client that has gone away, are swallowed; Loop's finally
            // still closes the response.
            try
            {
                // GetBytes emits no byte-order mark, which matches the utf-8 charset in every
                // content type passed in.
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                HttpListenerResponse r = ctx.Response;
                r.StatusCode = code;
                r.ContentType = contentType;
                // no-store keeps browsers from showing cached numbers; the page's fetch also asks
                // for no-store.
                r.Headers.Add("Cache-Control", "no-store");
                r.Headers.Add("X-Content-Type-Options", "nosniff");
                r.Headers.Add("Referrer-Policy", "no-referrer");
                // The length is in bytes: each Chinese character in a body takes three UTF-8
                // bytes.
                r.ContentLength64 = bytes.Length;
                r.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch { }
        }

        /// <summary>
        /// When non-empty, Start binds only this prefix.
        /// </summary>
        internal static string TestOnlyPrefixOverride;

        /// <summary>开放时间外的页面：告诉来访者现在不开放，并显示开放时段。</summary>
        public static string ClosedHtml(string window)
        {
            // An empty window shows a placeholder word; either way the text is HTML-escaped before
            // insertion.
            string win = string.IsNullOrEmpty(window) ? "稍后" : window;
            return
"<!DOCTYPE html>\n" +
"<html lang='zh-CN'>\n" +
"<head>\n" +
"<meta charset='utf-8'>\n" +
"<meta name='viewport' content='width=device-width,initial-scale=1'>\n" +
"<meta name='referrer' content='no-referrer'>\n" +
"<title>KidsPCGuard 看板</title>\n" +
"<style>\n" +
"  body { font-family: 'Microsoft YaHei','PingFang SC',sans-serif; background:#F5F6F8; color:#1F2937;\n" +
"         margin:0; padding:32px 16px; line-height:1.7; }\n" +
"  .card { max-width:520px; margin:40px auto; background:#fff; border-radius:14px;\n" +
"          padding:28px 24px; box-shadow:0 2px 12px rgba(0,0,0,.06); text-align:center; }\n" +
"  .big { font-size:20px; font-weight:600; margin:0 0 10px; }\n" +
"  .win { display:inline-block; margin:14px 0 4px; padding:8px 18px; border-radius:999px;\n" +
"         background:#EEF3FF; color:#3B6EF6; font-size:18px; font-weight:600; letter-spacing:1px; }\n" +
"  .small { font-size:13px; color:#6B7280; }\n" +
"  .foot { max-width:520px; margin:16px auto 0; text-align:center; font-size:12px; color:#9CA3AF; }\n" +
"</style>\n" +
"</head>\n" +
"<body>\n" +
"  <div class='card'>\n" +
"    <p class='big'>看板当前不在开放时间</p>\n" +
"    <div class='win'>" + EscapeHtml(win) + "</div>\n" +
"    <p class='small'>这个时段内不提供查看，是家长在看板设置里约定的。</p>\n" +
"  </div>\n" +
"  <div class='foot'>KidsPCGuard 局域网只读看板 · 不需要登录 · 只有时长数字</div>\n" +
"</body>\n" +
"</html>";
        }

        static string EscapeHtml(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The ampersand is replaced first, so the entities added afterwards are not escaped a
            // second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                    .Replace("\"", "&quot;").Replace("'", "&#39;");
        }


        // ---------- 页面 ----------

        public const string Html =
"<!DOCTYPE html>\n" +
"<html lang='zh-CN'>\n" +
"<head>\n" +
"<meta charset='UTF-8'>\n" +
"<meta name='viewport' content='width=device-width, initial-scale=1'>\n" +
"<meta name='robots' content='noindex,nofollow'>\n" +
"<title>KidsPCGuard 只读看板</title>\n" +
"<style>\n" +
"*{box-sizing:border-box}\n" +
"body{margin:0;background:#f4f6f9;color:#1f2937;font:15px/1.6 'Microsoft YaHei UI','PingFang SC',sans-serif}\n" +
"header{background:#1a2234;color:#fff;padding:14px 18px;display:flex;align-items:center;gap:10px;flex-wrap:wrap}\n" +
"#dot{width:10px;height:10px;border-radius:50%;background:#aeb8cc}\n" +
"header .dev{margin-left:auto;font-size:12px;color:#aeb8cc}\n" +
"main{max-width:720px;margin:16px auto;padding:0 14px 28px}\n" +
".card{background:#fff;border:1px solid #e3e7ee;border-radius:12px;padding:16px 18px;margin-bottom:14px}\n" +
"h2{font-size:14px;margin:0 0 10px;color:#374151}\n" +
".big{font-size:30px;font-weight:700;letter-spacing:.5px}\n" +
".muted{color:#6b7280}\n" +
".small{font-size:12.5px}\n" +
".badge{display:inline-block;padding:2px 10px;border-radius:10px}\n" +
".ok{background:#e7f6ee;color:#0f7a3d}\n" +
".warn{background:#fdf3e3;color:#9a6200}\n" +
".bad{background:#fdecec;color:#a52626}\n" +
"table{width:100%;border-collapse:collapse;font-size:13.5px}\n" +
"th{width:104px;text-align:left;font-weight:400;color:#8a93a5;padding:5px 0;vertical-align:top}\n" +
"td{padding:5px 0;border-bottom:1px solid #f1f4f8}\n" +
".avg{display:flex;gap:6px;align-items:center;flex-wrap:wrap;margin:4px 0 12px}\n" +
".bars{display:flex;gap:8px;align-items:flex-end;height:132px;margin:6px 0 4px}\n" +
".col{flex:1;display:flex;flex-direction:column;justify-content:flex-end;align-items:center;gap:4px;height:100%}\n" +
".bar{width:100%;border-radius:5px 5px 2px 2px;background:#3b6ef6;min-height:3px}\n" +
".bar.over{background:#e03e3e}\n" +
".bar.zero{background:#e3e7ee}\n" +
".bar.future{background:#eef1f5}\n" +
".bar.min{height:3px}\n" +
".lb{font-size:11.5px;color:#6b7280;text-align:center}\n" +
"footer{text-align:center;color:#8a93a5;font-size:12px;padding:4px 16px 26px;line-height:1.8}\n" +
"#err{display:none;padding:9px 12px;border-radius:8px;background:#fdecec;color:#a52626;margin-bottom:12px;font-size:13px}\n" +
"</style>\n" +
"</head>\n" +
"<body>\n" +
"<header><span id='dot'></span><b>KidsPCGuard 只读看板</b><span class='dev' id='dev'></span></header>\n" +
"<main>\n" +
"<div id='err'></div>\n" +
"<div class='card'>\n" +
"  <h2>今日</h2>\n" +
"  <div class='big' id='used'>--</div>\n" +
"  <div class='avg'><span class='badge' id='st'>--</span></div>\n" +
"  <table>\n" +
"    <tr><th>日期</th><td id='date'>--</td></tr>\n" +
"    <tr><th>允许时段</th><td id='period'>--</td></tr>\n" +
"    <tr><th>禁用时段</th><td id='forbidden'>--</td></tr>\n" +
"    <tr><th>刷新时间</th><td id='upt'>--</td></tr>\n" +
"  </table>\n" +
"</div>\n" +
"<div class='card'>\n" +
"  <h2>本周（近 7 天）</h2>\n" +
"  <div class='avg small muted' id='wsum'>--</div>\n" +
"  <div class='bars' id='bars'></div>\n" +
"  <div class='small muted'>今天之后的柱子是灰色的，不是 0 分钟。</div>\n" +
"</div>\n" +
"<footer>\n" +
"  本页只读：只能看，改不了任何设置，也不需要登录。<br>\n" +
"  为保护隐私，这里只有时长数字，没有应用名、窗口标题与网址；<br>\n" +
"  需要明细或要调整计划，请在孩子电脑上打开「管理端」（需家长密码）。\n" +
"</footer>\n" +
"</main>\n" +
"<script>\n" +
"var timer = null;\n" +
"function $(id){ return document.getElementById(id); }\n" +
"function clock(min){\n" +
"  if(min < 0) return '不限';\n" +
"  var h = Math.floor(min / 60), m = min % 60;\n" +
"  if(h <= 0) return m + ' 分钟';\n" +
"  return h + ' 小时 ' + m + ' 分';\n" +
"}\n" +
"function render(s){\n" +
"  $('dev').textContent = s.Machine + ' · v' + s.Version;\n" +
"  var line;\n" +
"  if(s.Unlimited){ line = s.UsedMinutes + ' 分钟（今日不限时）'; }\n" +
"  else { line = s.UsedMinutes + ' / ' + s.LimitMinutes + ' 分钟'; }\n" +
"  $('used').textContent = line;\n" +
"  var b = $('st');\n" +
"  var left = s.Unlimited ? '不限' : clock(s.RemainingMinutes);\n" +
"  b.textContent = '● ' + (s.ReasonText || '--') + ' · 剩余 ' + left;\n" +
"  b.className = 'badge ' + (s.Counting ? 'ok' : 'warn');\n" +
"  $('dot').style.background = s.Counting ? '#12a150' : '#e08700';\n" +
"  $('date').textContent = s.Date + '\u3000' + s.WeekDay;\n" +
"  $('period').textContent = s.PeriodText || '未限制';\n" +
"  $('forbidden').textContent = s.ForbiddenText\n" +
"    ? (s.ForbiddenText + (s.ForbiddenLeftMinutes > 0 ? '，还有 ' + s.ForbiddenLeftMinutes + ' 分钟结束' : ''))\n" +
"    : '未设置';\n" +
"  $('upt').textContent = s.ServerTime;\n" +
"\n" +
"  $('wsum').textContent = '合计 ' + clock(s.WeekTotalMinutes) + ' · 日均 ' + clock(s.WeekAvgMinutes)\n" +
"    + ' · 超限 ' + s.OverLimitDays + ' 天 · 周一至周日';\n" +
"  var max = 1;\n" +
"  for(var i = 0; i < s.Daily.length; i++){\n" +
"    var d = s.Daily[i];\n" +
"    var v = Math.max(d.Minutes, d.LimitMinutes > 0 ? d.LimitMinutes : 0);\n" +
"    if(v > max) max = v;\n" +
"  }\n" +
"  var html = '';\n" +
"  for(var j = 0; j < s.Daily.length; j++){\n" +
"    var x = s.Daily[j];\n" +
"    var h = Math.round(96 * x.Minutes / max);\n" +
"    var cls = x.Future ? 'future' : (x.Over ? 'over' : (x.Minutes > 0 ? '' : 'zero'));\n" +
"    if(h < 3) cls += ' min';\n" +
"    html += '<div class=col><div class=lb>' + (x.Minutes > 0 ? x.Minutes : '0') + '分</div>'\n" +
"      + '<div class=bar ' + cls + ' style=height:' + Math.max(3, h) + 'px></div>'\n" +
"      + '<div class=lb>' + x.Week.replace('周', '') + '</div></div>';\n" +
"  }\n" +
"  if(!s.Daily.length) html = '<div class=small muted>本周还没有使用记录</div>';\n" +
"  $('bars').innerHTML = html;\n" +
"  $('err').style.display = 'none';\n" +
"}\n" +
"function tick(){\n" +
"  fetch('/lan/status', { cache: 'no-store' }).then(function(r){\n" +
"    if(!r.ok) throw new Error('HTTP ' + r.status);\n" +
"    return r.json();\n" +
"  }).then(render).catch(function(e){\n" +
"    $('err').textContent = '暂时读不到数据（' + e.message + '）。孩子电脑上的管控不受影响。';\n" +
"    $('err').style.display = 'block';\n" +
"  });\n" +
"}\n" +
"tick();\n" +
"timer = setInterval(tick, 10000);\n" +
"</script>\n" +
"</body>\n" +
"</html>";

        /// <summary>只读快照。字段名直接作 JSON 键，供看板页面读取。</summary>
        public sealed class BoardStatus
        {
            /// <summary>
            /// Serialized field by field; the page script reads these names as JSON keys.
            /// </summary>
            public string App = "KidsPCGuard";
            public string Version = "";
            public string Machine = "";
            public string ServerTime = "";
            /// <summary>
            /// A fixed value; the page polls on its own 10 000 ms timer and does not read this
            /// field.
            /// </summary>
            public int RefreshSeconds = 10;
            public string Date = "";
            public string WeekDay = "";
            /// <summary>
            /// Drives the page's badge class and header dot color: green when counting, amber
            /// otherwise.
            /// </summary>
            public bool Counting;
            public string ReasonText = "";
            public bool Unlimited;
            public int UsedMinutes;
            public int LimitMinutes;
            /// <summary>
            /// -1 when unlimited, otherwise zero or more.
            /// </summary>
            public int RemainingMinutes;
            public string PeriodText = "";
            public string ForbiddenText = "";
            /// <summary>
            /// The page mentions the minutes left only when this is above zero.
            /// </summary>
            public int ForbiddenLeftMinutes;
            public int WeekTotalMinutes;
            public int WeekAvgMinutes;
            /// <summary>
            /// Filled from week.Days, but the page script does not display it.
            /// </summary>
            public int WeekRecordedDays;
            public int OverLimitDays;
            /// <summary>
            /// One entry per week.Daily item, in the same order; the page scales bar heights to the
            /// largest minutes or limit across all entries.
            /// </summary>
            public List<BoardDay> Daily = new List<BoardDay>();
        }

        public sealed class BoardDay
        {
            public string Date = "";
            /// <summary>
            /// The page strips the character "周" from this label under each bar.
            /// </summary>
            public string Week = "";
            public int Minutes;
            public int LimitMinutes;
            /// <summary>
            /// When Future is also set, the page colors the bar as future instead of over.
            /// </summary>
            public bool Over;
            public bool Future;
        }

        /// <summary>
        /// Body of the 403 status response sent outside the opening window.
        /// </summary>
        public sealed class BoardClosed
        {
            /// <summary>
            /// Set to true by default, so a client can tell this body apart from BoardStatus, which
            /// has no such key.
            /// </summary>
            public bool Closed = true;
            public string Window = "";
            public string Message = "";
            public string ServerTime = "";
        }
    }
}
