/*
 * Shows the current authentication method and records which change the user picked, closing right
 * after any button. The constructor fills the label and button texts from
 * GlobalContext.UseSoftwareCertificate(), Load recolours the buttons, and each click handler sets
 * selection just before Close, so Selection is final once the dialog has closed.
 */
using System;
using System.Windows.Forms;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// What the user chose in AuthModeDlg. Nothing is the default and stays when the dialog is
    /// cancelled or closed.
    /// </summary>
    public enum AuthModeSelection
    {
        Nothing,
        ChangeAc,
        ChangedToSc,
        ChangedToAc
    }

    /// <summary>
    /// Offers the authentication choices for the current method: with the software certificate,
    /// assign or change it (ChangeAc) or use the smartcard (ChangedToSc); with the smartcard, use the
    /// software certificate (ChangedToAc). ConfigControl acts on Selection.
    /// </summary>
    public class AuthModeDlg : Form
    {
        /// <summary>
        /// Written only by the click handlers, each time immediately before Close.
        /// </summary>
        private AuthModeSelection selection = AuthModeSelection.Nothing;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblCurMethod;
        private System.Windows.Forms.Label lblCurMethodVal;
        private System.Windows.Forms.Button btnChangeAc;
        private System.Windows.Forms.Button btnSwitch;
        private System.Windows.Forms.Button btnCancel;

        public AuthModeDlg()
        {
            InitializeComponent();

            if (GlobalContext.UseSoftwareCertificate())
            {
                this.lblCurMethodVal.Text = Language.SoftwareCertificate;
                // The button text depends on whether a software certificate is already present: a
                // non-empty common name offers changing it, an empty one offers assigning one.
                // Both texts lead to ChangeAc.
                if (CertificateHelper.GetCurrentSoftwareCertCommonName() != "")
                    this.btnChangeAc.Text = ResourceHelper.GetLocalizedText("ChangeProfile");
                else
                    this.btnChangeAc.Text = ResourceHelper.GetLocalizedText("AssignProfile");
                // SwitchToAc reads "Use smartcard certificate".
                this.btnSwitch.Text = Language.SwitchToAc;
            }
            else
            {
                this.lblCurMethodVal.Text = "Smartcard";
                // With the smartcard only the switch and cancel buttons remain. btnSwitch takes
                // the hidden button's place, so no gap is left at the top.
                this.btnChangeAc.Visible = false;
                this.btnSwitch.Location = this.btnChangeAc.Location;
                // SwitchToSc reads "Use software user certificate".
                this.btnSwitch.Text = Language.SwitchToSc;
            }
        }

        public AuthModeSelection Selection
        {
            get { return selection; }
        }

        private void AuthModeDlg_Load(object sender, EventArgs e)
        {
            // Load runs after InitializeComponent, so these colours replace the black that was set
            // there.
            this.btnChangeAc.BackColor = GlobalContext.HighLightColor;
            this.btnSwitch.BackColor = GlobalContext.HighLightColor;
            this.btnCancel.BackColor = GlobalContext.HighLightColor;
        }

        private void btnChangeAc_Click(object sender, EventArgs e)
        {
            selection = AuthModeSelection.ChangeAc;
            this.Close();
        }

        private void btnSwitch_Click(object sender, EventArgs e)
        {
            // The method is checked again at click time: ChangedToSc while the software
            // certificate is in use, otherwise ChangedToAc.
            if (GlobalContext.UseSoftwareCertificate())
                selection = AuthModeSelection.ChangedToSc;
            else
                selection = AuthModeSelection.ChangedToAc;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            selection = AuthModeSelection.Nothing;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CancelButton maps Esc to btnCancel_Click, which also yields Nothing.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblCurMethod = new System.Windows.Forms.Label();
            this.lblCurMethodVal = new System.Windows.Forms.Label();
            this.btnChangeAc = new System.Windows.Forms.Button();
            this.btnSwitch = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblCurMethod
            // 
            this.lblCurMethod.AutoSize = true;
            this.lblCurMethod.Location = new System.Drawing.Point(12, 15);
            this.lblCurMethod.Name = "lblCurMethod";
            this.lblCurMethod.Text = Language.Authentication + ":";
            // 
            // lblCurMethodVal
            // 
            this.lblCurMethodVal.AutoSize = true;
            this.lblCurMethodVal.Location = new System.Drawing.Point(130, 15);
            this.lblCurMethodVal.Name = "lblCurMethodVal";
            // 
            // btnChangeAc
            // 
            this.btnChangeAc.BackColor = System.Drawing.Color.Black;
            this.btnChangeAc.FlatAppearance.BorderSize = 0;
            this.btnChangeAc.ForeColor = System.Drawing.Color.White;
            this.btnChangeAc.Location = new System.Drawing.Point(15, 45);
            this.btnChangeAc.Name = "btnChangeAc";
            this.btnChangeAc.Size = new System.Drawing.Size(300, 28);
            this.btnChangeAc.TabIndex = 0;
            this.btnChangeAc.UseVisualStyleBackColor = false;
            this.btnChangeAc.Click += new System.EventHandler(this.btnChangeAc_Click);
            // 
            // btnSwitch
            // 
            this.btnSwitch.BackColor = System.Drawing.Color.Black;
            this.btnSwitch.FlatAppearance.BorderSize = 0;
            this.btnSwitch.ForeColor = System.Drawing.Color.White;
            this.btnSwitch.Location = new System.Drawing.Point(15, 81);
            this.btnSwitch.Name = "btnSwitch";
            this.btnSwitch.Size = new System.Drawing.Size(300, 28);
            this.btnSwitch.TabIndex = 1;
            this.btnSwitch.UseVisualStyleBackColor = false;
            this.btnSwitch.Click += new System.EventHandler(this.btnSwitch_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Black;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(215, 125);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = Language.Cancel;
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // AuthModeDlg
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(330, 162);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSwitch);
            this.Controls.Add(this.btnChangeAc);
            this.Controls.Add(this.lblCurMethodVal);
            this.Controls.Add(this.lblCurMethod);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthModeDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Language.Authentication;
            this.Load += new System.EventHandler(this.AuthModeDlg_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
