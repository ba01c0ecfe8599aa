using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using qga.Commons;
using qga.Service.JsonSchemas;

namespace qga.Service.Utils
{
    public static class WindowsTools
    {
        /// <summary>
        /// Runs a program. The stdIn pipe's bytes go to its input; its output and error bytes go
        /// unchanged into the stdOut and stdErr pipes. A handle of zero or less means none. Waits
        /// up to timeout ms, past that Exited is false; detach returns right after the start.
        /// </summary>
        public static GuestExec.GuestExecReturnOject ExecuteCommand(string fileName, string arguments, bool detach, int timeout, int stdIn, int stdOut, int stdErr)
        {
            Logger.Verbose("Execute command: {0} {1}", fileName, arguments);
            var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = stdOut > 0,
                    RedirectStandardError = stdErr > 0
                };
            var process = Process.Start(startInfo);
            var outputCopy = CopyToPipe(stdOut > 0 ? process.StandardOutput.BaseStream : null, stdOut);
            var errorCopy = CopyToPipe(stdErr > 0 ? process.StandardError.BaseStream : null, stdErr);
            using (var input = process.StandardInput.BaseStream)
            {
                if (stdIn > 0)
                {
                    bool isEof;
                    IoUtils.Write(input, PipeUtils.ReadFromPipe(stdIn, -1, out isEof));
                }
            }

            var result = new GuestExec.GuestExecReturnOject()
                {
                    Pid = process.Id,
                    StdIn = stdIn,
                    StdOut = stdOut,
                    StdErr = stdErr
                };
            if (!detach && process.WaitForExit(timeout))
            {
                Task.WaitAll(outputCopy, errorCopy);
                result.Exited = true;
                result.ExitCode = process.ExitCode;
            }
            return result;
        }

        /// <summary>
        /// Runs the command line through "cmd.exe /c".
        /// </summary>
        public static GuestExec.GuestExecReturnOject ExecuteCommandWithinCmd(string command, int timeout, int stdIn, int stdOut, int stdErr)
        {
            return ExecuteCommand("cmd.exe", "/c " + command, false, timeout, stdIn, stdOut, stdErr);
        }

        private static Task CopyToPipe(Stream source, int handle)
        {
            if (source == null)
            {
                return Task.FromResult(0);
            }
            return Task.Run(() =>
                {
                    var data = IoUtils.ReadToEnd(source);
                    PipeUtils.WriteToPipe(handle, data, data.Length);
                });
        }
    }
}
