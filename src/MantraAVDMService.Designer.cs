namespace LanroRo
{
    partial class MantraAVDMService
    {
        private System.ComponentModel.IContainer components = null;
        #region  timer
        private System.Threading.Timer timer = null;
        private System.Threading.Timer timerPolicyCheck = null;
        private readonly object timerLock = new object();
        private bool stopped = false;
        #endregion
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
            this.ServiceName = "MantraMIS100V2AVDM";
        }

        #endregion
    }
}
