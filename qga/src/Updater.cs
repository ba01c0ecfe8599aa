using System;
using System.IO;
using System.ServiceProcess;
using qga.Commons;

namespace qga
{
	static class Updater
	{
		public static void Update(string[] args)
		{
			// Set once the service has stopped: only from then on has this run a backup and its
			// files to restore.
			var isServiceStopped = false;
			try
			{
				// Expects exactly two arguments, "update" and the target directory; otherwise the
				// catch below logs the error.
				if (args.Length != 2)
					throw new ArgumentException("Expected: command path");

				var updatePath = args[1];

                Logger.Verbose("Directory to update {0}", updatePath);
				
                Logger.Verbose("Try stop service");
				// The service must be stopped first, or its files stay locked and cannot be
				// deleted.
				ServiceUtils.StopWindowsService("Qemu guest agent");
				isServiceStopped = true;
                Logger.Verbose("Service stop successfully");

                Logger.Verbose("Backup base directory");
			    // The installed directory is backed up before clearing, so the restore in the
			    // catch block has something to copy back.
			    BackupBaseDirectory(updatePath);
                Logger.Verbose("Backup is successfully");

                Logger.Verbose("Clear Directories");
                ClearBaseDirectory(updatePath);
                Logger.Verbose("Directory cleared successfully");

                Logger.Verbose("Start copying files");
				// The running executable's own folder is the source, so the new build copies
				// itself over the installed directory.
				CopyDirectory(AppDomain.CurrentDomain.BaseDirectory, updatePath);
                Logger.Verbose("All files copied successfully");

                Logger.Verbose("Try to start service");
				// No start arguments: the service takes a second one as its channel name.
				ServiceUtils.RunWindowsService("Qemu guest agent", null);
                Logger.Verbose("Service start successfully");

                Logger.Verbose("Update finished");
			}
			catch (Exception exception)
			{
                Logger.Error("Can't update system! Error={0}", exception.Message);
                Logger.Flush();
                // Any failed step after the service stop, including a failed service restart, leads
                // to a restore into the same target directory and a restart of the service.
                if (isServiceStopped)
                {
                    Logger.Verbose("Try to restore");
                    RestoreBaseDirectory(args[1]);
                }
			}
		}

	    private static string[] GetArgumentsToServiceRun()
	    {
	        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var parentDirectoryPath = string.Empty;
	        if (directory.Parent != null)
	        {
	            parentDirectoryPath = directory.Parent.FullName;
	        }
	        // Example: a base directory of C:\a\b gives { "clear", "C:\a" }; at a drive root the
	        // path stays empty.
	        return new[]
	               	{
	               		"clear",
	               		parentDirectoryPath,
	               	};
	    }

	    private static void BackupBaseDirectory(string updatePath)
        {
            if (!Directory.Exists(Locations.BackupDirectory))
            {
                Directory.CreateDirectory(Locations.BackupDirectory);
            }

            CopyDirectory(updatePath, Locations.BackupDirectory);
        }

	    private static void RestoreBaseDirectory(string updatePath)
        {
            try
            {
                CopyDirectory(Locations.BackupDirectory, updatePath);
                Logger.Verbose("Restore is success.");
                ServiceUtils.RunWindowsService("Qemu guest agent", null);
            }
            catch (Exception exception)
            {
                Logger.Error("Restore is fault: {0}.", StringUtils.FormatException(exception));
            }
        }


        private static void CopyDirectory(string from, string to)
	    {
	        // Files keep their subdirectories below the target root and replace files already there.
	        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
	        {
	            var fileName = GetNameWithSubDirectories(from, file);
	            Logger.Verbose("Copy file {0}", fileName);
	            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, fileName)));
	            File.Copy(file, Path.Combine(to, fileName), true);
	        }
        }

	    private static string GetNameWithSubDirectories(string from, string fileName)
	    {
	        // Example: "C:\x\sub\f.dll" below "C:\x" gives "sub\f.dll".
	        return fileName.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
	    }

	    private static void ClearBaseDirectory(string updatePath)
        {
            if (!Directory.Exists(updatePath))
			{
			    throw new Exception(string.Format("Can't find directory to update {0}", updatePath));
			}

            // Files are deleted first and then the top-level folders recursively, leaving an empty
            // target directory.
            foreach (var file in System.IO.Directory.GetFiles(updatePath, "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }

            foreach (var directory in System.IO.Directory.GetDirectories(updatePath, "*", SearchOption.TopDirectoryOnly))
            {
                Directory.Delete(directory, true);
            }
        }
	}
}
