using System;
using System.IO;

namespace qga.Commons
{
    /// <summary>
    /// The logs lie beside the executable; the backup and the update folder lie outside the
    /// install folder, so an update can clear it.
    /// </summary>
    public static class Locations
    {
        public static string LogFileLocation
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qga.log"); }
        }

        public static string LogUpdateFileLocation
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qga_update.log"); }
        }

        public static string BackupDirectory
        {
            get { return Path.Combine(Path.GetTempPath(), "qga_backup"); }
        }

        /// <summary>
        /// Each archive of the "upd" tool is extracted into a fresh subfolder of this one.
        /// </summary>
        public static string UpdateDirectory
        {
            get { return Path.Combine(Path.GetTempPath(), "qga_update"); }
        }
    }
}
