// Replacement for the maker's utility library (OBDEREN.Common.Utils): string helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OBDEREN.Common.Utils
{
    public static class StringExtension
    {
        /// <summary> True when s starts and ends with the same quotation mark (" or '). </summary>
        public static bool SurroundedByQuotationMarks(this string s, out char quoteChar)
        {
            var t = (s ?? "").Trim();
            quoteChar = t.Length > 0 ? t[0] : '\0';
            return t.Length >= 2 && (quoteChar == '"' || quoteChar == '\'') && t[t.Length - 1] == quoteChar;
        }

        public static string TrimQuotAndWhiteSpaces(this string s, char quoteChar)
        {
            return s.Trim().Trim(quoteChar).Trim();
        }

        /// <summary>
        /// Splits like a command line: blanks and line ends separate arguments, a quoted part
        /// keeps its blanks and loses its quotes, \" is a quote. Lines starting with // or # are
        /// comments.
        /// </summary>
        public static string[] ToArgs(this string s)
        {
            var args = new List<string>();
            var lines = (s ?? "").Split('\n').Where(l => !IsCommentLine(l));
            var text = string.Join("\n", lines);
            var sb = new StringBuilder();
            bool inQuotes = false, inArg = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                    inArg = true;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                    inArg = true;
                }
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (inArg)
                        args.Add(sb.ToString());
                    sb.Clear();
                    inArg = false;
                }
                else
                {
                    sb.Append(c);
                    inArg = true;
                }
            }
            if (inArg)
                args.Add(sb.ToString());
            return args.ToArray();
        }

        internal static bool IsCommentLine(string line)
        {
            var t = line.TrimStart();
            return t.StartsWith("//") || t.StartsWith("#");
        }

        /// <summary> Accepts true/false (any case) and 1/0; anything else leaves value as it is and gives false. </summary>
        public static bool TryToBool(this string s, ref bool value)
        {
            var t = (s ?? "").Trim();
            if (bool.TryParse(t, out var b))
            {
                value = b;
                return true;
            }
            if (t == "1" || t == "0")
            {
                value = t == "1";
                return true;
            }
            return false;
        }

        /// <summary> The file as given when it exists, else the first search path holding it, else the input. </summary>
        public static string SearchForFile(this string file, IEnumerable<string> searchPaths)
        {
            if (File.Exists(file))
                return file;
            foreach (var dir in searchPaths)
            {
                var candidate = Path.Combine(dir, file);
                if (File.Exists(candidate))
                    return candidate;
            }
            return file;
        }

        public static string DicToString<TKey, TValue>(this IDictionary<TKey, TValue> dic)
        {
            return string.Join(Environment.NewLine, dic.Select(kv => $"{kv.Key} = {ValueToString(kv.Value)}"));
        }

        static string ValueToString(object value)
        {
            if (value is IEnumerable items && !(value is string))
                return "{" + string.Join(", ", items.Cast<object>()) + "}";
            return value?.ToString() ?? "null";
        }
    }
}
