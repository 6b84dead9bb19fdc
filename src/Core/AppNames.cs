/*
 * Holds fixed lookup data about Windows processes, keyed by lowercase executable name without
 * ".exe": a table of display names, a list of browser process names and a list of process names to
 * leave alone. Friendly turns a process name into a label for display. The two list builders
 * return a fresh list on each call, so a caller can edit the result without changing the defaults
 * seen by the next caller.
 */
using System;
using System.Collections.Generic;

namespace KidsPCGuard.Core
{
    internal static class AppNames
    {
        /// <summary>
        /// Keys are compared without regard to case, so "Chrome" and "CHROME" find the same entry;
        /// several keys share one display name, such as the three QQ process names.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "chrome", "Google Chrome" }, { "msedge", "Microsoft Edge" }, { "firefox", "Mozilla Firefox" },
            { "iexplore", "Internet Explorer" }, { "opera", "Opera" }, { "opera_gx", "Opera GX" },
            { "360se", "360安全浏览器" }, { "360chrome", "360极速浏览器" }, { "360ee", "360浏览器" },
            { "sogouexplorer", "搜狗浏览器" }, { "qqbrowser", "QQ浏览器" }, { "maxthon", "傲游浏览器" },
            { "theworld", "世界之窗" }, { "liebao", "猎豹浏览器" }, { "qqpinyin", "QQ拼音" },
            { "wechat", "微信" }, { "qq", "QQ" }, { "tim", "QQ" }, { "ntqq", "QQ" },
            { "wps", "WPS Office" }, { "et", "WPS表格" }, { "wpp", "WPS演示" },
            { "winword", "Word" }, { "excel", "Excel" }, { "powerpnt", "PowerPoint" },
            { "notepad", "记事本" }, { "notepad++", "Notepad++" }, { "code", "Visual Studio Code" }, { "devenv", "Visual Studio" },
            { "explorer", "文件资源管理器" }, { "cmd", "命令提示符" }, { "powershell", "PowerShell" }, { "taskmgr", "任务管理器" }, { "regedit", "注册表编辑器" }, { "mmc", "管理工具" },
            { "steam", "Steam" }, { "steamwebhelper", "Steam" },
            { "lol", "英雄联盟" }, { "crossfire", "穿越火线" }, { "dnf", "地下城与勇士" }, { "qqgame", "QQ游戏" }, { "wegame", "WeGame" },
            { "origin", "Origin" }, { "battle.net", "战网" }, { "minecraft", "Minecraft" }, { "javaw", "Java 程序" }, { "unity", "Unity" },
            { "mathematica", "Mathematica" }, { "sogouinput", "搜狗输入法" }, { "mspaint", "画图" }, { "photoshop", "Photoshop" }, { "snipaste", "Snipaste" }
        };

        /// <summary>
        /// Returns a fixed placeholder for null or empty input, the table entry when one exists,
        /// and otherwise the input with its first character upper-cased, so "notepad2" becomes
        /// "Notepad2" while the rest of the name is kept as given.
        /// </summary>
        public static string Friendly(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return "未知";
            }
            // Map already ignores case, so lowering here does not change which entry is found.
            string key = processName.ToLowerInvariant();
            string name;
            if (Map.TryGetValue(key, out name))
            {
                return name;
            }
            if (processName.Length > 0)
            {
                return char.ToUpperInvariant(processName[0]) + processName.Substring(1);
            }
            return processName;
        }

        /// <summary>
        /// Builds a new list on each call; it holds every browser key from Map plus names that have
        /// no display entry there, such as "vivaldi" and "brave", which Friendly will only
        /// capitalize.
        /// </summary>
        public static List<string> DefaultBrowsers()
        {
            return new List<string>
            {
                "chrome", "msedge", "firefox", "iexplore", "opera", "opera_gx",
                "360se", "360chrome", "360ee", "sogouexplorer", "qqbrowser", "maxthon",
                "theworld", "liebao", "browser", "chrome_proxy", "quark", "ucbrowser", "vivaldi", "brave", "safari"
            };
        }

        /// <summary>
        /// Builds a new list on each call, made of core Windows and shell process names followed by
        /// two more names at the end.
        /// </summary>
        public static List<string> DefaultProtected()
        {
            return new List<string>
            {
                "system", "systemidleprocess", "registry", "memory compression", "csrss", "wininit", "winlogon",
                "services", "lsass", "svchost", "smss", "dwm", "explorer", "sihost", "fontdrvhost", "spoolsv", "taskhostw",
                "runtimebroker", "ctfmon", "conhost", "wudfhost", "searchhost", "startmenuexperiencehost", "shellexperiencehost", "applicationframehost",
                "textinputhost", "audiodg", "wmiprvse", "kidsPCGuard", "guardwatchdog"
            };
        }
    }
}
