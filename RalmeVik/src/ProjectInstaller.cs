using System.Configuration.Install;
using System.ServiceProcess;

namespace RalmeVik
{
    /// <summary>
    /// This class is to be able to add the service to Windows
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// The designer part installs the service as RalmeVikService under LocalSystem, starting
        /// automatically.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
