/*
 * Shows a small fixed-size topmost form asking whether a VPN connection may be opened; the caller
 * reads Allow after it closes. Both buttons record the choice and close the form, and Load
 * recolours them before display.
 */
using System;
using System.Windows.Forms;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Asks the user whether the server may open the VPN connection (connectvpn while remote VPN
    /// needs the user's consent). Allow is true only after Yes.
    /// </summary>
    public class AskForVpnDialog : Form
    {
        /// <summary>
        /// Closing through the title bar leaves this false; Escape runs btnNo through CancelButton.
        /// </summary>
        private bool allow = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Button btnYes;
        private System.Windows.Forms.Button btnNo;

        public AskForVpnDialog()
        {
            InitializeComponent();
        }

        public bool Allow
        {
            get { return allow; }
        }

        private void AskForVpnDialog_Load(object sender, EventArgs e)
        {
            // Replaces the black set in InitializeComponent with the shared highlight colour once
            // the form loads.
            this.btnYes.BackColor = GlobalContext.HighLightColor;
            this.btnNo.BackColor = GlobalContext.HighLightColor;
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            allow = true;
            this.Close();
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            allow = false;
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

        private void InitializeComponent()
        {
            this.lblInfo = new System.Windows.Forms.Label();
            this.btnYes = new System.Windows.Forms.Button();
            this.btnNo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new System.Drawing.Point(12, 12);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(300, 45);
            this.lblInfo.Text = "The server requests a VPN connection.\nDo you want to connect?";
            // 
            // btnYes
            // 
            this.btnYes.BackColor = System.Drawing.Color.Black;
            this.btnYes.FlatAppearance.BorderSize = 0;
            this.btnYes.ForeColor = System.Drawing.Color.White;
            this.btnYes.Location = new System.Drawing.Point(104, 65);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new System.Drawing.Size(100, 25);
            this.btnYes.TabIndex = 0;
            this.btnYes.Text = Language.Yes;
            this.btnYes.UseVisualStyleBackColor = false;
            this.btnYes.Click += new System.EventHandler(this.btnYes_Click);
            // 
            // btnNo
            // 
            this.btnNo.BackColor = System.Drawing.Color.Black;
            this.btnNo.FlatAppearance.BorderSize = 0;
            this.btnNo.ForeColor = System.Drawing.Color.White;
            this.btnNo.Location = new System.Drawing.Point(212, 65);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new System.Drawing.Size(100, 25);
            this.btnNo.TabIndex = 1;
            this.btnNo.Text = Language.No;
            this.btnNo.UseVisualStyleBackColor = false;
            this.btnNo.Click += new System.EventHandler(this.btnNo_Click);
            // 
            // AskForVpnDialog
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnNo;
            this.ClientSize = new System.Drawing.Size(324, 102);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnYes);
            this.Controls.Add(this.lblInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AskForVpnDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VPN Client";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.AskForVpnDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
