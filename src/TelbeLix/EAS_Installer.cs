using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TelbeLix
{
    /// <summary>
    /// Lets the installer tool find and run this class when the assembly is installed.
    /// </summary>
    [RunInstaller(true)]
    public class EAS_Installer : Installer
    {
        private System.ComponentModel.IContainer components;
        public EAS_Installer()
        {
            //component initializer method
            InitializeComponent();

            var serviceProcessInstaller =
                              new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //service will run under the local service account
            serviceProcessInstaller.Account = ServiceAccount.LocalService;
            // LocalService is a built-in account, so no credentials are supplied.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            //set the Display name
            serviceInstaller.DisplayName = "PriraTor Authority Server";

            // Provide Description
            serviceInstaller.Description = "Provides central licensing management for PriraTor";

            //set the start type to manual
            serviceInstaller.StartType = ServiceStartMode.Manual;

            //set the service name
            serviceInstaller.ServiceName = "PriraTor Authority Server";
            // Both installers are needed: the process installer sets the account and the service
            // installer registers the service under it.
            this.Installers.Add(serviceProcessInstaller);
            this.Installers.Add(serviceInstaller);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

    }
}
