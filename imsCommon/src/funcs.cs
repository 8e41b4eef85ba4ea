/*
 * Shared static helpers: text cleanup (special characters, HTML tags, truncation), counting that
 * treats characters above code 255 as double width, null and DBNull checks, string list
 * conversion, error logging, deep copying by binary serialization and random codes. IsNullOrEmpty
 * and ObjectToString build on IsDbNullOrNull, and the other methods stand alone. ErrorLog and
 * GenerateRanString lock shared resources so concurrent requests can call them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ims.Common
{
    /// <summary>
    /// 通用函数
    /// </summary>
    public static class funcs
    {
        /// <summary>
        /// All is 7, which covers both named flags plus 4. File name characters are only added when
        /// the value equals All exactly.
        /// </summary>
        [Flags]
        public enum SpecificCharsClass
        {
            /// <summary>单引号</summary>
            Filter_SingleQuote = 1,
            /// <summary>通配符 % * ?</summary>
            Filter_Wildcard = 2,
            /// <summary>以上两类，及文件夹或文件名中不允许的字符</summary>
            All = 7
        }

        public enum SpecificCharsProcessMode
        {
            /// <summary>删除</summary>
            Remove,
            /// <summary>换成相应的全角字符</summary>
            Default,
            /// <summary>换成下划线</summary>
            Replace
        }

        private const string Wildcards = "%*?";
        private const string FileNameChars = "\\/:\"<>|";
        /// <summary>
        /// HalfWidth and FullWidth are parallel: each full-width character replaces the half-width
        /// one at the same position, so both must keep the same length and order.
        /// </summary>
        private const string HalfWidth = "'%*?\\/:\"<>|";
        private const string FullWidth = "’％＊？＼／：＂＜＞｜";

        public static string SpecificCharsProcess(string s, SpecificCharsClass c, SpecificCharsProcessMode m)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // For example Filter_Wildcard alone yields "%*?", and only All adds the file name
            // characters.
            string chars = ((c & SpecificCharsClass.Filter_SingleQuote) != 0 ? "'" : "")
                + ((c & SpecificCharsClass.Filter_Wildcard) != 0 ? Wildcards : "")
                + (c == SpecificCharsClass.All ? FileNameChars : "");
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // A matched character becomes '_' in Replace mode and its full-width form in
                // Default mode. In Remove mode it is dropped, since no branch appends. So "a'b"
                // gives "a_b", "a’b" or "ab".
                if (chars.IndexOf(ch) < 0)
                    sb.Append(ch);
                else if (m == SpecificCharsProcessMode.Replace)
                    sb.Append('_');
                else if (m == SpecificCharsProcessMode.Default)
                    sb.Append(FullWidth[HalfWidth.IndexOf(ch)]);
            }
            return sb.ToString();
        }

        public static bool ArrayContains<T>(T[] arr, T item, IEqualityComparer<T> comparer)
        {
            foreach (T t in arr)
                if (comparer.Equals(t, item))
                    return true;
            return false;
        }

        /// <summary>不区分大小写地判断items中是否有item</summary>
        public static bool ContainsItem(IEnumerable<string> items, string item)
        {
            foreach (string s in items)
                if (string.Equals(s, item, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>清除Html标签并还原实体；keepLineBreaks为真时换行标签变为换行符</summary>
        public static string ClearHtmlTages(string html, bool keepLineBreaks)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            // Script and style blocks go first together with their content, which the later tag
            // strip would otherwise leave behind as text. The backreference pairs each closing tag
            // with its opening name.
            html = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (keepLineBreaks)
                html = Regex.Replace(html, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            // Entities are decoded only after the tags are gone, so &lt;b&gt; ends up as a literal
            // <b> rather than being stripped.
            return HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }

        /// <summary>按中文字符计数：两个半角字符算一个</summary>
        public static int CountCharsAsCHS(string s)
        {
            if (string.IsNullOrEmpty(s))
                return 0;
            int n = 0;
            foreach (char c in s)
                n += c > 255 ? 2 : 1;
            // Halves the weighted length, rounding up: "ab中" weighs 1+1+2=4, giving 2, and "abc"
            // weighs 3, which also gives 2.
            return (n + 1) / 2;
        }

        /// <summary>字符串以宋体9号显示的宽度（像素）</summary>
        public static double getStringWidth(string s)
        {
            double w = 0;
            foreach (char c in s ?? "")
                w += c > 255 ? 12 : 6;
            return w;
        }

        public static string DecodeBase64(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>把错误信息追加到App_Data/ErrorLog.txt</summary>
        public static void ErrorLog(string msg)
        {
            // Falls back to the process base directory outside ASP.NET, where AppDomainAppPath is
            // null.
            string root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(root, "App_Data");
            Directory.CreateDirectory(dir);
            // The lock keeps concurrent appends from this process from interleaving.
            lock (typeof(funcs))
                File.AppendAllText(Path.Combine(dir, "ErrorLog.txt"), msg + Environment.NewLine);
        }

        /// <summary>深度复制（对象须可序列化）</summary>
        public static object FullClone(object o)
        {
            if (o == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, o);
                // Rewinding is needed, or Deserialize would start reading from the end of the
                // stream.
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }

        private static readonly Random random = new Random();

        /// <summary>8位随机字母数字串</summary>
        public static string GenerateRanString()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
            StringBuilder sb = new StringBuilder(8);
            // Random is not thread-safe, so draws from the shared instance are locked. Each
            // character comes from a 56-character alphabet.
            lock (random)
                for (int i = 0; i < 8; i++)
                    sb.Append(chars[random.Next(chars.Length)]);
            return sb.ToString();
        }

        public static string getCurrentUserName()
        {
            HttpContext c = HttpContext.Current;
            return c == null || c.User == null ? "" : c.User.Identity.Name;
        }

        /// <summary>隐去用户名的后半部分，如ab***@example.com</summary>
        public static string GetEmailDisplayValue(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            int at = s.IndexOf('@');
            string shown = at < 0 ? s : s.Substring(0, Math.Min(2, at)) + "***" + s.Substring(at);
            return HttpUtility.HtmlEncode(shown);
        }

        public static bool IsDbNullOrNull(object o)
        {
            return o == null || o is DBNull;
        }

        public static bool IsNullOrEmpty(object o)
        {
            return IsDbNullOrNull(o) || o is string && (string)o == "";
        }

        public static string ObjectToString(object o)
        {
            return IsDbNullOrNull(o) ? "" : o.ToString();
        }

        /// <summary>按分隔符拆分；keepEmpty为假时去掉空项</summary>
        public static List<string> SplitStringAsList(string s, char[] sep, bool keepEmpty)
        {
            // Empty input gives an empty list even when keepEmpty is true.
            if (string.IsNullOrEmpty(s))
                return new List<string>();
            return new List<string>(s.Split(sep, keepEmpty ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries));
        }

        public static string[] StringCollToArray(StringCollection sc)
        {
            string[] arr = new string[sc.Count];
            sc.CopyTo(arr, 0);
            return arr;
        }

        /// <summary>转义Html，换行变为&lt;br /&gt;</summary>
        public static string ToHtml(string s)
        {
            // Encoding runs before the tags are inserted, so the tags stay markup. CRLF is folded
            // to LF so that each line break yields one tag.
            return HttpUtility.HtmlEncode(s).Replace("\r\n", "\n").Replace("\n", "<br />");
        }

        /// <summary>去掉末尾的trim串（可多个）</summary>
        public static string TrimEnd(string s, string trim)
        {
            // TrimEnd("a,,", ",") returns "a"; an empty trim leaves s unchanged.
            while (!string.IsNullOrEmpty(trim) && s.EndsWith(trim))
                s = s.Substring(0, s.Length - trim.Length);
            return s;
        }

        /// <summary>截取前len个字符，超长时加“…”</summary>
        public static string TrimStr(string s, int len)
        {
            if (s == null || s.Length <= len)
                return s;
            // TrimStr("abcdef", 3) returns "abc…", which is one character longer than len.
            return s.Substring(0, len) + "…";
        }

        /// <summary>识别true/false、是/否、1/0、yes/no</summary>
        public static bool TryParseBool(string s, out bool b)
        {
            // Null is read as empty, and unrecognised text returns false with b set to false.
            switch ((s ?? "").Trim().ToLower())
            {
                case "true": case "是": case "1": case "yes": case "y":
                    b = true; return true;
                case "false": case "否": case "0": case "no": case "n":
                    b = false; return true;
                default:
                    b = false; return false;
            }
        }
    }
}
