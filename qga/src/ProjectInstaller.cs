/*
 * Installs the guest agent as an automatic LocalSystem service.
 */
using System.Configuration.Install;

namespace qga
{
	[System.ComponentModel.RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
