using System.IO;
using System.Text;

namespace qga.Service.Utils
{
    public static class PerformanceUtils
    {
        /// <summary>
        /// Text of the "df" tool: a line per ready drive with its name, format, total and free
        /// bytes.
        /// </summary>
        public static string DiskInfo()
        {
            var text = new StringBuilder();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    text.AppendFormat("{0} {1} {2} {3}", drive.Name, drive.DriveFormat, drive.TotalSize, drive.TotalFreeSpace).AppendLine();
                }
            }
            return text.ToString();
        }
    }
}
