/*
 * Chooses how the agent runs from its arguments: with none it hands a QgaService to the service
 * control manager, "update" runs Updater and exits, "/console" hosts an Agent until the exit word,
 * and "run" starts the installed service. Logging is configured first, so update mode gets its own
 * log file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using qga.Commons;
using qga.Service;

namespace qga
{
	internal static class Program
	{
	    private const string EXIT_WORD = "close";
	    private const string CONSOLE_MODE = "/console";

		private static void Main(string[] args)
		{
			// Relative paths then resolve against the executable's folder, whatever directory the
			// process was started in.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Program.SetLogLevel(args);

			Logger.Info("Service start.");

			if (args != null && args.Length > 0)
			{
				// Each argument is checked in turn and unknown ones are skipped; only "update"
				// leaves the loop early.
				foreach (var arg in args)
				{
					switch (arg)
					{
						case "update":
                            Logger.Verbose("Start update");
							Updater.Update(args);
						    Logger.Flush();
							return;

						case CONSOLE_MODE:
							Program.GoToConsoleMod(args);
							break;

						case "run":
							ServiceUtils.RunWindowsService("Qemu guest agent", null);
							break;
					}
				}
			}
			else
			{
				Logger.Info("Run as windows service");
				ServiceBase.Run(new QgaService());
			}
		}

		private static void GoToConsoleMod(string[] args)
		{
			Logger.Info("Run as console");
			Logger.Flush();

			Agent agent = new Agent();
			// The second argument, when present, names the channel; otherwise the default global
			// pipe is used.
			string socketName = args.Length > 1 ? args[1] : "\\\\.\\Global\\org.qemu.guest_agent.1";
			agent.Start(socketName);

			Console.WriteLine("Version: {0}", "1.0");
			Console.WriteLine("Service has been running");
			Logger.Flush();

			Console.WriteLine("Type \"{0}\" to exit.", EXIT_WORD);
			// Blocks until the exit word is typed or the input ends: a closed input stream gives
			// null, and no exit word can come after it.
			string line;
			while ((line = Console.ReadLine()) != EXIT_WORD && line != null)
			{
			}
			Logger.Flush();

			agent.Stop();
			return;
		}

		private static void SetLogLevel(string[] args)
		{
			// Logging is on only when the "logger" app setting is exactly "1".
			Logger.Enabled = ConfigurationManager.AppSettings["logger"] == "1";

			string logFileLocation = Locations.LogFileLocation;
			if (args.Length > 0 && args[0] == "update")
			{
				logFileLocation = Locations.LogUpdateFileLocation;
			}

			try
			{
				if (File.Exists(Locations.LogFileLocation))
				{
					File.Delete(Locations.LogFileLocation);
				}
			}
			catch (Exception exception)
			{
				Logger.Warn("Cannot delete log file path: {0}", StringUtils.FormatException(exception));
			}

			Logger.AddFileListener(logFileLocation);
            Logger.Level = TraceLevel.Verbose;
		}
	}
}
