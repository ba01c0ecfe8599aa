/*
 * Runs the built-in guest tools chosen by the exec request's path: disk info, update, password
 * change and network update. ExecuteTool dispatches on the lower-cased path. The network branch
 * goes through ProcessNetworkUpdate, which turns the positional Params into netsh arguments via
 * NetworkUtils. An exception raised anywhere below ExecuteTool is logged, written to the stderr
 * handle if one was given, and ends in a null result; an unknown path also gives null.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json;
using qga.Commons;
using qga.Service.JsonSchemas;

namespace qga.Service.Utils
{
    public static class InternalTools
    {
        public static GuestExec.GuestExecReturnOject ExecuteTool(GuestExec.GuestExecCommand command)
        {
            // Built before the try, so Arguments must not be null; the reply echoes the caller's
            // handle numbers and reports exit code 0 with exited set.
            var responce = new GuestExec.GuestExecReturnOject()
                {
                    ExitCode = 0,
                    Exited = true,
                    Pid = 0,
                    StdErr = command.Arguments.StdErr,
                    StdIn = command.Arguments.StdIn,
                    StdOut = command.Arguments.StdOut
                };
            try
            {
                // Matching ignores case because the path is lower-cased first; a null Path throws
                // inside the try and ends in null.
                switch (command.Arguments.Path.ToLowerInvariant())
                {
                    case "df":
                        // Converting the UTF-16 bytes of the disk report gives its UTF-8 form,
                        // which is sent only when the stdout handle is above zero.
                        var currentDiskBuffer = Encoding.Convert(
                            Encoding.Unicode,
                            Encoding.UTF8,
                            Encoding.Unicode.GetBytes(PerformanceUtils.DiskInfo()));
                        if (responce.StdOut > 0)
                        {
                            PipeUtils.WriteToPipe(responce.StdOut, currentDiskBuffer, currentDiskBuffer.Length);
                        }
                        return responce;
                    case "upd":
                        // FindIndex gives -1 when no param equals "update", so adding 1 gives 0
                        // and the check below throws. With Params ["update", "u.zip"] the index is
                        // 0 + 1 = 1, which points at the archive path.
                        var updateIndex = command.Arguments.Params.FindIndex(param => param.Param == "update") + 1;
                        if (updateIndex < 1)
                        {
                            throw new Exception("Update argument not found.");
                        }
                        // If "update" is the last param, this index is past the end, and the
                        // exception it raises is caught below.
                        var updatePath = command.Arguments.Params[updateIndex];

                        Logger.Verbose("Archive path is: {0}", updatePath.Param);
                        UpdateUtils.StartUpdate(updatePath.Param);

                        return responce;
                    case "passwd":
                        // Both params are quoted by QuoteCmdArgument before they go into the net
                        // user command line; having fewer than two params throws and ends in null.
                        return WindowsTools.ExecuteCommandWithinCmd(String.Format("net user {0} {1}",
                            QuoteCmdArgument(command.Arguments.Params[0].Param), QuoteCmdArgument(command.Arguments.Params[1].Param)), 60000, command.Arguments.StdIn,
                            command.Arguments.StdOut,
                            command.Arguments.StdErr);
                    case "networkupd":
                        return ProcessNetworkUpdate(command);
                    default:
                        break;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Verbose("Error on execute command: {0}", ex.FormatException());
                // The exception text goes to stderr only when the handle is above zero; either way
                // the method falls through to return null.
                if (responce.StdErr > 0)
                {
                    var currentErrorBuffer = Encoding.Convert(
                        Encoding.Unicode,
                        Encoding.UTF8,
                        Encoding.Unicode.GetBytes(ex.FormatException()));
                    PipeUtils.WriteToPipe(responce.StdErr, currentErrorBuffer, currentErrorBuffer.Length);
                }
            }
            // Reached for an unrecognized path or after a caught exception.
            return null;
        }

        /// <summary>
        /// Wraps a value in double quotes for the cmd line, e.g. abc def becomes "abc def", and
        /// null gives an empty quoted pair. A quote, CR or LF is rejected, because it would close
        /// the quoting or end the command.
        /// </summary>
        private static string QuoteCmdArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("Argument contains forbidden characters.");
            }
            return "\"" + value + "\"";
        }

        private static GuestExec.GuestExecReturnOject ProcessNetworkUpdate(GuestExec.GuestExecCommand command)
        {
            if (!IsResetCommand(command))
            {
                var infos = NetworkUtils.PrepareInterfaces(command.Arguments.Params);
                // Zero params give an empty list, so infos[0] throws and ExecuteTool returns null.
                SetNetworkSettings(infos[0].Ip, infos[0].Mask, infos[0].Mac, infos[0].Gataway);
                for (int i = 1; i < infos.Count; i++)
                {
                    AddNetworkSettings(infos[i].Ip, infos[i].Mask, infos[i].Mac);
                }
            }
            else
            {
                Logger.Verbose("Reset settings");
                var interfaceName = NetworkUtils.GetInterfaceNameFromMac(command.Arguments.Params[0].Param.CleanHexString());
                if (String.IsNullOrEmpty(interfaceName))
                {
                    throw new Exception(string.Format("{0}: {1}",
                                                      "There are no interface with specified mac",
                                                      command.Arguments.Params[0].Param));
                }
                // Passing true lets a nonzero netsh exit pass without throwing, so a reset that
                // netsh reports as failed still returns a success reply.
                NetworkUtils.ChangeNetworkSettings(
                    NetworkUtils.GetNetworkSettingResetArgs(interfaceName), 0, 0, true);
            }
            return new GuestExec.GuestExecReturnOject()
            {
                ExitCode = 0,
                Exited = true,
                Pid = 0,
                StdErr = command.Arguments.StdErr,
                StdIn = command.Arguments.StdIn,
                StdOut = command.Arguments.StdOut
            };
        }

        private static bool IsResetCommand(GuestExec.GuestExecCommand command)
        {
            return (command.Arguments.Params.Count == 1);
        }

        /// <summary>
        /// Passing 0 for both handles makes ChangeNetworkSettings open and close its own pipes, and
        /// passing false makes a nonzero netsh exit throw.
        /// </summary>
        private static void SetNetworkSettings(string ip, string mask, string mac, string gatawey)
        {
            var interfaceName = NetworkUtils.GetInterfaceNameFromMac(mac);
            if (String.IsNullOrEmpty(interfaceName))
            {
                throw new Exception(string.Format("{0}: {1}",
                                                  "There are no interface with specified mac",
                                                  mac));
            }
            Logger.Verbose("Set local settings for interface with mac: {0}, and name: {1}", mac, interfaceName);
            var result = NetworkUtils.ChangeNetworkSettings(
                        NetworkUtils.GetNetworkSettingSetArgs(ip, mask, interfaceName, gatawey),0,0,false);
            if (!result)
            {
                throw new Exception("Fault when set new network settings");
            }
        }

        /// <summary>
        /// Adds an address to the interface instead of replacing its settings, and sets no gateway.
        /// </summary>
        private static void AddNetworkSettings(string ip, string mask, string mac)
        {
            var interfaceName = NetworkUtils.GetInterfaceNameFromMac(mac);
            if (String.IsNullOrEmpty(interfaceName))
            {
                throw new Exception(string.Format("{0}: {1}",
                                                  "There are no interface with specified mac",
                                                  mac));
            }
            Logger.Verbose("Add local settings for interface with mac: {0}, and name: {1}", mac, interfaceName);
            var result = NetworkUtils.ChangeNetworkSettings(
                        NetworkUtils.GetNetworkSettingsAddArgs(interfaceName, ip, mask),0,0,false);
            if (!result)
            {
                throw new Exception("Fault when set new network settings");
            }
        }
    }
}
