/*
 * Collects a PIN for one certificate common name and hands it to PinCryptoHelper.SavePin. The
 * caller sets the name, shows the form and reads PinOK after it closes. OK and Cancel are also the
 * form's accept and cancel buttons, so Enter and Escape reach the same handlers. Only the OK path
 * with a non-empty PIN sets the flag.
 */
using System;
using System.Windows.Forms;
using JALVIVIK.VPNClient.Smartcard;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Takes the smartcard PIN for a certificate common name and stores it (PinCryptoHelper).
    /// SetCommonName must run before the PIN is confirmed. PinOK is true once a PIN was stored.
    /// </summary>
    public class PINDialog : Form
    {
        private string commonName = "";
        private bool pinOK = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblSmartcard;
        private System.Windows.Forms.Label lblSmartcardValue;
        private System.Windows.Forms.Label lblEnterPIN;
        private System.Windows.Forms.TextBox tbPIN;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public PINDialog()
        {
            InitializeComponent();
        }

        public void SetCommonName(string commonName)
        {
            this.commonName = commonName;
            // The label shows the trimmed name, while the untrimmed value stays the key given to
            // SavePin; a null name throws here after the field is already set.
            this.lblSmartcardValue.Text = commonName.Trim();
        }

        public bool PinOK
        {
            get { return pinOK; }
        }

        private void PINDialog_Load(object sender, EventArgs e)
        {
            // The designer colours are black; each load replaces them with the shared highlight
            // colour.
            this.btnOK.BackColor = GlobalContext.HighLightColor;
            this.btnCancel.BackColor = GlobalContext.HighLightColor;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // An empty PIN keeps the dialog open with the error text and pinOK unchanged; input
            // made only of spaces still counts as a PIN.
            if (this.tbPIN.Text.Length == 0)
            {
                this.lblError.Text = Language.NoPin;
                return;
            }

            // The PIN is saved before the flag is set, so an exception from SavePin leaves PinOK
            // false and the dialog open.
            PinCryptoHelper.SavePin(this.commonName, this.tbPIN.Text);
            pinOK = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closing here saves nothing and leaves pinOK unchanged.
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
            this.lblSmartcard = new System.Windows.Forms.Label();
            this.lblSmartcardValue = new System.Windows.Forms.Label();
            this.lblEnterPIN = new System.Windows.Forms.Label();
            this.tbPIN = new System.Windows.Forms.TextBox();
            this.lblError = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblSmartcard
            // 
            this.lblSmartcard.AutoSize = true;
            this.lblSmartcard.Location = new System.Drawing.Point(12, 15);
            this.lblSmartcard.Name = "lblSmartcard";
            this.lblSmartcard.Text = "Smartcard:";
            // 
            // lblSmartcardValue
            // 
            this.lblSmartcardValue.AutoSize = true;
            this.lblSmartcardValue.Location = new System.Drawing.Point(100, 15);
            this.lblSmartcardValue.Name = "lblSmartcardValue";
            // 
            // lblEnterPIN
            // 
            this.lblEnterPIN.AutoSize = true;
            this.lblEnterPIN.Location = new System.Drawing.Point(12, 45);
            this.lblEnterPIN.Name = "lblEnterPIN";
            this.lblEnterPIN.Text = "PIN:";
            // 
            // tbPIN
            // 
            this.tbPIN.Location = new System.Drawing.Point(100, 42);
            this.tbPIN.Name = "tbPIN";
            this.tbPIN.PasswordChar = '*';
            this.tbPIN.Size = new System.Drawing.Size(200, 20);
            this.tbPIN.TabIndex = 0;
            // 
            // lblError
            // 
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(12, 72);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(290, 30);
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Black;
            this.btnOK.FlatAppearance.BorderSize = 0;
            this.btnOK.ForeColor = System.Drawing.Color.White;
            this.btnOK.Location = new System.Drawing.Point(94, 110);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 25);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Black;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(202, 110);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = Language.Cancel;
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // PINDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(316, 147);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.tbPIN);
            this.Controls.Add(this.lblEnterPIN);
            this.Controls.Add(this.lblSmartcardValue);
            this.Controls.Add(this.lblSmartcard);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PINDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "PIN";
            this.Load += new System.EventHandler(this.PINDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
