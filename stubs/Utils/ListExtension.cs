// Replacement for the maker's utility library (OBDEREN.Common.Utils): list, exception and file
// helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OBDEREN.Common.Utils
{
    public static class ListExtension
    {
        static readonly Random Rand = new Random();

        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        public static bool IsListEmpty<T>(this ICollection<T> list)
        {
            return list == null || list.Count == 0;
        }

        public static string ListToString<T>(this IEnumerable<T> items)
        {
            return string.Join(", ", items);
        }

        /// <summary> Joins the items' text ("PLAIN"), at most maxCount of them when it isn't negative. </summary>
        public static string EnumerableToString(this IEnumerable items, string format, int maxCount, bool lineBreaks)
        {
            var all = items.Cast<object>();
            if (maxCount >= 0)
                all = all.Take(maxCount);
            return string.Join(lineBreaks ? Environment.NewLine : ", ", all);
        }

        public static string ArrToStrLines(this string[] lines)
        {
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary> Adds the items, each at a random place of the list. </summary>
        public static void RandAddRange<T>(this IList<T> list, IEnumerable items)
        {
            foreach (T item in items)
            {
                int at;
                lock (Rand)
                    at = Rand.Next(list.Count + 1);
                list.Insert(at, item);
            }
        }

        /// <summary> Removes a random item and returns it; default when the list is empty. </summary>
        public static T RandRemoveObj<T>(this IList<T> list)
        {
            if (list.Count == 0)
                return default(T);
            int at;
            lock (Rand)
                at = Rand.Next(list.Count);
            var item = list[at];
            list.RemoveAt(at);
            return item;
        }

        public static string CombineAllExceptions(this Exception ex)
        {
            var messages = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is AggregateException ae && ae.InnerExceptions.Count > 1)
                {
                    messages.AddRange(ae.InnerExceptions.Select(CombineAllExceptions));
                    break;
                }
                messages.Add(e.GetType().Name + ": " + e.Message);
            }
            return string.Join(" -> ", messages);
        }

        /// <summary> Turns the other system's directory separators into this one's. </summary>
        public static string AdjustPathIf(this string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path.Replace('/', '\\');
        }

        /// <summary> The lines of the file, trimmed, without blank and comment (// or #) lines. </summary>
        public static string[] FileReadAllLinesRemoveComments(this string path)
        {
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !StringExtension.IsCommentLine(l)).ToArray();
        }

        public static bool IsFileLocked(this string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    public static class FileIOExtension
    {
        public static string MakeRelative(string path, string basePath)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(basePath))
                return path;
            return Path.GetRelativePath(basePath, path);
        }
    }

    public static class ReflectionTools
    {
        public static Assembly LoadAssembly(string path)
        {
            return Assembly.LoadFrom(Path.GetFullPath(path));
        }
    }

    public class ObjectContainer<TTag, TObj>
    {
        public ObjectContainer(TTag tag, TObj obj)
        {
            Tag = tag;
            Obj = obj;
        }

        public TTag Tag { get; }
        public TObj Obj { get; }
    }
}
