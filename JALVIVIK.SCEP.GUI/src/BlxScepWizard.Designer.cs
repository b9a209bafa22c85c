namespace JALVIVIK.SCEP.GUI
{
    public partial class BlxScepWizard
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Panel panel1;
        private BlxScepWelcomeControl blxScepWelcomeControl;
        private BlxScepSetupControl blxScepSetupControl;
        private BlxScepRequestControl blxScepRequestControl;
        private BlxScepErrorControl blxScepErrorControl;
        private BlxScepSuccessControl blxScepSuccessControl;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BlxScepWizard));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.blxScepSuccessControl = new BlxScepSuccessControl();
            this.blxScepErrorControl = new BlxScepErrorControl();
            this.blxScepRequestControl = new BlxScepRequestControl();
            this.blxScepSetupControl = new BlxScepSetupControl();
            this.blxScepWelcomeControl = new BlxScepWelcomeControl();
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
            // blxScepSuccessControl
            // 
            resources.ApplyResources(this.blxScepSuccessControl, "blxScepSuccessControl");
            this.blxScepSuccessControl.BackColor = System.Drawing.Color.White;
            this.blxScepSuccessControl.Name = "blxScepSuccessControl";
            // 
            // blxScepErrorControl
            // 
            resources.ApplyResources(this.blxScepErrorControl, "blxScepErrorControl");
            this.blxScepErrorControl.BackColor = System.Drawing.Color.White;
            this.blxScepErrorControl.Name = "blxScepErrorControl";
            // 
            // blxScepRequestControl
            // 
            resources.ApplyResources(this.blxScepRequestControl, "blxScepRequestControl");
            this.blxScepRequestControl.BackColor = System.Drawing.Color.White;
            this.blxScepRequestControl.Name = "blxScepRequestControl";
            // 
            // blxScepSetupControl
            // 
            resources.ApplyResources(this.blxScepSetupControl, "blxScepSetupControl");
            this.blxScepSetupControl.BackColor = System.Drawing.Color.White;
            this.blxScepSetupControl.Name = "blxScepSetupControl";
            // 
            // blxScepWelcomeControl
            // 
            resources.ApplyResources(this.blxScepWelcomeControl, "blxScepWelcomeControl");
            this.blxScepWelcomeControl.BackColor = System.Drawing.Color.White;
            this.blxScepWelcomeControl.Name = "blxScepWelcomeControl";
            // 
            // BlxScepWizard
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.blxScepSuccessControl);
            this.Controls.Add(this.blxScepErrorControl);
            this.Controls.Add(this.blxScepRequestControl);
            this.Controls.Add(this.blxScepSetupControl);
            this.Controls.Add(this.blxScepWelcomeControl);
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BlxScepWizard";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
