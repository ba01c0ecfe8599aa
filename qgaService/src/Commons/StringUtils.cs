using System;
using System.Linq;
using System.Text;

namespace qga.Commons
{
    public static class StringUtils
    {
        /// <summary>
        /// Type, message and stack trace of the exception, then the same for each inner exception.
        /// </summary>
        public static string FormatException(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current != exception)
                {
                    text.AppendLine("Inner exception:");
                }
                text.AppendFormat("{0}: {1}", current.GetType().FullName, current.Message).AppendLine();
                text.AppendLine(current.StackTrace);
            }
            return text.ToString();
        }

        /// <summary>
        /// Keeps only the hex digits. Example: "52:54:00:12:34:56" gives "525400123456".
        /// </summary>
        public static string CleanHexString(this string value)
        {
            return new string(value.Where(Uri.IsHexDigit).ToArray());
        }
    }
}
