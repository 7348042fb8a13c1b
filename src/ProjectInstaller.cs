/*
 * RunInstaller(true) lets installation tools find this installer. It registers the service as
 * "DService", running under LocalSystem and starting automatically at boot.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DomainUploadService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller DUServiceProcessInstaller;
        private ServiceInstaller DUServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
    	}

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
            this.DUServiceProcessInstaller = new ServiceProcessInstaller();
            this.DUServiceInstaller = new ServiceInstaller();
            this.DUServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.DUServiceProcessInstaller.Password = null;
            this.DUServiceProcessInstaller.Username = null;
            this.DUServiceInstaller.Description = "负责收集站点域名信息的后台服务";
            this.DUServiceInstaller.ServiceName = "DService";
            this.DUServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.DUServiceProcessInstaller,
                this.DUServiceInstaller});
        }
    }
}
