namespace LanroRo
{
    partial class MantraAVDMInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 
        private void InitializeComponent()
        {
            this.siAVDMInstaller = new System.ServiceProcess.ServiceInstaller();
            this.spiAVDMInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // siAVDMInstaller
            this.siAVDMInstaller.Description = "Mantra MIS100V2 Aadhaar Vendor Device Manager";
            this.siAVDMInstaller.DisplayName = "Mantra MIS100V2 AVDM";
            this.siAVDMInstaller.ServiceName = "MantraMIS100V2AVDM";
            this.siAVDMInstaller.ServicesDependedOn = new string[] {
        "Network Connections",
        "Plug And Play",
        "Remote Procedure Call (RPC)"};
            this.siAVDMInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // spiAVDMInstaller
            this.spiAVDMInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.spiAVDMInstaller.Password = null;
            this.spiAVDMInstaller.Username = null;
            // MantraAVDMInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.siAVDMInstaller,
            this.spiAVDMInstaller});
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.MantraAVDMInstaller_AfterInstall);
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.MantraAVDMInstaller_BeforeUninstall);
            this.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.MantraAVDMInstaller_AfterUninstall);

        }

        #endregion

        private System.ServiceProcess.ServiceInstaller siAVDMInstaller;
        private System.ServiceProcess.ServiceProcessInstaller spiAVDMInstaller;

        #region  timer
        private System.Threading.Timer timer = null;
        private System.Threading.Timer timerPolicyCheck = null;
        #endregion
    }
}
