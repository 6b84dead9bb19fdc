/*
 * Runs a health check with no UI. It probes the data directory, loads the config, builds an engine
 * to read today's usage and limit, sums seven days of records, and queries auto-start, watchdog
 * and hosts state. Findings go into a problems list and an info list. Only problems affect the
 * exit code, and both lists are printed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using KidsPCGuard.Core;

namespace KidsPCGuard
{
    // -------------------------------------------------------------------
    // 自检（--selftest）：不弹任何界面，检查数据目录、配置、引擎快照和使用记录，
    // 报告写到控制台（和 --out 指定的文件）；没有问题返回 0，否则返回 1。
    // -------------------------------------------------------------------
    internal static class SelfTest
    {
        public static int Run(string[] args)
        {
            string outFile = null;
            // The loop stops one short of the end, so args[i + 1] always exists. A trailing
            // "--out" with no value is ignored, and if "--out" appears twice the last one wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--out", StringComparison.OrdinalIgnoreCase))
                    outFile = args[i + 1];
            }

            Log.Init(Paths.DataDir);
            Log.Info("开始自检");

            List<string> problems = new List<string>();
            List<string> info = new List<string>();

            try
            {
                // The probe file is written and then deleted. Any exception, such as a missing
                // folder or a denied write, becomes a problem instead of ending the run.
                string probe = Path.Combine(Paths.DataDir, ".selftest");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                info.Add("数据目录可写：" + Paths.DataDir);
            }
            catch (Exception ex)
            {
                problems.Add("数据目录不可写：" + ex.Message);
            }

            // This one try covers config, engine and statistics. The first exception skips the
            // rest of the block and is recorded as a single problem.
            try
            {
                AppConfig cfg = ConfigStore.Instance.Current;
                info.Add("配置已读取：" + Paths.ConfigFile + "（" + (File.Exists(Paths.ConfigFile) ? "已保存" : "尚未保存，使用默认值") + "）");
                // A config that is not initialized or has no password hash is the only check here
                // that adds a problem, and it alone makes the exit code 1.
                if (!cfg.Initialized || string.IsNullOrEmpty(cfg.PasswordHash))
                    problems.Add("还没有设置家长密码（首次运行向导未完成）");

                // 引擎没走过节拍：今日用量取今天的使用记录，状态按规则对这个用量判定。
                GuardEngine engine = new GuardEngine(ConfigStore.Instance);
                DateTime now = DateTime.Now;
                int used = engine.Stats.Load(TimeEngine.DateKey(now)).TotalSeconds;
                int limit = engine.Time.EffectiveLimitMinutes(now);
                // A limit of 0 or below is reported as unlimited.
                info.Add("引擎快照：" + TimeEngine.DescribeReason(engine.Time.Evaluate(now, used, 0, "")) + "，今日已用 " + TimeEngine.HumanDuration(used) +
                         (limit <= 0 ? "（不限时）" : " / 上限 " + limit + " 分钟"));

                int total = 0;
                foreach (DayUsage d in engine.Stats.Recent(7)) total += d.TotalSeconds;
                info.Add("近 7 天使用记录：合计 " + TimeEngine.HumanDuration(total));
            }
            catch (Exception ex)
            {
                problems.Add("自检时抛异常：" + ex.Message);
                Log.Error("自检异常", ex);
            }

            // These three queries sit outside any try, so an exception from them leaves this
            // method without a report.
            info.Add("开机自启：" + (AutoStart.IsAutoStartSet() ? "已注册" : "未注册"));
            info.Add("守护计划任务：" + (AutoStart.IsWatchdogTaskInstalled() ? "已创建" : "未创建"));
            info.Add("hosts 拦截：" + HostsBlocker.CurrentEntryCount() + " 条规则" + (HostsBlocker.HasAdminPrivilege ? "" : "（没有管理员权限）"));

            StringBuilder sb = new StringBuilder();
            // The report is a header line, then the problems numbered from 1, then every info
            // line.
            sb.AppendLine(problems.Count == 0 ? "SELFTEST OK" : "SELFTEST 问题 " + problems.Count + " 处：");
            for (int i = 0; i < problems.Count; i++)
                sb.AppendLine("  " + (i + 1) + ". " + problems[i]);
            foreach (string line in info)
                sb.AppendLine("· " + line);
            if (outFile != null)
            {
                // The file is written as UTF-8 with a BOM. A failed write is swallowed, and the
                // console output and exit code stay the same.
                try { File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(true)); }
                catch { }
            }
            Console.Write(sb.ToString());
            Log.Info("自检完成，问题 " + problems.Count + " 处");
            return problems.Count == 0 ? 0 : 1;
        }
    }
}
