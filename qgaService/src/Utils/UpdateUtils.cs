using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using qga.Commons;

namespace qga.Service.Utils
{
    public static class UpdateUtils
    {
        /// <summary>
        /// The "upd" tool: extracts the zip of a new build into a fresh subfolder of the update
        /// folder and starts the qga.exe found there, detached, with "update" and this program's
        /// folder. That process replaces this installation (see Updater).
        /// </summary>
        public static void StartUpdate(string archivePath)
        {
            var extractPath = Path.Combine(Locations.UpdateDirectory, Guid.NewGuid().ToString("N"));
            Logger.Verbose("Extract {0} into {1}", archivePath, extractPath);
            ZipFile.ExtractToDirectory(archivePath, extractPath);

            var updater = Directory.GetFiles(extractPath, "qga.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (updater == null)
            {
                throw new FileNotFoundException("The archive holds no qga.exe.", archivePath);
            }
            // The folder loses its trailing separator, which would escape the closing quote.
            var installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            WindowsTools.ExecuteCommand(updater, String.Format("update \"{0}\"", installPath), true, 0, 0, 0, 0);
        }
    }
}
