/*
 * Re-indents a JSON string in a single character scan, without parsing it. Whitespace outside
 * strings is dropped, each opening bracket and each comma ends the line, closing brackets start
 * their own line, colons become ": ", and each nesting level adds two spaces; string contents,
 * escapes included, are copied unchanged. Input that is not valid JSON is reformatted by the same
 * rules rather than rejected.
 */
using System;
using System.Text;

namespace KidsPCGuard.Core
{
    internal static class PrettyPrint
    {
        /// <summary>
        /// Null or empty input comes back as is. {"a":[1,2]} becomes six lines: {, then "a": [ at
        /// two spaces, 1, and 2 at four, ] at two, and } at column zero. Lines end with '\n' only.
        /// </summary>
        public static string Pretty(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }
            // Reserves a quarter extra capacity for the added newlines and indentation; the
            // builder grows past that if needed.
            StringBuilder sb = new StringBuilder(json.Length + json.Length / 4);
            int indent = 0;
            // inString marks text between quotes; escape marks that the previous string character
            // was a backslash, so an escaped quote such as \" does not end the string.
            bool inString = false;
            bool escape = false;
            // Set after an opening bracket or a comma so the next token goes on a new indented
            // line; it starts false, so the output has no leading newline.
            bool atLineStart = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (atLineStart)
                    {
                        AppendIndent(sb, indent);
                        atLineStart = false;
                    }
                    sb.Append(c);
                    if (escape)
                    {
                        escape = false;
                    }
                    else if (c == '\\')
                    {
                        escape = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                switch (c)
                {
                    case ' ':
                    case '\t':
                    case '\r':
                    case '\n':
                        // Dropped only outside strings; inside strings whitespace is copied by the
                        // branch above.
                        break;
                    case '"':
                        inString = true;
                        if (atLineStart)
                        {
                            AppendIndent(sb, indent);
                            atLineStart = false;
                        }
                        sb.Append(c);
                        break;
                    // An empty pair such as {} prints as { and } on two lines, since the opener
                    // sets atLineStart and the closer always starts a new line.
                    case '{':
                    case '[':
                        if (atLineStart)
                        {
                            AppendIndent(sb, indent);
                            atLineStart = false;
                        }
                        sb.Append(c);
                        indent++;
                        atLineStart = true;
                        break;
                    case '}':
                    case ']':
                        // Clamped at zero, so stray closing brackets never make the indent
                        // negative. A closing bracket always starts its own line.
                        indent = Math.Max(0, indent - 1);
                        AppendIndent(sb, indent);
                        atLineStart = false;
                        sb.Append(c);
                        break;
                    case ',':
                        sb.Append(c);
                        atLineStart = true;
                        break;
                    case ':':
                        // A colon outside a string always gets one following space, so "a":1
                        // becomes "a": 1.
                        sb.Append(": ");
                        break;
                    default:
                        if (atLineStart)
                        {
                            AppendIndent(sb, indent);
                            atLineStart = false;
                        }
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the newline as well as the indent, which is why no caller appends '\n' itself.
        /// </summary>
        private static void AppendIndent(StringBuilder sb, int level)
        {
            sb.Append('\n');
            for (int i = 0; i < level; i++)
            {
                sb.Append("  ");
            }
        }
    }
}
