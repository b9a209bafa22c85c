namespace JALVIVIK.SCEP.GUI
{
    public partial class BlxScepSetupControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label lblTitel;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblCommonName;
        private System.Windows.Forms.TextBox tbCommonName;
        private System.Windows.Forms.Label lblError;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BlxScepSetupControl));
            this.lblTitel = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblCommonName = new System.Windows.Forms.Label();
            this.tbCommonName = new System.Windows.Forms.TextBox();
            this.lblError = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTitel
            // 
            resources.ApplyResources(this.lblTitel, "lblTitel");
            this.lblTitel.Name = "lblTitel";
            // 
            // lblInfo
            // 
            resources.ApplyResources(this.lblInfo, "lblInfo");
            this.lblInfo.Name = "lblInfo";
            // 
            // lblCommonName
            // 
            resources.ApplyResources(this.lblCommonName, "lblCommonName");
            this.lblCommonName.Name = "lblCommonName";
            // 
            // tbCommonName
            // 
            resources.ApplyResources(this.tbCommonName, "tbCommonName");
            this.tbCommonName.Name = "tbCommonName";
            this.tbCommonName.TextChanged += new System.EventHandler(this.tbCommonName_TextChanged);
            // 
            // lblError
            // 
            resources.ApplyResources(this.lblError, "lblError");
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Name = "lblError";
            this.lblError.Visible = false;
            // 
            // BlxScepSetupControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblTitel);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lblCommonName);
            this.Controls.Add(this.tbCommonName);
            this.Controls.Add(this.lblError);
            this.Name = "BlxScepSetupControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
