/*
 * Runs a line-based JSON command loop over a character device or pipe opened as a file. Start
 * opens the channel and hands a background thread to Serve, which reads a block, splits it into
 * lines and writes one reply per non-blank line. ProcessCommand parses each line twice: first to
 * learn "execute", then into that command's own type, and turns any exception into an error reply
 * so serving continues. Serve and Stop share m_Channel and m_IsRunning: Stop clears the flag
 * before closing, so the read that closing interrupts ends the loop instead of reopening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using qga.Commons;
using qga.Service.JsonSchemas;
using qga.Service.Utils;

namespace qga.Service
{
    /// <summary>
    /// Serves the host's commands on the channel: one JSON command a line in, one JSON reply a
    /// line out.
    /// </summary>
    public class Agent
    {
        /// <summary>
        /// Reported by guest-info; the tests expect "1.0".
        /// </summary>
        private const string VERSION = "1.0";
        /// <summary>
        /// Milliseconds Serve waits after a channel error before reopening, so a missing or broken
        /// device is not retried in a tight loop.
        /// </summary>
        private const int REOPEN_DELAY = 1000;

        /// <summary>
        /// Filled by Exec and read by ExecStatus, both only on the Serve thread; entries are never
        /// removed here, so repeated status queries return the same stored result.
        /// </summary>
        private readonly Dictionary<long, GuestExec.GuestExecReturnOject> m_ExecResults = new Dictionary<long, GuestExec.GuestExecReturnOject>();
        private volatile bool m_IsRunning;
        private string m_ChannelName;
        private FileStream m_Channel;

        /// <summary>
        /// Opens the channel and returns; a background thread serves it until Stop.
        /// </summary>
        public void Start(string channelName)
        {
            Logger.Info("Open channel {0}", channelName);
            m_ChannelName = channelName;
            // The channel opens before the thread starts, so a failed open throws to the caller
            // and no thread is left running.
            m_Channel = OpenChannel();
            m_IsRunning = true;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Logger.Info("Stop agent");
            // Cleared before the channel closes so Serve's catch sees false and leaves its loop.
            m_IsRunning = false;
            CloseChannel();
        }

        private FileStream OpenChannel()
        {
            // A buffer size of 1 turns FileStream buffering off, so each reply reaches the device
            // at once and reads do not wait to fill a buffer.
            return new FileStream(m_ChannelName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        private void CloseChannel()
        {
            // The field is nulled before disposal, so Serve opens a fresh stream on its next pass.
            var channel = m_Channel;
            m_Channel = null;
            if (channel != null)
            {
                channel.Dispose();
            }
        }

        /// <summary>
        /// A read error or the end of the channel is logged, and the channel is opened again after
        /// a short pause.
        /// </summary>
        private void Serve()
        {
            while (m_IsRunning)
            {
                try
                {
                    if (m_Channel == null)
                    {
                        m_Channel = OpenChannel();
                    }
                    // A zero-length read is treated as the end of the channel and goes through the
                    // same close-and-reopen path as a read error.
                    var message = IoUtils.ReadMessage(m_Channel);
                    if (message.Length == 0)
                    {
                        throw new EndOfStreamException("The channel has ended.");
                    }
                    // One read may hold several commands; each becomes its own line, and blank
                    // pieces, such as the empty one after a final newline, get no reply.
                    foreach (var line in Encoding.UTF8.GetString(message).Split('\n'))
                    {
                        if (line.Trim().Length > 0)
                        {
                            IoUtils.WriteMessage(m_Channel, ProcessCommand(line));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Stop's close makes the blocked read throw; with the flag cleared this is
                    // shutdown, not an error.
                    if (!m_IsRunning)
                    {
                        break;
                    }
                    Logger.Warn("Channel error: {0}", ex.FormatException());
                    Logger.Flush();
                    CloseChannel();
                    Thread.Sleep(REOPEN_DELAY);
                }
            }
        }

        private byte[] ProcessCommand(string json)
        {
            try
            {
                // This first pass reads only "execute"; invalid JSON throws here and is answered
                // as GenericError.
                var command = JsonConvert.DeserializeObject<BasickCommand>(json);
                Logger.Verbose("Command: {0}", command.Execute);
                switch (command.Execute)
                {
                    case "guest-sync":
                        var sync = JsonConvert.DeserializeObject<GuestSync.GuestSyncCommand>(json);
                        return GenericUtils.GetResponse(new GuestSync.GuestSyncReturn() { Return = sync.Arguments.Id });
                    case "guest-ping":
                        return GenericUtils.GetResponse(new ResponseObject() { Return = new object() });
                    case "guest-info":
                        return GenericUtils.GetResponse(new GuestInfo.GuestInfoReturn() { Return = new GuestInfo.GuestInfoReturnObject() { Version = VERSION } });
                    case "guest-file-open":
                        var open = JsonConvert.DeserializeObject<GuestFileOpen.GuestFileOpenCommand>(json).Arguments;
                        // A missing mode opens for reading; the reply holds the new handle number.
                        return GenericUtils.GetResponse(new ResponseNumerable() { Return = PipeUtils.OpenPipe(open.Path, open.Mode ?? "r") });
                    case "guest-file-read":
                        return FileRead(JsonConvert.DeserializeObject<GuestFileRead.GuestFileReadCommand>(json).Arguments);
                    case "guest-file-write":
                        return FileWrite(JsonConvert.DeserializeObject<GuestFileWrite.GuestFileWriteCommand>(json).Arguments);
                    case "guest-file-close":
                        PipeUtils.ClosePipe(JsonConvert.DeserializeObject<GuestFileClose.GuestFileCloseCommand>(json).Arguments.Handle);
                        return GenericUtils.GetResponse(new ResponseObject() { Return = new object() });
                    case "guest-exec":
                        return Exec(JsonConvert.DeserializeObject<GuestExec.GuestExecCommand>(json));
                    case "guest-exec-status":
                        // Status comes only from results that Exec stored; unknown pids get an
                        // error.
                        return ExecStatus(JsonConvert.DeserializeObject<GuestExecStatus.GuestExecStatusCommand>(json).Arguments.Pid);
                    default:
                        return GenericUtils.CreateErrorResponse("CommandNotFound", String.Format("The command {0} has not been found", command.Execute));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Command failed: {0}", ex.FormatException());
                return GenericUtils.CreateErrorResponse("GenericError", ex.Message);
            }
        }

        private static byte[] FileRead(GuestFileRead.GuestFileReadArgument arguments)
        {
            bool isEof;
            // The count goes through unchanged, so -1 reads everything; eof is set once the stream
            // position reaches its length.
            var data = PipeUtils.ReadFromPipe(arguments.Handle, arguments.Count, out isEof);
            return GenericUtils.GetResponse(new GuestFileRead.GuestFileReadReturn()
                {
                    Return = new GuestFileRead.GuestFileReturnObject() { Buffer = Convert.ToBase64String(data), Count = data.Length, Eof = isEof }
                });
        }

        /// <summary>
        /// A count of 0 writes the whole decoded buffer.
        /// </summary>
        private static byte[] FileWrite(GuestFileWrite.GuestFileWriteArgument arguments)
        {
            var data = Convert.FromBase64String(arguments.Buffer);
            // Example: a 5-byte buffer with count 0 writes 5 bytes and replies count 5; eof in the
            // reply is always false.
            var count = arguments.Count == 0 ? data.Length : arguments.Count;
            PipeUtils.WriteToPipe(arguments.Handle, data, count);
            return GenericUtils.GetResponse(new GuestFileWrite.GuestFileWriteReturn()
                {
                    Return = new GuestFileWrite.GuestFileWriteReturnObject() { Count = count, Eof = false }
                });
        }

        /// <summary>
        /// Each result is kept under its pid for guest-exec-status.
        /// </summary>
        private byte[] Exec(GuestExec.GuestExecCommand command)
        {
            var result = InternalTools.ExecuteTool(command);
            if (result == null)
            {
                // A null result means the tool is unknown or failed; nothing is stored then.
                return GenericUtils.CreateErrorResponse("GenericError", String.Format("The tool {0} has failed or is unknown", command.Arguments.Path));
            }
            // A later run with the same pid replaces the earlier result.
            m_ExecResults[result.Pid] = result;
            return GenericUtils.GetResponse(new GuestExec.GuestExecReturn() { Return = result });
        }

        private byte[] ExecStatus(long pid)
        {
            GuestExec.GuestExecReturnOject result;
            if (!m_ExecResults.TryGetValue(pid, out result))
            {
                return GenericUtils.CreateErrorResponse("GenericError", String.Format("No process with pid {0}", pid));
            }
            return GenericUtils.GetResponse(new GuestExecStatus.GuestExecReturn() { Return = result });
        }
    }
}
