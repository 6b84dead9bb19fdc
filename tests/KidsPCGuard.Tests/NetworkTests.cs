using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KidsPCGuard.Core;
using Xunit;

namespace KidsPCGuard.Tests
{
    public class NetworkTests
    {
        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static int Http(string method, string url, string body, string token, out string reply)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            if (body != null || method != "GET")
            {
                byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                reply = r.ReadToEnd();
                return (int)resp.StatusCode;
            }
        }

        [Fact]
        public void ConsoleLogsInShowsStatusAndChangesASchedule()
        {
            ConfigStore store = Fixture.FreshStore();
            store.SetPassword("secret1", "");
            GuardEngine engine = new GuardEngine(store);
            int port = FreePort();
            LocalApiServer api = new LocalApiServer(engine, store, null, port, null);
            api.Start();
            try
            {
                string root = "http://127.0.0.1:" + port;
                string reply;
                Assert.Equal(200, Http("GET", root + "/console", null, null, out reply));
                Assert.Contains("家长管理端", reply);
                Assert.Equal(401, Http("GET", root + "/status", null, null, out reply));
                Assert.Equal(401, Http("POST", root + "/auth", "{\"Password\":\"nope\"}", null, out reply));
                Assert.Contains("Error", reply);
                Assert.Equal(200, Http("POST", root + "/auth", "{\"Password\":\"secret1\"}", null, out reply));
                string token = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reply)["Token"].ToString();

                Assert.Equal(200, Http("GET", root + "/status", null, token, out reply));
                Assert.Contains("\"LimitMinutes\":120", reply);
                Assert.Contains("\"ReasonText\":", reply);

                Assert.Equal(200, Http("PUT", root + "/schedule",
                    "{\"Day\":3,\"Enabled\":1,\"LimitMinutes\":50,\"Periods\":[[960,1260]],\"ForbiddenPeriods\":[]}", token, out reply));
                DayRule d = new ConfigStore().GetDay(DayOfWeek.Wednesday);
                Assert.Equal(50, d.LimitMinutes);
                Assert.Equal(960, d.Periods[0].Start);
                Assert.Equal(400, Http("PUT", root + "/schedule", "{\"Day\":9}", token, out reply));
            }
            finally
            {
                api.Stop();
            }
        }

        [Fact]
        public void WeekRunsMondayToSundayOverTheStoredDays()
        {
            ConfigStore store = Fixture.FreshStore();
            DateTime today = DateTime.Today;
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            DayUsage u = DayUsage.Empty(monday);
            u.TotalSeconds = 1800;
            u.Sessions.Add(new SessionRecord { Seconds = 1800, Apps = { new AppSlice { Name = "notepad", Seconds = 1800 } } });
            Json.Save(Paths.UsageFile(u.Date), u);
            DayUsage old = DayUsage.Empty(monday.AddDays(-1));
            old.TotalSeconds = 999;
            Json.Save(Paths.UsageFile(old.Date), old);

            LocalApiServer.WeekReport r = BoardSnapshot.BuildWeek(new GuardEngine(store), store);
            Assert.Equal(7, r.Daily.Count);
            Assert.Equal("周一", r.Daily[0].Week);
            Assert.Equal("周日", r.Daily[6].Week);
            Assert.Equal(1800, r.TotalSeconds);
            Assert.Equal(1, r.Days);
            Assert.Equal(120, r.Daily[0].LimitMinutes);
            Assert.Equal("记事本", r.Top[0].Label);
        }

        [Fact]
        public void PairingReportAndSignedCommandsThroughTheCloudStandIn()
        {
            ConfigStore store = Fixture.FreshStore();
            int port = FreePort();
            string cloud = "http://127.0.0.1:" + port;
            store.Mutate(delegate(AppConfig c) { c.CloudSyncUrl = cloud; c.CloudSyncEnabled = true; });
            using (Process server = StartCloud(port))
            {
                try
                {
                    SyncAgent agent = new SyncAgent(new GuardEngine(store), store, null, null);
                    string code = agent.NewPairingCode();
                    Assert.False(agent.CheckPairingConfirmation());
                    string reply;
                    Assert.Equal(200, Http("POST", cloud + "/parent/confirm?code=" + code, null, null, out reply));
                    Assert.True(agent.CheckPairingConfirmation());
                    Assert.NotEqual("", store.Current.CloudDeviceToken);

                    Assert.True(agent.TryUploadOnce());
                    string device = DeviceIdentity.Get();
                    Http("GET", cloud + "/parent/report?device=" + device, null, null, out reply);
                    Assert.Contains(device, reply);

                    string payload = Uri.EscapeDataString("{\"Minutes\":15,\"Scope\":\"today\"}");
                    Http("POST", cloud + "/parent/command?device=" + device + "&action=addtime&payload=" + payload, null, null, out reply);
                    Http("POST", cloud + "/parent/command?device=" + device + "&action=addtime&bad=1&payload=" + payload, null, null, out reply);
                    Assert.Equal(1, agent.PollCommandsOnce());
                    Assert.Single(store.Current.Bonus);
                    Assert.Equal(15, store.Current.Bonus[0].Minutes);

                    // a command from a server clock an hour ahead is refused, and the one sent after it still comes
                    long now = GuardCommands.ToUnix(DateTime.Now);
                    Http("POST", cloud + "/parent/command?device=" + device + "&action=addtime&at=" + (now + 3600) + "&payload=" + payload, null, null, out reply);
                    Assert.Equal(0, agent.PollCommandsOnce());
                    Http("POST", cloud + "/parent/command?device=" + device + "&action=addtime&at=" + (now + 10) + "&payload=" + payload, null, null, out reply);
                    Assert.Equal(1, agent.PollCommandsOnce());
                    Assert.Equal(2, store.Current.Bonus.Count);

                    // the UI thread is busy past the 3-second wait: the queued bonus still lands, once
                    using (System.Windows.Forms.Control ui = new System.Windows.Forms.Control())
                    {
                        Assert.NotEqual(IntPtr.Zero, ui.Handle);
                        SyncAgent busy = new SyncAgent(new GuardEngine(store), store, ui, null);
                        Http("POST", cloud + "/parent/command?device=" + device + "&action=addtime&at=" + (now + 20) + "&payload=" + payload, null, null, out reply);
                        Thread poll = new Thread(delegate() { busy.PollCommandsOnce(); });
                        poll.Start();
                        Thread.Sleep(3500);
                        poll.Join();
                        System.Windows.Forms.Application.DoEvents();
                        poll = new Thread(delegate() { busy.PollCommandsOnce(); });
                        poll.Start();
                        while (poll.IsAlive) System.Windows.Forms.Application.DoEvents();
                        System.Windows.Forms.Application.DoEvents();
                    }
                    Assert.Equal(3, store.Current.Bonus.Count);
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        private static Process StartCloud(int port)
        {
            string dir = Paths.AppDir;
            while (!File.Exists(Path.Combine(dir, "stubs", "cloudstub.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            ProcessStartInfo psi = new ProcessStartInfo("python3",
                "\"" + Path.Combine(dir, "stubs", "cloudstub.py") + "\" --port " + port.ToString(CultureInfo.InvariantCulture));
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return p;
        }
    }
}
