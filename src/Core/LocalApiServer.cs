using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using KidsPCGuard.UI;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 本机家长管理端：只监听 127.0.0.1，GET /console 是网页（WebConsole.Html），其余是它调用的 JSON 接口。
    /// 除 /console 与 /hello 外都要先 POST /auth 用家长密码换令牌，之后带 Authorization: Bearer。
    /// 涉及引擎和配置的操作都切到 UI 线程执行（与局域网看板相同）。
    /// </summary>
    internal sealed class LocalApiServer
    {
        public const int DefaultPort = 29517;
        /// <summary>
        /// Waits up to 3 s for the UI thread; past that, TimeoutException turns into a 503.
        /// </summary>
        private const int UiTimeoutMs = 3000;
        /// <summary>
        /// A token lasts 8 hours from when it is issued; using it does not extend it.
        /// </summary>
        private const int TokenHours = 8;

        private readonly GuardEngine _engine;
        private readonly ConfigStore _store;
        private readonly ISynchronizeInvoke _sync;
        private readonly int _port;
        private readonly SyncAgent _agent;
        /// <summary>
        /// Maps each token to its expiry. Expired tokens are removed only when presented.
        /// </summary>
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();

        private HttpListener _listener;
        private volatile bool _running;

        public LocalApiServer(GuardEngine engine, ConfigStore store, ShellForm shell, int port, SyncAgent agent)
        {
            _engine = engine;
            _store = store;
            _sync = shell;
            // Ports below 1024 or out of range fall back to DefaultPort.
            _port = (port >= 1024 && port <= 65535) ? port : DefaultPort;
            _agent = agent;
        }

        public void Start()
        {
            if (_running) return;
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            l.Start();
            _listener = l;
            // Set only after l.Start succeeds, so a failed Start throws to the caller and can be
            // retried.
            _running = true;
            // One thread handles requests one at a time, so a request waiting on the UI holds up
            // the rest.
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Name = "LocalApi";
            t.Start();
            Log.Info("本机管理端已启动: http://127.0.0.1:" + _port + "/console");
        }

        public void Stop()
        {
            _running = false;
            // Stopping the listener makes GetContext throw, which ends the loop.
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        private void Loop()
        {
            while (_running)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = _listener.GetContext();
                    Handle(ctx);
                }
                catch (Exception e)
                {
                    // Exceptions after Stop are expected and are not logged.
                    if (_running) Log.Warn("本机管理端请求异常: " + e.Message);
                }
                finally
                {
                    // The response is always closed, even after a failed handler.
                    try { if (ctx != null) ctx.Response.Close(); } catch { }
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod.ToUpperInvariant();
            // Case and trailing slashes are ignored, so "/" becomes "" and serves the console.
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            try
            {
                if (method == "GET" && (path == "/console" || path == ""))
                {
                    Send(ctx, 200, "text/html; charset=utf-8", WebConsole.Html);
                    return;
                }
                if (method == "GET" && path == "/hello")
                {
                    Hello h = new Hello();
                    h.Machine = Environment.MachineName;
                    h.Device = DeviceIdentity.Get();
                    h.Version = UpdateService.CurrentVersion;
                    SendJson(ctx, 200, h);
                    return;
                }
                if (method == "POST" && path == "/auth")
                {
                    AuthRequest req = Json.Deserialize<AuthRequest>(ReadBody(ctx));
                    int frozen = 0;
                    // A missing body gets 401 without counting a failure; frozen is set only when
                    // VerifyPassword runs.
                    if (req == null || !_store.VerifyPassword(req.Password, out frozen))
                    {
                        SendError(ctx, 401, frozen > 0 ? "错误次数过多，请在 " + frozen + " 秒后重试" : "密码不正确");
                        return;
                    }
                    SendJson(ctx, 200, new AuthReply(NewToken()));
                    return;
                }
                // Every route below this point needs a valid token.
                if (!Authorized(ctx))
                {
                    SendError(ctx, 401, "请先登录");
                    return;
                }
                Route(ctx, method, path);
            }
            catch (TimeoutException)
            {
                SendError(ctx, 503, "主界面繁忙，请稍后再试");
            }
            catch (Exception e)
            {
                Log.Error("本机管理端接口异常 " + path, e);
                SendError(ctx, 500, "内部错误：" + e.Message);
            }
        }

        private void Route(HttpListenerContext ctx, string method, string path)
        {
            string key = method + " " + path;
            switch (key)
            {
                case "GET /status":
                    // Engine state is read on the UI thread, where Tick also runs.
                    SendJson(ctx, 200, OnUi(() => _engine.Snapshot()));
                    return;
                case "GET /week":
                    SendJson(ctx, 200, OnUi(() => BoardSnapshot.BuildWeek(_engine, _store)));
                    return;
                case "GET /schedule":
                    SendJson(ctx, 200, OnUi(delegate
                    {
                        List<DayRule> days = new List<DayRule>();
                        // Rules are cloned on the UI thread, so serialization here never reads
                        // live rules. GetDay also creates any missing day.
                        for (int i = 0; i < 7; i++) days.Add(_store.GetDay((DayOfWeek)i).Clone());
                        return days;
                    }));
                    return;
                case "PUT /schedule":
                    PutSchedule(ctx);
                    return;
                case "POST /lock":
                    OnUi(delegate { _engine.LockNow(); return true; });
                    SendOk(ctx);
                    return;
                case "POST /release":
                    OnUi(delegate { _engine.ReleaseToday(); return true; });
                    SendOk(ctx);
                    return;
                case "POST /addtime":
                    AddTime(ctx);
                    return;
            }
            // Unknown paths get 404 before the agent check, so only /sync… and /pairing can report
            // 503.
            if (!path.StartsWith("/sync", StringComparison.Ordinal) && path != "/pairing")
            {
                SendError(ctx, 404, "没有这个接口");
                return;
            }
            if (_agent == null)
            {
                SendError(ctx, 503, "云同步代理没有启动");
                return;
            }
            switch (key)
            {
                case "GET /sync":
                    // Agent calls run on this listener thread, not the UI thread.
                    SendJson(ctx, 200, _agent.Status());
                    return;
                case "POST /pairing":
                    SendJson(ctx, 200, new PairingReply(_agent.NewPairingCode()));
                    return;
                case "POST /sync/enable":
                case "POST /sync/disable":
                    bool on = path == "/sync/enable";
                    // This runs on the listener thread under ConfigStore's lock; the engine is not
                    // notified.
                    _store.Mutate(delegate(AppConfig c) { c.CloudSyncEnabled = on; });
                    Log.Info("本机管理端：" + (on ? "开启" : "关闭") + "数据上报");
                    SendOk(ctx);
                    return;
                case "POST /sync/upload":
                    UploadReply u = new UploadReply();
                    u.Ok = _agent.TryUploadOnce();
                    // When reporting is switched off, a fixed message replaces the agent's last
                    // error.
                    u.Error = u.Ok ? "" : (_store.Current.CloudSyncEnabled ? _agent.Status().LastError : "数据上报处于关闭状态");
                    SendJson(ctx, 200, u);
                    return;
            }
            SendError(ctx, 404, "没有这个接口");
        }

        private void PutSchedule(HttpListenerContext ctx)
        {
            ScheduleRequest req = Json.Deserialize<ScheduleRequest>(ReadBody(ctx));
            // Day follows DayOfWeek, with 0 = Sunday. The default of -1 rejects a request without
            // a day.
            if (req == null || req.Day < 0 || req.Day > 6)
            {
                SendError(ctx, 400, "星期不对");
                return;
            }
            List<TimeRange> periods = GuardCommands.ToRanges(req.Periods);
            List<TimeRange> forbidden = GuardCommands.ToRanges(req.ForbiddenPeriods);
            // A non-null list that converts to null is malformed. A null list means leave the
            // periods unchanged.
            if ((req.Periods != null && periods == null) || (req.ForbiddenPeriods != null && forbidden == null))
            {
                SendError(ctx, 400, "时段格式不对");
                return;
            }
            OnUi(delegate
            {
                // Saving and the immediate tick share one UI call, so the next step already sees
                // the new schedule.
                _store.Mutate(cfg => GuardCommands.ApplySchedule(cfg, req.Day, req.Enabled, req.LimitMinutes, periods, forbidden));
                _engine.OnConfigChanged();
                return true;
            });
            Log.Info("本机管理端：修改了周" + req.Day + "的计划");
            SendOk(ctx);
        }

        private void AddTime(HttpListenerContext ctx)
        {
            AddTimeRequest req = Json.Deserialize<AddTimeRequest>(ReadBody(ctx));
            // Allowed range is 1 to 240 minutes.
            if (req == null || req.Minutes <= 0 || req.Minutes > 240)
            {
                SendError(ctx, 400, "加时分钟数要在 1 到 240 之间");
                return;
            }
            string dateKey; int day;
            // The scope is resolved against the time on this thread, before the UI call.
            GuardCommands.ResolveScope(req.Scope, DateTime.Now, out dateKey, out day);
            OnUi(delegate { _engine.AddBonus(req.Minutes, dateKey, day, req.Note ?? "管理端"); return true; });
            SendOk(ctx);
        }

        // ---------- 令牌 ----------

        private string NewToken()
        {
            string token = SyncAgent.RandomHex(24);
            lock (_tokens) _tokens[token] = DateTime.Now.AddHours(TokenHours);
            return token;
        }

        private bool Authorized(HttpListenerContext ctx)
        {
            string h = ctx.Request.Headers["Authorization"] ?? "";
            if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            // Substring(7) skips "Bearer ", which was matched case-insensitively.
            string token = h.Substring(7).Trim();
            lock (_tokens)
            {
                DateTime until;
                if (!_tokens.TryGetValue(token, out until)) return false;
                // An expired token is dropped the first time it is presented after expiry.
                if (until > DateTime.Now) return true;
                _tokens.Remove(token);
                return false;
            }
        }

        // ---------- 工具 ----------

        private T OnUi<T>(Func<T> f)
        {
            // Runs inline on the UI thread itself; marshalling there would wait on its own queue.
            if (_sync == null || !_sync.InvokeRequired) return f();
            IAsyncResult ar = _sync.BeginInvoke(f, null);
            if (!ar.AsyncWaitHandle.WaitOne(UiTimeoutMs)) throw new TimeoutException("UI 线程忙");
            return (T)_sync.EndInvoke(ar);
        }

        private static string ReadBody(HttpListenerContext ctx)
        {
            // The body is always decoded as UTF-8, whatever charset the request declares.
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                return r.ReadToEnd();
        }

        private static void SendOk(HttpListenerContext ctx)
        {
            // Reuses UploadReply, so a success body is {"Ok":true,"Error":""}.
            SendJson(ctx, 200, new UploadReply { Ok = true });
        }

        private static void SendError(HttpListenerContext ctx, int code, string message)
        {
            SendJson(ctx, code, new ErrorReply(message));
        }

        private static void SendJson(HttpListenerContext ctx, int code, object body)
        {
            Send(ctx, code, "application/json; charset=utf-8", Json.SerializeCompact(body));
        }

        private static void Send(HttpListenerContext ctx, int code, string contentType, string body)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                HttpListenerResponse r = ctx.Response;
                r.StatusCode = code;
                r.ContentType = contentType;
                // no-store keeps browsers from caching tokens and status replies.
                r.Headers.Add("Cache-Control", "no-store");
                r.ContentLength64 = bytes.Length;
                r.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch { }
        }

        // ---------- 数据类（字段名就是 JSON 键名） ----------

        public sealed class AddTimeRequest
        {
            public int Minutes;
            public string Scope = "";
            public string Note;
        }

        /// <summary>Enabled 取 0/1，其它值表示不动；LimitMinutes &lt; 0 表示不动；时段为 null 表示不动。</summary>
        public sealed class ScheduleRequest
        {
            public int Day = -1;
            /// <summary>
            /// -1 means leave unchanged; see the summary above for the accepted values.
            /// </summary>
            public int Enabled = -1;
            public int LimitMinutes = -1;
            public int[][] Periods;
            public int[][] ForbiddenPeriods;
        }

        public sealed class WeekReport
        {
            public int TotalSeconds;
            public int AvgSeconds;
            public int Days;
            public List<DayStat> Daily = new List<DayStat>();
            public List<CloudAppStat> Top = new List<CloudAppStat>();
        }

        public sealed class DayStat
        {
            public string Date = "";
            public string Week = "";
            public int TotalSeconds;
            public int LimitMinutes;
        }

        private sealed class Hello
        {
            public string Machine = "";
            public string Device = "";
            public string Version = "";
        }

        private sealed class AuthRequest
        {
            public string Password = "";
        }

        private sealed class AuthReply
        {
            public string Token;
            public AuthReply(string token) { Token = token; }
        }

        private sealed class PairingReply
        {
            public string Code;
            public PairingReply(string code) { Code = code; }
        }

        private sealed class UploadReply
        {
            public bool Ok;
            public string Error = "";
        }

        private sealed class ErrorReply
        {
            public string Error;
            public ErrorReply(string error) { Error = error; }
        }
    }
}
