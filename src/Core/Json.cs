/*
 * Wraps one shared JavaScriptSerializer for converting objects to JSON text and back, plus file
 * helpers built on it. Serialize runs the raw output through PrettyPrint.Pretty and falls back to
 * the raw text if that throws, while SerializeCompact returns the raw text. Load hands back the
 * caller's default for a missing, blank, unreadable or null-valued file, first copying a file that
 * failed aside. Save writes a sibling .tmp file and then moves it over the target, keeping a .bak
 * when File.Replace succeeds. Clean normalizes string lists for whitelist editing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 集中的 JSON 工具。
    /// 使用系统自带的 System.Web.Script.Serialization.JavaScriptSerializer（.NET 自带）。
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// Shared by every method below and configured once in the static constructor.
        /// </summary>
        static readonly JavaScriptSerializer Ser;

        static Json()
        {
            Ser = new JavaScriptSerializer();
            // Removes the serializer's default length ceiling so large files are not rejected; the
            // next line caps object nesting at 100 levels.
            Ser.MaxJsonLength = int.MaxValue;
            Ser.RecursionLimit = 100;
        }

        public static string Serialize(object obj)
        {
            string raw = Ser.Serialize(obj);
            // 用一个轻量的手写缩进器把输出变漂亮（保证读起来舒服）
            try { return PrettyPrint.Pretty(raw); } catch { return raw; }
        }

        public static string SerializeCompact(object obj)
        {
            return Ser.Serialize(obj);
        }

        public static T Deserialize<T>(string text) where T : class
        {
            // Null or empty input yields null instead of a serializer exception; whitespace-only
            // text still reaches the serializer and can throw.
            if (string.IsNullOrEmpty(text)) return null;
            return Ser.Deserialize<T>(text);
        }

        /// <summary>读取一个文件并反序列化。文件不存在 / 为空 / 读坏时返回 defaultValue 。</summary>
        public static T Load<T>(string path, T defaultValue) where T : class
        {
            try
            {
                if (!File.Exists(path)) return defaultValue;
                string txt = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(txt.Trim())) return defaultValue;
                T v = Ser.Deserialize<T>(txt);
                // A file holding the JSON literal null also falls back to the default.
                return v == null ? defaultValue : v;
            }
            catch (Exception e)
            {
                Log.Warn("读取 JSON 失败 " + Path.GetFileName(path) + ": " + e.Message);
                // The copy keeps the unreadable content after a later Save overwrites the
                // original.
                TryBackupCorrupt(path);
                return defaultValue;
            }
        }

        /// <summary>写 JSON 文件（写成无 BOM 的 UTF-8 漂亮格式，并保留一份 .bak）。</summary>
        public static bool Save(string path, object obj)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Unlike Serialize, a PrettyPrint failure here is not caught locally, so it
                // reaches the outer catch and returns false before any file is written.
                string json = PrettyPrint.Pretty(Ser.Serialize(obj));
                // 先写到临时文件，再原子替换，避免中途被杀把文件写坏
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false)); // 无 BOM
                if (File.Exists(path))
                {
                    try
                    {
                        // On success the old file becomes path.bak; if Replace throws, the
                        // fallback deletes and moves instead, and no .bak is written on that
                        // branch.
                        File.Replace(tmp, path, path + ".bak", true);
                    }
                    catch
                    {
                        File.Delete(path);
                        File.Move(tmp, path);
                    }
                }
                else
                {
                    File.Move(tmp, path);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("写入 JSON 失败 " + Path.GetFileName(path), e);
                return false;
            }
        }

        static void TryBackupCorrupt(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The suffix has one-second resolution, so two failures in the same second
                    // overwrite one copy.
                    string corrupt = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    File.Copy(path, corrupt, true);
                }
            }
            catch { }
        }

        /// <summary>把一个 List&lt;string&gt; 规范成去重trim后的形式，用于白名单编辑。</summary>
        public static List<string> Clean(IEnumerable<string> src)
        {
            var outList = new List<string>();
            if (src == null) return outList;
            // Case-insensitive, and the first spelling wins: [" a ", "A", "", null, "b"] becomes
            // ["a", "b"].
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in src)
            {
                if (raw == null) continue;
                string t = raw.Trim();
                if (t.Length == 0) continue;
                if (seen.Add(t)) outList.Add(t);
            }
            return outList;
        }
    }
}
