/*
 * Builds netsh argument strings that set, add or reset interface addresses, and runs netsh with
 * them. RequireAddress checks each address before it goes into a command. GetInterfaceNameFromMac
 * supplies interface names, and PrepareInterfaces turns positional exec params into one record per
 * interface.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using qga.Commons;
using qga.Service.JsonSchemas;

namespace qga.Service.Utils
{
    public static class NetworkUtils
    {
        private const int NETSH_EXE_TIMEOUT = 60 * 1000;
        private const string NETSH_ABSOLUTE_NAME = @"C:\Windows\System32\netsh.exe";
        private const string NETSH_IP_RESET_ARGS = "interface ip set address \"{0}\" dhcp";   
        private const string NETSH_IP_SET_BASE = "interface ip set address name=\"{0}\" static {1} {2}";
        private const string NETSH_IP_GATEWAY_FORMAT = " {0} 1";
        private const string NETSH_IP_ADD_EXTERNAL = "interface ip add address name=\"{0}\" addr=\"{1}\" {2}";
        static readonly Encoding CONSOLE_ENCODING = Encoding.GetEncoding("cp866");

        /// <summary>
        /// A handle of 0 means open a new pipe. Both handles, whether given or opened, are closed
        /// in the finally, so a caller's handles can't be used afterwards. The method returns true
        /// or throws: a nonzero netsh exit throws with its stderr and stdout text unless
        /// isAllowablyErrors is set.
        /// </summary>
        public static bool ChangeNetworkSettings(string args, int stdOut = 0, int stdErr = 0, bool isAllowablyErrors = false)
        {
            if (stdErr == 0)
            {
                stdErr = PipeUtils.OpenPipe();
            }

            if (stdOut == 0)
            {
                stdOut = PipeUtils.OpenPipe();
            }
            try
            {
                var result = WindowsTools.ExecuteCommand(NETSH_ABSOLUTE_NAME, args, false, NETSH_EXE_TIMEOUT, -1, stdOut, stdErr);
                bool isEof;
                // The pipe holds netsh's console bytes as it wrote them, in cp866.
                var outBuffer = CONSOLE_ENCODING.GetString(PipeUtils.ReadFromPipe(stdOut, -1, out isEof));
                Logger.Info("Network settings has been changed " + outBuffer);
                
                if (result.ExitCode != 0 && !isAllowablyErrors)
                {
                    throw new Exception(String.Format("Err: {0}" + Environment.NewLine + "Out: {1}",
                        CONSOLE_ENCODING.GetString(PipeUtils.ReadFromPipe(stdErr, -1, out isEof)), outBuffer));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Exception on network settings change: {0}", ex.FormatException());
                throw;
            }
            finally
            {
                PipeUtils.ClosePipe(stdErr);
                PipeUtils.ClosePipe(stdOut);
            }
        }

        public static string GetNetworkSettingResetArgs(string interfaceName)
        {
            // E.g. "Ethernet" gives interface ip set address "Ethernet" dhcp; the name is not
            // checked here.
            return String.Format(NETSH_IP_RESET_ARGS, interfaceName);
        }

        public static string GetNetworkSettingSetArgs(string ip, string mask, string interfaceName, string gateway = null)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(NETSH_IP_SET_BASE, interfaceName, RequireAddress(ip), RequireAddress(mask));
            if (!String.IsNullOrEmpty(gateway))
            {
                sb.AppendFormat(NETSH_IP_GATEWAY_FORMAT, RequireAddress(gateway));
            }
            return sb.ToString();
        }

        public static string GetNetworkSettingsAddArgs(string interfaceName, string ip, string mask)
        {
            return string.Format(NETSH_IP_ADD_EXTERNAL, interfaceName, RequireAddress(ip), RequireAddress(mask));
        }

        private static string RequireAddress(string value)
        {
            IPAddress parsed;
            var trimmed = value == null ? null : value.Trim();
            if (String.IsNullOrEmpty(trimmed)
                || trimmed.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0
                || !IPAddress.TryParse(trimmed, out parsed))
            {
                throw new ArgumentException(String.Format("Invalid network address: {0}", value));
            }
            return trimmed;
        }

        /// <summary>
        /// Params[0] is the gateway, copied into every record, and each later param is split into
        /// ip, mask and mac. Zero or one params give an empty list, and an entry with fewer than
        /// three parts throws.
        /// </summary>
        public static List<NetworkSettingInfo> PrepareInterfaces(List<GuestExec.Params> args)
        {
            var list = new List<NetworkSettingInfo>();
            for (int i = 1; i < args.Count; i++)
            {
                var parsed = ParseInterfaceParam(args[i].Param);
                list.Add(new NetworkSettingInfo(){Ip = parsed[0], Mask = parsed[1], Mac = parsed[2], Gataway = args[0].Param});
            }
            return list;
        }

        public static string GetInterfaceNameFromMac(string macAddress)
        {
            foreach (var nif in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // PhysicalAddress.ToString gives hex digits with no separators, so the cleaned,
                // upper-cased parameter must reduce to that form to match; the first matching
                // interface wins, and null means no match.
                var macAdressFromParam = StringUtils.CleanHexString(macAddress).ToUpperInvariant();
                if (nif.GetPhysicalAddress().ToString().ToUpperInvariant().Equals(macAdressFromParam))
                {
                    return nif.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Splits without trimming: RequireAddress later trims the ip and mask, but the MAC reaches
        /// GetInterfaceNameFromMac as it stands.
        /// </summary>
        private static string[] ParseInterfaceParam(string line)
        {
            //0 - ip, 1 - mask, 2 - mac
            return line.Split(',');
        }
    }
}
