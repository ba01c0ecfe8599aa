using System;
using qga.Commons;
using qga.Service;

namespace qga
{
	public partial class QgaService : System.ServiceProcess.ServiceBase
	{
		private Agent m_Agent;

		public QgaService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			Logger.Info("Run as Windows service");
			Logger.Flush();

			// The agent is created here, not in the constructor, so OnStop relies on OnStart
			// having run first.
			m_Agent = new Agent();
			// The channel name comes from the second start argument when one is given; otherwise
			// the default global serial channel is used.
			m_Agent.Start(args.Length > 1 ? args[1] : "\\\\.\\Global\\org.qemu.guest_agent.1");
		}

		protected override void OnStop()
		{
			// A failure while stopping is only logged, so the service still reports as stopped.
			try
			{
				Logger.Verbose("Process on stop.");
				m_Agent.Stop();
			}
			catch (Exception)
			{
				Logger.Warn("On stop error.");
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
