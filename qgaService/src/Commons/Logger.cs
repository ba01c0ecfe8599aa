using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace qga.Commons
{
    /// <summary>
    /// The agent's log. A line is written only when Enabled and its level is within Level; each
    /// line carries the time and the level.
    /// </summary>
    public static class Logger
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<TextWriter> Writers = new List<TextWriter>();

        public static bool Enabled { get; set; }

        public static TraceLevel Level { get; set; }

        static Logger()
        {
            Level = TraceLevel.Verbose;
        }

        /// <summary>
        /// Appends every later line to the file at path.
        /// </summary>
        public static void AddFileListener(string path)
        {
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            lock (SyncRoot)
            {
                Writers.Add(new StreamWriter(stream) { AutoFlush = true });
            }
        }

        public static void Verbose(string format, params object[] args)
        {
            Write(TraceLevel.Verbose, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(TraceLevel.Info, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write(TraceLevel.Warning, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(TraceLevel.Error, format, args);
        }

        public static void Flush()
        {
            lock (SyncRoot)
            {
                foreach (var writer in Writers)
                {
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// A message without arguments is written as it is, so braces in it need no escaping.
        /// </summary>
        private static void Write(TraceLevel level, string format, object[] args)
        {
            if (!Enabled || level > Level)
            {
                return;
            }
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level,
                args.Length == 0 ? format : string.Format(format, args));
            lock (SyncRoot)
            {
                foreach (var writer in Writers)
                {
                    writer.WriteLine(line);
                }
            }
        }
    }
}
