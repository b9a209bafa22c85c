/*
 * Lets the user extend or delete one virtual machine through a HeartbeatClient. A caller creates
 * the dialog, sets the machine, router, time limit and client through the setters, then shows it.
 * On Load the buttons take the highlight colour and a five-minute close timer starts. Extend turns
 * the chosen whole step back into seconds and calls ExtendVm, delete calls DeleteVm, and cancel or
 * the timer closes the form. vmId and client are shared state that both action handlers read, so
 * they must be set before either button is clicked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using JALVIVIK.WWH.Client;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// SetMaxDuration, SetVmId and SetHeartbeatClient must run before the buttons are used; the
    /// delete handler has no catch around the client call.
    /// </summary>
    public class ExtendVmDialog : Form
    {
        /// <summary>
        /// Holds the number of whole 60-unit steps after SetMaxDuration divides, not the value
        /// passed in.
        /// </summary>
        private int maxDuration;
        private int vmId;
        private HeartbeatClient client;
        private String router = "";
        private String vm = "";

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnExtend;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Label lblSmartcardValue;
        private System.Windows.Forms.Label lblEnterPIN;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblTime;
        private System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// Set to DropDownList in InitializeComponent, so the user can only pick one of the
        /// integers SetMaxDuration added and cannot type free text.
        /// </summary>
        private System.Windows.Forms.ComboBox cbExtension;
        private System.Windows.Forms.Label lblVm;
        private System.Windows.Forms.Label lblDevice;
        private System.Windows.Forms.Label lblDeviceValue;
        private System.Windows.Forms.Label lblVmValue;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so calling Close from
        /// closeTimer_Tick runs on the form's own thread.
        /// </summary>
        private System.Windows.Forms.Timer closeTimer;

        public ExtendVmDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes straight to a label, so it only works after the constructor has built the
        /// controls.
        /// </summary>
        public void SetVm(String vm)
        {
            this.vm = vm;
            lblVmValue.Text = vm;
        }

        public void SetVmId(int vmId)
        {
            this.vmId = vmId;
        }

        public void SetRouter(String router)
        {
            this.router = router;
            lblDeviceValue.Text = router;
        }

        /// <summary>
        /// The value is divided by 60, truncating, and whole steps 1..n are offered; the extend
        /// handler multiplies back by 60. E.g. 330 gives 5, items 1..5, and choosing 3 sends 180.
        /// Below 60 the list stays empty and nothing is selected; a second call appends
        /// duplicates.
        /// </summary>
        public void SetMaxDuration(int maxDuration)
        {
            this.maxDuration = maxDuration / 60;
            for(int i=1; i <= this.maxDuration; i++)
            {
                cbExtension.Items.Add(i);
            }
            if (cbExtension.Items.Count > 0)
                cbExtension.SelectedIndex = 0;
        }

        public void SetHeartbeatClient(HeartbeatClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The dialog closes on every path; failures only show a message first.
        /// </summary>
        void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty list leaves SelectedItem null; the catch below reports that as a failed
                // extension.
                int time = Convert.ToInt32(cbExtension.SelectedItem.ToString());
                // ExtendVm receives the step count times 60; picking item 1 sends 60.
                if (client.ExtendVm(vmId, time*60) != WWHERROR.OK)
                {
                    MessageBox.Show(Language.VmExtendFailed);
                    this.Close();
                }
            }
            catch(Exception)
            {
                MessageBox.Show(Language.VmExtendFailed);
                this.Close();
            }

            this.Close();
        }

        /// <summary>
        /// Runs after construction, so these colours replace the black set in InitializeComponent.
        /// </summary>
        private void ExtendVmDialog_Load_1(object sender, EventArgs e)
        {
            this.btnDelete.BackColor = GlobalContext.HighLightColor;
            this.btnExtend.BackColor = GlobalContext.HighLightColor;
            this.btnCancel.BackColor = GlobalContext.HighLightColor;
            
            // Interval is 300000 ms, so the dialog closes itself after five minutes with no action
            // taken.
            closeTimer.Start();
        }
        void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();

        }

        /// <summary>
        /// An exception from DeleteVm escapes this handler before either Close call, so in that
        /// case the dialog stays open.
        /// </summary>
        void btnDelete_Click(object sender, EventArgs e)
        {
            if (client.DeleteVm(vmId) != WWHERROR.OK)
            {
                MessageBox.Show(Language.VmDeleteFailed);
                this.Close();
            }

            this.Close();
        }

        private void ExtendVmDialog_Activated(object sender, EventArgs e)
        {
        }

        private void closeTimer_Tick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// components owns closeTimer, so disposing the form also disposes the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control and lets ApplyResources supply the position, size and text from the
        /// form's resources. Buttons start black with white text until Load recolours them.
        /// closeTimer is created inside components, which is why Dispose releases it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtendVmDialog));
            this.btnExtend = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.lblSmartcardValue = new System.Windows.Forms.Label();
            this.lblEnterPIN = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblTime = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.cbExtension = new System.Windows.Forms.ComboBox();
            this.lblVm = new System.Windows.Forms.Label();
            this.lblDevice = new System.Windows.Forms.Label();
            this.lblDeviceValue = new System.Windows.Forms.Label();
            this.lblVmValue = new System.Windows.Forms.Label();
            this.closeTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // btnExtend
            // 
            this.btnExtend.BackColor = System.Drawing.Color.Black;
            this.btnExtend.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnExtend, "btnExtend");
            this.btnExtend.ForeColor = System.Drawing.Color.White;
            this.btnExtend.Name = "btnExtend";
            this.btnExtend.UseVisualStyleBackColor = false;
            this.btnExtend.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.BackColor = System.Drawing.Color.Black;
            this.btnDelete.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnDelete, "btnDelete");
            this.btnDelete.ForeColor = System.Drawing.Color.White;
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.UseVisualStyleBackColor = false;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // lblSmartcardValue
            // 
            resources.ApplyResources(this.lblSmartcardValue, "lblSmartcardValue");
            this.lblSmartcardValue.Name = "lblSmartcardValue";
            // 
            // lblEnterPIN
            // 
            resources.ApplyResources(this.lblEnterPIN, "lblEnterPIN");
            this.lblEnterPIN.Name = "lblEnterPIN";
            // 
            // lblError
            // 
            resources.ApplyResources(this.lblError, "lblError");
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Name = "lblError";
            // 
            // lblInfo
            // 
            resources.ApplyResources(this.lblInfo, "lblInfo");
            this.lblInfo.Name = "lblInfo";
            // 
            // lblTime
            // 
            resources.ApplyResources(this.lblTime, "lblTime");
            this.lblTime.Name = "lblTime";
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Black;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // cbExtension
            // 
            this.cbExtension.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbExtension.FormattingEnabled = true;
            resources.ApplyResources(this.cbExtension, "cbExtension");
            this.cbExtension.Name = "cbExtension";
            // 
            // lblVm
            // 
            resources.ApplyResources(this.lblVm, "lblVm");
            this.lblVm.Name = "lblVm";
            // 
            // lblDevice
            // 
            resources.ApplyResources(this.lblDevice, "lblDevice");
            this.lblDevice.Name = "lblDevice";
            // 
            // lblDeviceValue
            // 
            resources.ApplyResources(this.lblDeviceValue, "lblDeviceValue");
            this.lblDeviceValue.Name = "lblDeviceValue";
            // 
            // lblVmValue
            // 
            resources.ApplyResources(this.lblVmValue, "lblVmValue");
            this.lblVmValue.Name = "lblVmValue";
            // 
            // closeTimer
            // 
            this.closeTimer.Interval = 300000;
            this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
            // 
            // ExtendVmDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ControlBox = false;
            this.Controls.Add(this.lblVmValue);
            this.Controls.Add(this.lblDeviceValue);
            this.Controls.Add(this.lblDevice);
            this.Controls.Add(this.lblVm);
            this.Controls.Add(this.cbExtension);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblTime);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.lblEnterPIN);
            this.Controls.Add(this.lblSmartcardValue);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnExtend);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExtendVmDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ExtendVmDialog_Load_1);
            this.Activated += new System.EventHandler(this.ExtendVmDialog_Activated);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
