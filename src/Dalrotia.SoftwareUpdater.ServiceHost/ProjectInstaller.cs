/*
 * Install tools find this class through RunInstaller(true), and its constructor sets up the
 * LocalSystem service installers.
 */
using System.ComponentModel;

namespace Dalrotia.SoftwareUpdater.ServiceHost
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
