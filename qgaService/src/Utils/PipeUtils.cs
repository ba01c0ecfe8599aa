using System;
using System.Collections.Generic;
using System.IO;

namespace qga.Service.Utils
{
    /// <summary>
    /// The agent's one table of open handles, numbered from 1 up and shared by files and
    /// in-memory pipes. Safe across threads.
    /// </summary>
    public static class PipeUtils
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<int, Pipe> Pipes = new Dictionary<int, Pipe>();
        private static int s_LastHandle;

        private class Pipe
        {
            public Stream Stream;
            /// <summary>
            /// Every write goes to the end: in-memory pipes and the "a" modes.
            /// </summary>
            public bool Append;
            /// <summary>
            /// An in-memory pipe reads from here; -1 for a file, which reads at its own position.
            /// </summary>
            public long ReadPosition = -1;
        }

        /// <summary>
        /// An in-memory pipe: bytes written are read back in order, eof once all are read.
        /// </summary>
        public static int OpenPipe()
        {
            return Add(new Pipe { Stream = new MemoryStream(), Append = true, ReadPosition = 0 });
        }

        /// <summary>
        /// A file opened with a C fopen mode: "r", "w", "a", "r+", "w+" or "a+"; a "b" is ignored.
        /// </summary>
        public static int OpenPipe(string path, string mode)
        {
            FileMode fileMode;
            FileAccess access;
            switch (mode.Replace("b", ""))
            {
                case "r": fileMode = FileMode.Open; access = FileAccess.Read; break;
                case "w": fileMode = FileMode.Create; access = FileAccess.Write; break;
                case "a": fileMode = FileMode.OpenOrCreate; access = FileAccess.Write; break;
                case "r+": fileMode = FileMode.Open; access = FileAccess.ReadWrite; break;
                case "w+": fileMode = FileMode.Create; access = FileAccess.ReadWrite; break;
                case "a+": fileMode = FileMode.OpenOrCreate; access = FileAccess.ReadWrite; break;
                default: throw new ArgumentException(String.Format("Unknown file mode: {0}", mode));
            }
            var stream = new FileStream(path, fileMode, access, FileShare.ReadWrite);
            return Add(new Pipe { Stream = stream, Append = mode.StartsWith("a") });
        }

        public static void WriteToPipe(int handle, byte[] buffer, int count)
        {
            lock (SyncRoot)
            {
                var pipe = Get(handle);
                if (pipe.Append)
                {
                    pipe.Stream.Seek(0, SeekOrigin.End);
                }
                pipe.Stream.Write(buffer, 0, count);
                pipe.Stream.Flush();
            }
        }

        /// <summary>
        /// Reads up to count bytes, or all there is when count is -1.
        /// </summary>
        public static byte[] ReadFromPipe(int handle, int count, out bool isEof)
        {
            lock (SyncRoot)
            {
                var pipe = Get(handle);
                if (pipe.ReadPosition >= 0)
                {
                    pipe.Stream.Position = pipe.ReadPosition;
                }
                var data = IoUtils.ReadToEnd(pipe.Stream, count);
                if (pipe.ReadPosition >= 0)
                {
                    pipe.ReadPosition = pipe.Stream.Position;
                }
                isEof = pipe.Stream.Position >= pipe.Stream.Length;
                return data;
            }
        }

        public static void ClosePipe(int handle)
        {
            lock (SyncRoot)
            {
                Get(handle).Stream.Dispose();
                Pipes.Remove(handle);
            }
        }

        private static int Add(Pipe pipe)
        {
            lock (SyncRoot)
            {
                Pipes.Add(++s_LastHandle, pipe);
                return s_LastHandle;
            }
        }

        private static Pipe Get(int handle)
        {
            Pipe pipe;
            if (!Pipes.TryGetValue(handle, out pipe))
            {
                throw new ArgumentException(String.Format("Unknown handle: {0}", handle));
            }
            return pipe;
        }
    }
}
