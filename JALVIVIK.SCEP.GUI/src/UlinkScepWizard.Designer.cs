namespace JALVIVIK.SCEP.GUI
{
    public partial class UlinkScepWizard
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Panel panel1;
        private UlinkScepWelcomeControl UlinkScepWelcomeControl;
        private UlinkScepSetupControl UlinkScepSetupControl;
        private UlinkScepRequestControl UlinkScepRequestControl;
        private UlinkScepErrorControl UlinkScepErrorControl;
        private UlinkScepSuccessControl UlinkScepSuccessControl;
        private System.Windows.Forms.Button btnClose;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UlinkScepWizard));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.UlinkScepSuccessControl = new UlinkScepSuccessControl();
            this.UlinkScepErrorControl = new UlinkScepErrorControl();
            this.UlinkScepRequestControl = new UlinkScepRequestControl();
            this.UlinkScepSetupControl = new UlinkScepSetupControl();
            this.UlinkScepWelcomeControl = new UlinkScepWelcomeControl();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnBack
            // 
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.BackColor = System.Drawing.SystemColors.Control;
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.btnNext);
            this.panel1.Controls.Add(this.btnBack);
            this.panel1.Name = "panel1";
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // UlinkScepSuccessControl
            // 
            resources.ApplyResources(this.UlinkScepSuccessControl, "UlinkScepSuccessControl");
            this.UlinkScepSuccessControl.BackColor = System.Drawing.Color.White;
            this.UlinkScepSuccessControl.Name = "UlinkScepSuccessControl";
            // 
            // UlinkScepErrorControl
            // 
            resources.ApplyResources(this.UlinkScepErrorControl, "UlinkScepErrorControl");
            this.UlinkScepErrorControl.BackColor = System.Drawing.Color.White;
            this.UlinkScepErrorControl.Name = "UlinkScepErrorControl";
            // 
            // UlinkScepRequestControl
            // 
            resources.ApplyResources(this.UlinkScepRequestControl, "UlinkScepRequestControl");
            this.UlinkScepRequestControl.BackColor = System.Drawing.Color.White;
            this.UlinkScepRequestControl.Name = "UlinkScepRequestControl";
            // 
            // UlinkScepSetupControl
            // 
            resources.ApplyResources(this.UlinkScepSetupControl, "UlinkScepSetupControl");
            this.UlinkScepSetupControl.BackColor = System.Drawing.Color.White;
            this.UlinkScepSetupControl.Name = "UlinkScepSetupControl";
            // 
            // UlinkScepWelcomeControl
            // 
            resources.ApplyResources(this.UlinkScepWelcomeControl, "UlinkScepWelcomeControl");
            this.UlinkScepWelcomeControl.BackColor = System.Drawing.Color.White;
            this.UlinkScepWelcomeControl.Name = "UlinkScepWelcomeControl";
            // 
            // UlinkScepWizard
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.UlinkScepSuccessControl);
            this.Controls.Add(this.UlinkScepErrorControl);
            this.Controls.Add(this.UlinkScepRequestControl);
            this.Controls.Add(this.UlinkScepSetupControl);
            this.Controls.Add(this.UlinkScepWelcomeControl);
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UlinkScepWizard";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
