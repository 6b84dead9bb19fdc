/*
 * Runs cloud sync on one background thread that wakes every five seconds. Only while sync is
 * enabled in the config does it upload reports, poll commands and check pairing, each on its own
 * timer. Reports from CloudReportBuilder first go into a per-day queue file and are posted oldest
 * first, stopping at the first failure. Pairing writes a code and token to pairing.json. Once the
 * server or RedeemPairingCode confirms the code, that token becomes the config's device token,
 * which authenticates uploads and keys the HMAC checked on each command. Accepted command Ids are
 * recorded in sync-state.json before the commands run on the UI thread through OnUi.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Globalization;
using SysTimer = System.Threading.Timer;

namespace KidsPCGuard.Core
{
    // 云同步代理：把每天统计聚合后 HTTP POST 到家长自建的小程序后端，
    // 并（可选）轮询后端下发的远程指令（加时/今日解除/设置时段/立即锁屏）。
    //
    //   1) 必须用户在界面中明确开启 CloudSyncEnabled 才会有任何出站/入站流量（默认关闭）。
    //   2) 上报载荷只有聚合统计（CloudReport）。
    //   3) 本机生成一次性配对码和设备令牌；绑定后上行都带 X-Device-Token 头。
    //   4) 下行指令只在“设备令牌对 (Id|Action|Payload|IssuedAt) 的签名 + 新鲜度 + 本地开关
    //      + 防重放缓存”校验通过后才执行。
    //      只允许 addtime / release / lock / schedule 四种，且载荷再过一次本地校验。
    //   5) 任何失败都只在日志里留一行，不弹窗。
    internal sealed class SyncAgent
    {
        public const int PollSeconds = 60;          // 下行指令轮询间隔（写死，不可被云端改）
        public const int CommandMaxAgeSeconds = 600; // 超过这个时长的旧指令直接丢弃
        public const int DefaultIntervalMinutes = 60;
        public const int MaxQueueItems = 30;        // 离线队列兜底上限（按日覆盖）
        public const int MaxDoneCommands = 200;     // 防重放缓存兜底上限
        /// <summary>
        /// Exactly 26 characters; RandomCode's 208 cutoff depends on this length.
        /// </summary>
        public const string PairAlphabet = "ACDEFGHJKLMNPQRTUVWXY34679"; // 去掉易混字符
        public const int PairCodeLength = 6;
        public const int PairCodeTtlSeconds = 300; // 配对码 5 分钟内有效
        public const int PairCheckSeconds = 10;    // 绑定前每 10 秒向云端确认一次

        private const int HttpTimeoutMs = 15000;
        /// <summary>
        /// Longest time a background call waits for the UI thread before OnUi throws.
        /// </summary>
        private const int UiTimeoutMs = 3000;

        private readonly GuardEngine _engine;
        private readonly ConfigStore _store;
        /// <summary>
        /// When set and the caller is off its thread, engine and config changes from commands are
        /// marshalled onto it; when null they run on the sync thread.
        /// </summary>
        private readonly System.ComponentModel.ISynchronizeInvoke _sync;
        private readonly string _stateDir;
        private Thread _loop;
        private volatile bool _running;
        /// <summary>
        /// MinValue makes every timer due on the first enabled tick, so upload, poll and pairing
        /// check all run right away.
        /// </summary>
        private DateTime _lastUpload = DateTime.MinValue;
        private DateTime _lastPoll = DateTime.MinValue;
        private DateTime _lastPairCheck = DateTime.MinValue;
        /// <summary>
        /// Last failure text and its time, shown by Status; only the upload and poll paths set
        /// them.
        /// </summary>
        private string _lastError = "";
        private DateTime _lastErrorAt = DateTime.MinValue;

        public SyncAgent(GuardEngine engine, ConfigStore store,
                         System.ComponentModel.ISynchronizeInvoke sync, string stateDir)
        {
            _engine = engine;
            _store = store;
            _sync = sync;
            // An empty stateDir falls back to Paths.DataDir, the same fallback PendingCount uses,
            // so both read one queue file.
            _stateDir = string.IsNullOrEmpty(stateDir) ? Paths.DataDir : stateDir;
        }

        private string QueuePath { get { return Path.Combine(_stateDir, "sync-queue.json"); } }
        private string PairingPath { get { return Path.Combine(_stateDir, "pairing.json"); } }
        private string StatePath { get { return Path.Combine(_stateDir, "sync-state.json"); } }

        public void Start()
        {
            // A call while the flag is set returns without starting another thread.
            if (_running) return;
            _running = true;
            _loop = new Thread(Loop);
            // A background thread, so it does not keep the process alive at exit.
            _loop.IsBackground = true;
            _loop.Start();
            Log.Info("云同步代理已启动（默认关闭数据上云，可在「安全与密码」里开启）");
        }

        public void Stop()
        {
            _running = false;
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    // The config is re-read on every tick, so turning sync on or off or changing
                    // the interval takes effect within about five seconds.
                    AppConfig cfg = _store.Current;
                    if (cfg.CloudSyncEnabled)
                    {
                        DateTime now = DateTime.Now;
                        // 上报（按配置的间隔聚合一次最新统计并冲刷队列）
                        if ((now - _lastUpload).TotalMinutes >= ClampInterval(cfg.CloudSyncIntervalMinutes))
                        {
                            // The timestamp is set before the attempt, so a failed upload waits a
                            // full interval before the next try. For example, an interval of 3 is
                            // clamped to 60 minutes.
                            _lastUpload = now;
                            TryUploadOnce();
                        }
                        // 指令轮询（写死 60 秒）
                        if ((now - _lastPoll).TotalSeconds >= PollSeconds)
                        {
                            _lastPoll = now;
                            PollCommandsOnce();
                        }
                        // 绑定确认：未绑定时每 10 秒向云端查一次配对状态
                        if (string.IsNullOrEmpty(cfg.CloudDeviceToken))
                        {
                            // This sits inside the no-token branch, so once a device token is
                            // stored the pairing checks stop.
                            if ((now - _lastPairCheck).TotalSeconds >= PairCheckSeconds)
                            {
                                _lastPairCheck = now;
                                CheckPairingConfirmation();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 最后兜底，绝不能让后台线程崩掉。
                    Log.Warn("云同步循环异常: " + ex.Message);
                }

                // Every task is checked on a 5-second tick. Stop only clears the flag, so the
                // thread can take up to one tick to exit.
                // 细粒度等待，使 Stop() 能快速生效（5 秒）
                try { Thread.Sleep(5000); }
                catch { /* 线程被中断时忽略 */ }
            }
        }

        /// <summary>
        /// Values under 5 fall back to 60 rather than to 5, and values over 1440 cap at one day.
        /// For example, 3 gives 60, 30 stays 30 and 5000 gives 1440.
        /// </summary>
        public static int ClampInterval(int minutes)
        {
            if (minutes < 5) return DefaultIntervalMinutes;
            if (minutes > 1440) return 1440;
            return minutes;
        }

        // ---------------------------
        // 配对（绑定）
        // ---------------------------

        // 生成 6 位配对码 + 32 字节随机令牌；不含歧义字符；5 分钟有效。
        public string NewPairingCode()
        {
            // Overwrites any earlier pairing.json, so a previously issued code stops matching as
            // soon as a new one is made.
            PairingState rec = new PairingState();
            rec.Code = RandomCode(PairCodeLength);
            rec.Token = RandomHex(32);
            // Expiry is stored as Unix seconds, 300 seconds past now.
            rec.ExpiresAt = GuardCommands.ToUnix(DateTime.Now) + PairCodeTtlSeconds;
            rec.Used = false;
            Json.Save(PairingPath, rec);
            _lastPairCheck = DateTime.MinValue; // 下个循环立即开始确认
            // Registration only happens with sync enabled; otherwise the code stays local and only
            // RedeemPairingCode can use it.
            if (_store.Current.CloudSyncEnabled)
                RegisterPairingWithCloud(rec);
            else
                Log.Info("云同步：数据上云处于关闭状态，配对码未注册到云端（家长需先开启数据上云）");
            Log.Info("云同步：已生成配对码（5 分钟内有效）");
            return rec.Code;
        }

        // 把本地生成的配对码+设备令牌上报云端。
        // 失败只记日志，不弹窗。
        private void RegisterPairingWithCloud(PairingState st)
        {
            try
            {
                AppConfig cfg = _store.Current;
                string baseUrl = (cfg.CloudSyncUrl ?? "").Trim();
                if (baseUrl.Length == 0) { Log.Info("云同步：未配置云端地址，配对码只在本机有效"); return; }
                if (string.IsNullOrEmpty(st.Token)) return;
                // The pairing token travels in this body, so the server learns it at registration.
                // The request sends no X-Device-Token header because the token argument is null.
                string body = Json.SerializeCompact(new PairingRegister(st.Code, st.Token, st.ExpiresAt,
                    Environment.MachineName, UpdateService.CurrentVersion));
                int code; string text;
                if (!HttpSend("POST", baseUrl.TrimEnd('/') + "/api/pairing", body, null, out code, out text))
                {
                    Log.Warn("云同步：配对码注册失败（" + (string.IsNullOrEmpty(text) ? "网络不可达" : text) + "）");
                    return;
                }
                // Any status other than 200, including other 2xx codes, is logged as a refusal.
                if (code != 200) { Log.Warn("云同步：配对码注册被云端拒绝（HTTP " + code + "）"); return; }
                Log.Info("云同步：配对码已注册到云端，等待家长在小程序输入");
            }
            catch (Exception ex)
            {
                Log.Warn("云同步：配对码注册异常 " + ex.Message);
            }
        }

        // 向云端查询这条配对码是否已被绑定。
        // 失败/网络错误都返回 false（据此重试），不因为一次查询失败就认为没绑定。
        internal bool CheckPairingConfirmation()
        {
            try
            {
                AppConfig cfg = _store.Current;
                // Returns false both when already bound and on every failure, so the loop simply
                // asks again on its next ten-second turn.
                if (!string.IsNullOrEmpty(cfg.CloudDeviceToken)) return false; // 已绑定，无需再问
                PairingState rec = CurrentPairing();
                if (rec == null || string.IsNullOrEmpty(rec.Token)) return false;
                string baseUrl = (cfg.CloudSyncUrl ?? "").Trim();
                if (baseUrl.Length == 0) return false;
                // Device id and code are URL-escaped as query values.
                string url = baseUrl.TrimEnd('/') + "/api/pairing?device=" + Uri.EscapeDataString(DeviceIdentity.Get())
                           + "&code=" + Uri.EscapeDataString(rec.Code);
                int code; string text;
                if (!HttpSend("GET", url, null, null, out code, out text)) return false;
                if (code != 200) return false;
                PairingStatusDto st = Json.Deserialize<PairingStatusDto>(text);
                // Only a parsed response whose Paired flag is true completes binding.
                if (st == null || !st.Paired) return false;
                // 家长已完成绑定。
                string token = rec.Token;
                rec.Used = true; // 配对码只用一次
                Json.Save(PairingPath, rec);
                // The locally generated token becomes the device token, the same one
                // RegisterPairingWithCloud sent, so server and device share the key used to sign
                // commands.
                _store.Mutate(c =>
                {
                    c.CloudDeviceToken = token;
                    c.CloudPairedAt = GuardCommands.ToUnix(DateTime.Now);
                });
                Log.Info("云同步：家长已在小程序完成绑定，设备令牌已启用");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("云同步：绑定确认查询异常 " + ex.Message);
                return false;
            }
        }

        // 读取保存的配对码（不检查是否过期或已用）
        public PairingState LoadPairing()
        {
            // Callers must handle a null result when nothing is stored.
            return Json.Load<PairingState>(PairingPath, null);
        }

        public PairingState CurrentPairing()
        {
            PairingState rec = LoadPairing();
            // A code is current only while unused and strictly before its expiry second; at the
            // exact ExpiresAt second it already counts as expired.
            if (rec == null || rec.Used) return null;
            if (rec.ExpiresAt <= GuardCommands.ToUnix(DateTime.Now)) return null;
            return rec;
        }

        // 小程序/界面用：验证配对码。成功后写入设备令牌。
        public bool RedeemPairingCode(string code, string openId)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Input is trimmed and upper-cased, so " acd34f " matches a stored "ACD34F".
            code = code.Trim().ToUpperInvariant();
            PairingState rec = LoadPairing();
            if (rec == null || rec.Used) return false;
            if (rec.ExpiresAt <= GuardCommands.ToUnix(DateTime.Now)) return false;
            // FixedTimeEquals checks every character without stopping at the first mismatch.
            if (!FixedTimeEquals(rec.Code, code)) return false;
            // The code is marked used and saved before the token is written to the config.
            rec.Used = true;
            Json.Save(PairingPath, rec);
            // An empty saved token is replaced by a fresh 64-character hex token.
            string token = string.IsNullOrEmpty(rec.Token) ? RandomHex(32) : rec.Token;
            _store.Mutate(c =>
            {
                c.CloudDeviceToken = token;
                c.CloudPairedOpenId = openId ?? "";
                c.CloudPairedAt = GuardCommands.ToUnix(DateTime.Now);
            });
            Log.Info("云同步：配对码校验通过，设备已绑定");
            return true;
        }

        // ---------------------------
        // 上报队列（离线可靠）
        // ---------------------------

        public List<QueuedUpload> LoadQueue()
        {
            // A null load result becomes an empty list, so callers can iterate directly.
            List<QueuedUpload> q = Json.Load<List<QueuedUpload>>(QueuePath, null);
            if (q == null) q = new List<QueuedUpload>();
            return q;
        }

        // 写入报告（同日覆盖），队列最多保留 MaxQueueItems 条。
        public int Enqueue(CloudReport report)
        {
            // A null report writes nothing and just returns the current length.
            if (report == null) return LoadQueue().Count;
            QueuedUpload item = new QueuedUpload();
            // The date key doubles as the queue Id, so each day holds at most one report and a
            // later build for the same day replaces the earlier one.
            item.Id = report.DateKey; // 每天一条
            item.DateKey = report.DateKey;
            item.CreatedAt = GuardCommands.ToUnix(DateTime.Now);
            item.Payload = CloudReportBuilder.ToJson(report);

            List<QueuedUpload> q = LoadQueue();
            // 按日去重：同一天的新报告覆盖旧的
            for (int i = q.Count - 1; i >= 0; i--)
            {
                if (q[i] != null && q[i].Id == item.Id) q.RemoveAt(i);
            }
            // New items go at the end, so the front holds the oldest. The trim drops from the
            // front: for example, 30 queued days plus a new one leaves 30 once the first is
            // removed.
            q.Add(item);
            while (q.Count > MaxQueueItems) q.RemoveAt(0);
            Json.Save(QueuePath, q);
            return q.Count;
        }

        /// <summary>
        /// Reloads the file rather than using a caller's list, so it removes whatever is stored
        /// under that Id now. The file is rewritten only if something matched.
        /// </summary>
        private void RemoveFromQueue(string id)
        {
            List<QueuedUpload> q = LoadQueue();
            bool changed = false;
            for (int i = q.Count - 1; i >= 0; i--)
            {
                if (q[i] != null && q[i].Id == id) { q.RemoveAt(i); changed = true; }
            }
            if (changed) Json.Save(QueuePath, q);
        }

        /// <summary>
        /// Reads the queue file on every access.
        /// </summary>
        public int QueueLength { get { return LoadQueue().Count; } }

        // 冲刷队列：成功→出队，失败→停下来等下一轮（不丢、不覆盖）。
        public bool TryUploadOnce()
        {
            // Posts queued items in file order. Each success is removed from the file at once. The
            // first failure records its error and stops the loop, leaving that item and later ones
            // for the next turn. Returns true only when at least one item was sent.
            AppConfig cfg = _store.Current;
            if (!cfg.CloudSyncEnabled) return false;
            try
            {
                // 先把今天的最新聚合统计入队（同日覆盖）
                CloudReport report = CloudReportBuilder.Build(cfg, DeviceIdentity.Get(),
                    UpdateService.CurrentVersion, _engine.Stats.Recent(CloudReportBuilder.MaxDays), DateTime.Now);
                // Today's report, built from up to seven recent days, replaces any queued report
                // for the same date before sending starts.
                Enqueue(report);

                List<QueuedUpload> q = LoadQueue();
                int sent = 0;
                // Iterates a list loaded once; RemoveFromQueue edits the file, not this list, so
                // removals do not disturb the loop.
                foreach (QueuedUpload item in q)
                {
                    if (item == null) continue;
                    string err;
                    if (PostReport(cfg, item, out err))
                    {
                        RemoveFromQueue(item.Id);
                        sent++;
                    }
                    else
                    {
                        SetError(err);
                        break;
                    }
                }

                // When nothing was sent, the last sync time and the error text stay as they were.
                if (sent > 0)
                {
                    _store.Mutate(c => { c.CloudLastSyncAt = GuardCommands.ToUnix(DateTime.Now); });
                    ClearError();
                    Log.Info("云同步：已上报 " + sent + " 份聚合统计");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
                Log.Warn("云同步上报异常: " + ex.Message);
                return false;
            }
        }

        private bool PostReport(AppConfig cfg, QueuedUpload item, out string err)
        {
            err = "";
            string baseUrl = (cfg.CloudSyncUrl ?? "").Trim();
            // With no server address every item stays queued, and the error says none is
            // configured.
            if (baseUrl.Length == 0) { err = "未配置云端地址"; return false; }
            string url = baseUrl.TrimEnd('/') + "/api/report";
            int code; string text;
            // Uploads carry the device token header, which HttpSend leaves out while the token is
            // empty.
            if (!HttpSend("POST", url, item.Payload, cfg.CloudDeviceToken, out code, out text))
            {
                err = string.IsNullOrEmpty(text) ? "网络不可达" : text;
                return false;
            }
            // Only HTTP 200 removes an item. Any other status, e.g. 401, keeps it queued with the
            // code in the error text.
            if (code == 200) return true;
            err = "云端返回 " + code;
            return false;
        }

        // 拉取指令。返回执行了几条（用于状态栏提示）。
        public int PollCommandsOnce()
        {
            // Needs sync enabled, a server address and a device token. It asks for commands since
            // the stored CloudLastCommandAt. Each command must pass validation, is skipped if its
            // Id is already done, and is otherwise recorded and applied. The count returned is of
            // ApplyCommand successes.
            AppConfig cfg = _store.Current;
            if (!cfg.CloudSyncEnabled) return 0;
            string baseUrl = (cfg.CloudSyncUrl ?? "").Trim();
            if (baseUrl.Length == 0) return 0;
            if (string.IsNullOrEmpty(cfg.CloudDeviceToken)) return 0; // 没有设备令牌，不轮询

            try
            {
                string url = baseUrl.TrimEnd('/') + "/api/commands?device="
                           + Uri.EscapeDataString(DeviceIdentity.Get())
                           + "&since=" + cfg.CloudLastCommandAt.ToString(CultureInfo.InvariantCulture);
                int code; string text;
                if (!HttpSend("GET", url, null, cfg.CloudDeviceToken, out code, out text))
                {
                    SetError(string.IsNullOrEmpty(text) ? "指令通道不可达" : text);
                    return 0;
                }
                if (code != 200) { SetError("指令通道返回 " + code); return 0; }

                CommandEnvelope env = Json.Deserialize<CommandEnvelope>(text);
                // An empty or unparsed envelope returns zero without moving the since value or
                // clearing the error.
                if (env == null || env.Commands == null) return 0;

                int applied = 0;
                long newest = cfg.CloudLastCommandAt;
                long now = GuardCommands.ToUnix(DateTime.Now);
                foreach (CloudCommand c in env.Commands)
                {
                    if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                    // The newest IssuedAt is advanced even for commands that later fail
                    // validation. The next "since" query therefore moves past them and they are
                    // not fetched again. A timestamp that validation rejects as from the future
                    // does not move it: commands issued before that time would never be fetched.
                    if (c.IssuedAt > newest && c.IssuedAt <= now + 60) newest = c.IssuedAt;
                    string why;
                    if (!ValidateCommand(cfg, c, out why))
                    {
                        Log.Warn("云同步：丢弃指令 " + c.Id + "（" + why + "）");
                        continue;
                    }
                    if (IsDone(c.Id)) { Log.Warn("云同步：指令 " + c.Id + " 已执行过，跳过（防重放）"); continue; }
                    // Every command that passes validation is recorded before it is applied,
                    // including ones ApplyCommand rejects or whose UI call times out while the
                    // queued work still runs. A command is then attempted only once.
                    MarkDone(c.Id); // 只要校验通过就记下，防止因本地处理失败而反复轰炸
                    bool ok = ApplyCommand(c);
                    if (ok) applied++;
                }

                // The config is written only when the high-water mark moved.
                if (newest != cfg.CloudLastCommandAt)
                {
                    _store.Mutate(x => { x.CloudLastCommandAt = newest; });
                }
                ClearError();
                return applied;
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
                Log.Warn("云同步指令轮询异常: " + ex.Message);
                return 0;
            }
        }

        // ---------------------------
        // 指令校验（绝不因为云端数据而做猜测性操作）
        // ---------------------------

        public static bool ValidateCommand(AppConfig cfg, CloudCommand c, out string why)
        {
            // Checks run cheapest first: required fields, the local remote-control switch,
            // binding, a window from 60 seconds ahead to 600 seconds back, and last the HMAC.
            // Example with now = 1000: IssuedAt 1061 is rejected as future, 399 as expired at 601
            // seconds old, and 400 passes. Replay by Id is left to the caller.
            why = "";
            if (cfg == null || c == null) { why = "空指令"; return false; }
            if (string.IsNullOrEmpty(c.Id)) { why = "缺少 Id"; return false; }
            if (string.IsNullOrEmpty(c.Action)) { why = "缺少 Action"; return false; }
            if (c.IssuedAt <= 0) { why = "缺少时间戳"; return false; }

            // 本地总闸：未开启远程控制则不执行下行指令
            if (!cfg.CloudAllowRemoteControl) { why = "远程控制已关闭"; return false; }

            // 当前没有设备令牌（未绑定）→ 一律不信赖云端下行。
            if (string.IsNullOrEmpty(cfg.CloudDeviceToken)) { why = "设备未绑定"; return false; }

            // 新鲜度：拒绝未来时间 + 旧指令重放
            long now = GuardCommands.ToUnix(DateTime.Now);
            if (c.IssuedAt > now + 60) { why = "时间戳来自未来"; return false; }
            if (now - c.IssuedAt > CommandMaxAgeSeconds) { why = "指令已过期"; return false; }

            // 签名：HMAC-SHA256(设备令牌, "Id|Action|Payload|IssuedAt")。
            string expect = SignCommand(cfg.CloudDeviceToken, c.Id, c.Action, c.Payload, c.IssuedAt);
            // The device token is the HMAC key, so a command passes only if its signature was made
            // with the token stored at pairing.
            if (!UpdateService.FixedTimeHexEquals(expect, c.Signature)) { why = "签名校验失败"; return false; }

            // 防重放（已处理过的 Id 不再执行）由调用方查 IsDone
            return true;
        }

        /// <summary>
        /// Builds the string Id|Action|Payload|IssuedAt with nulls as empty parts and returns the
        /// HMAC-SHA256 as 64 lowercase hex characters. Example: Id "c1", action "lock", no payload
        /// and IssuedAt 12345 sign "c1|lock||12345".
        /// </summary>
        public static string SignCommand(string deviceToken, string id, string action, string payload, long issuedAt)
        {
            string canonical = (id ?? "") + "|" + (action ?? "") + "|" + (payload ?? "") + "|"
                               + issuedAt.ToString(CultureInfo.InvariantCulture);
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(deviceToken ?? "")))
            {
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                StringBuilder sb = new StringBuilder(mac.Length * 2);
                foreach (byte b in mac) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private bool ApplyCommand(CloudCommand c)
        {
            // Action matching ignores case and surrounding spaces, so " Lock " runs the lock
            // branch.
            string action = (c.Action ?? "").Trim().ToLowerInvariant();

            if (action == "addtime")
            {
                var req = Json.Deserialize<LocalApiServer.AddTimeRequest>(c.Payload);
                // Only 1 to 240 minutes are accepted; 0 or 241 rejects the command.
                if (req == null || req.Minutes <= 0 || req.Minutes > 240) return false;
                string dateKey; int day;
                // ResolveScope turns the request scope into the date key and weekday the bonus
                // applies to.
                GuardCommands.ResolveScope(req.Scope, DateTime.Now, out dateKey, out day);
                // OnUi waits up to three seconds. Its TimeoutException is not caught here and
                // reaches the catch in PollCommandsOnce.
                OnUi(new Action(() => _engine.AddBonus(req.Minutes, dateKey, day, req.Note ?? "小程序")));
                Log.Info("云同步：执行小程序加时 " + req.Minutes + " 分钟");
                return true;
            }
            if (action == "release")
            {
                OnUi(new Action(() => _engine.ReleaseToday()));
                Log.Info("云同步：执行小程序解除今天限制");
                return true;
            }
            if (action == "lock")
            {
                OnUi(new Action(() => _engine.LockNow()));
                Log.Info("云同步：执行小程序立即锁屏");
                return true;
            }
            if (action == "schedule")
            {
                var req = Json.Deserialize<LocalApiServer.ScheduleRequest>(c.Payload);
                // Day must be 0 to 6.
                if (req == null || req.Day < 0 || req.Day > 6) return false;
                var periods = GuardCommands.ToRanges(req.Periods);
                var forbidden = GuardCommands.ToRanges(req.ForbiddenPeriods);
                // A list that was sent but that ToRanges returns as null rejects the whole
                // command. An absent list stays null and is passed on to ApplySchedule as null.
                if (req.Periods != null && periods == null) return false;
                if (req.ForbiddenPeriods != null && forbidden == null) return false;
                OnUi(new Action(delegate
                {
                    // The config change and the engine refresh run together on the UI thread, and
                    // the refresh comes after the new schedule is stored.
                    _store.Mutate(cfg => GuardCommands.ApplySchedule(cfg, req.Day, req.Enabled,
                        req.LimitMinutes, periods, forbidden));
                    _engine.OnConfigChanged();
                }));
                Log.Info("云同步：执行小程序下发的计划变更（周" + req.Day + "）");
                return true;
            }
            // Unknown actions return false; by now their Id is already recorded as done.
            return false;
        }

        // ---------------------------
        // 展示用状态
        // ---------------------------

        // 本地待补传的队列条数（用于主界面提示）。
        public static int PendingCount(string stateDir)
        {
            // Static, so a caller can show the backlog without an agent instance. It reads the
            // same sync-queue.json and returns 0 on any exception.
            try
            {
                string dir = string.IsNullOrEmpty(stateDir) ? Paths.DataDir : stateDir;
                List<QueuedUpload> q = Json.Load<List<QueuedUpload>>(Path.Combine(dir, "sync-queue.json"), null);
                return q == null ? 0 : q.Count;
            }
            catch { return 0; }
        }

        private const string TimeFormat = "yyyy-MM-dd HH:mm";

        /// <summary>
        /// Converts Unix seconds to local yyyy-MM-dd HH:mm. The 1970 base has unspecified kind,
        /// which ToLocalTime treats as UTC. Zero, negative or out-of-range values show as never.
        /// </summary>
        public static string DescribeTime(long unix)
        {
            if (unix <= 0) return "从未";
            try
            {
                DateTime dt = new DateTime(1970, 1, 1);
                dt = dt.AddSeconds(unix);
                return dt.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
            }
            catch { return "从未"; }
        }

        /// <summary>
        /// Builds a display snapshot from the config, the queue file and this instance's error
        /// fields. Pairing code fields are filled only while a code is current, with the seconds
        /// left clamped at zero.
        /// </summary>
        public SyncStatus Status()
        {
            AppConfig cfg = _store.Current;
            SyncStatus s = new SyncStatus();
            s.Enabled = cfg.CloudSyncEnabled;
            s.Url = cfg.CloudSyncUrl ?? "";
            s.Configured = s.Url.Trim().Length > 0;
            s.Paired = !string.IsNullOrEmpty(cfg.CloudDeviceToken);
            s.Device = DeviceIdentity.Get();
            s.LastSyncAt = cfg.CloudLastSyncAt;
            s.LastCommandAt = cfg.CloudLastCommandAt;
            s.QueueLength = QueueLength;
            s.LastError = _lastError;
            s.LastErrorAt = _lastErrorAt == DateTime.MinValue ? 0 : GuardCommands.ToUnix(_lastErrorAt);
            s.IntervalMinutes = ClampInterval(cfg.CloudSyncIntervalMinutes);
            PairingState rec = CurrentPairing();
            if (rec != null)
            {
                s.PairCode = rec.Code;
                s.PairCodeExpiresIn = (int)Math.Max(0, rec.ExpiresAt - GuardCommands.ToUnix(DateTime.Now));
            }
            return s;
        }

        // ---------------------------
        // 工具
        // ---------------------------

        private T OnUi<T>(Func<T> f)
        {
            // Runs f directly when there is no sync object or the caller is already on its thread.
            // Otherwise it queues f, waits up to UiTimeoutMs and throws on timeout, in which case
            // the queued call can still run later.
            if (_sync == null || !_sync.InvokeRequired) return f();
            IAsyncResult ar = _sync.BeginInvoke(f, null);
            if (!ar.AsyncWaitHandle.WaitOne(UiTimeoutMs)) throw new TimeoutException("UI 线程忙");
            return (T)_sync.EndInvoke(ar);
        }

        /// <summary>
        /// The Action form of the same pattern, used by ApplyCommand.
        /// </summary>
        private void OnUi(Action a)
        {
            if (_sync == null || !_sync.InvokeRequired) { a(); return; }
            IAsyncResult ar = _sync.BeginInvoke(a, null);
            if (!ar.AsyncWaitHandle.WaitOne(UiTimeoutMs)) throw new TimeoutException("UI 线程忙");
            _sync.EndInvoke(ar);
        }

        /// <summary>
        /// Records the message with the current time; a null message becomes empty.
        /// </summary>
        private void SetError(string err)
        {
            _lastError = err ?? "";
            _lastErrorAt = DateTime.Now;
        }

        private void ClearError()
        {
            _lastError = "";
        }

        /// <summary>
        /// Always returns a state whose DoneCommands list is non-null, so IsDone and MarkDone need
        /// no null checks.
        /// </summary>
        private SyncState LoadState()
        {
            SyncState st = Json.Load<SyncState>(StatePath, null);
            if (st == null) st = new SyncState();
            if (st.DoneCommands == null) st.DoneCommands = new List<string>();
            return st;
        }

        private bool IsDone(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            return LoadState().DoneCommands.Contains(id);
        }

        /// <summary>
        /// Adds the Id once, then drops the oldest entries from the front until at most 200 remain,
        /// and saves the file.
        /// </summary>
        private void MarkDone(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            SyncState st = LoadState();
            if (!st.DoneCommands.Contains(id)) st.DoneCommands.Add(id);
            while (st.DoneCommands.Count > MaxDoneCommands) st.DoneCommands.RemoveAt(0);
            Json.Save(StatePath, st);
        }

        /// <summary>
        /// Folds the length difference and every character difference into one value without
        /// returning early; nulls compare as empty. Example: "AB" against "ABC" gives diff 2^3 = 1,
        /// so false, while "AB" against "AB" stays 0.
        /// </summary>
        public static bool FixedTimeEquals(string a, string b)
        {
            if (a == null) a = "";
            if (b == null) b = "";
            int diff = a.Length ^ b.Length;
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Draws twice as many random bytes as characters. Bytes 0 to 207 map through b % 26, and
        /// bytes 208 to 255 are skipped. If all 12 bytes are used before six characters are
        /// accepted, the remaining places are filled with the alphabet's first character.
        /// </summary>
        private static string RandomCode(int len)
        {
            byte[] buf = new byte[len * 2];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(buf);
            var sb = new StringBuilder(len);
            int i = 0;
            while (sb.Length < len)
            {
                int b = buf[i++];
                // 避免模偏差：208 = 26*8，只取 b<208 的字节
                if (b < 208) sb.Append(PairAlphabet[b % PairAlphabet.Length]);
                if (i >= buf.Length && sb.Length < len)
                {
                    while (sb.Length < len) sb.Append(PairAlphabet[0]);
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 2 × bytes lowercase hex characters, so 32 bytes give the 64-character token.
        /// </summary>
        internal static string RandomHex(int bytes)
        {
            byte[] buf = new byte[bytes];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(buf);
            StringBuilder sb = new StringBuilder(bytes * 2);
            foreach (byte b in buf) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // 出站 HTTP 请求；非 2xx 响应也返回 true 并带回状态码与正文
        private static bool HttpSend(string method, string url, string body, string token, out int code, out string respText)
        {
            code = 0;
            respText = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = HttpTimeoutMs;
                req.ReadWriteTimeout = HttpTimeoutMs;
                req.UserAgent = "KidsPCGuard/" + UpdateService.CurrentVersion;
                // Every request carries X-Device-Id; X-Device-Token is added only for a non-empty
                // token.
                req.Headers.Add("X-Device-Id", DeviceIdentity.Get());
                if (!string.IsNullOrEmpty(token)) req.Headers.Add("X-Device-Token", token);
                // GET calls pass a null body and send no content.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    code = (int)resp.StatusCode;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        respText = sr.ReadToEnd();
                    return true;
                }
            }
            catch (WebException ex)
            {
                // A WebException carrying a response, e.g. a 404, becomes a true result with that
                // status and body.
                var httpResp = ex.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    try
                    {
                        code = (int)httpResp.StatusCode;
                        using (StreamReader sr = new StreamReader(httpResp.GetResponseStream(), Encoding.UTF8))
                            respText = sr.ReadToEnd();
                        return true;
                    }
                    catch { /* swallow */ }
                }
                // Without a response, such as on a DNS failure or timeout, the result is false and
                // the text is the WebExceptionStatus name, e.g. Timeout.
                respText = ex.Status.ToString();
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure also returns false, with the exception message as the text.
                respText = ex.Message;
                return false;
            }
        }
    }
}
