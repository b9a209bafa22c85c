/*
 * Lists reader names in the order given and lets the user pick one. AskReader shows the window
 * modally and maps the selection back to an index into that same list. The OK button, Enter and a
 * double-click on an entry all just close the form, so the choice is whichever entry is selected
 * at that moment.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JALVIVIK.VPNClient.Smartcard
{
    /// <summary>
    /// Asks the user which reader to use when several readers hold a qualifying card.
    /// </summary>
    public class SmartCards : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblReader;
        private System.Windows.Forms.ListBox lbReaders;
        private System.Windows.Forms.Button btnOK;

        public SmartCards(List<WinSCard.SCConfig> readers)
        {
            InitializeComponent();
            // Entries are added in the caller's list order, which keeps the returned index valid
            // for that list.
            foreach (WinSCard.SCConfig reader in readers)
                this.lbReaders.Items.Add(reader.sReaderName);
            if (this.lbReaders.Items.Count > 0)
                this.lbReaders.SelectedIndex = 0;
        }

        /// <summary>
        /// Blocks until the user has picked a reader and returns its index in the list given to
        /// the constructor. Closing the window picks the selected (at first the first) reader.
        /// </summary>
        public int AskReader()
        {
            this.ShowDialog();
            // With no entries SelectedIndex is -1 and 0 is returned.
            if (this.lbReaders.SelectedIndex < 0)
                return 0;
            return this.lbReaders.SelectedIndex;
        }

        private void SmartCards_Load(object sender, EventArgs e)
        {
            this.btnOK.BackColor = GlobalContext.HighLightColor;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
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
            this.lblReader = new System.Windows.Forms.Label();
            this.lbReaders = new System.Windows.Forms.ListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblReader
            // 
            this.lblReader.AutoSize = true;
            this.lblReader.Location = new System.Drawing.Point(12, 12);
            this.lblReader.Name = "lblReader";
            this.lblReader.Text = "Smartcard:";
            // 
            // lbReaders
            // 
            this.lbReaders.FormattingEnabled = true;
            this.lbReaders.Location = new System.Drawing.Point(12, 32);
            this.lbReaders.Name = "lbReaders";
            this.lbReaders.Size = new System.Drawing.Size(320, 95);
            this.lbReaders.TabIndex = 0;
            this.lbReaders.DoubleClick += new System.EventHandler(this.btnOK_Click);
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Black;
            this.btnOK.FlatAppearance.BorderSize = 0;
            this.btnOK.ForeColor = System.Drawing.Color.White;
            this.btnOK.Location = new System.Drawing.Point(232, 137);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 25);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // SmartCards
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(344, 174);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lbReaders);
            this.Controls.Add(this.lblReader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SmartCards";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VPN Client";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.SmartCards_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
