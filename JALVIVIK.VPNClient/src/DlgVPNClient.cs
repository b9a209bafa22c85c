using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JALVIVIK.VPNClient
{
  /// <summary>
  /// The client's window: the VPN page and the settings page. Program builds it again after a
  /// language change, so the position and the open page are kept in GlobalContext.
  /// </summary>
  public class DlgVPNClient : System.Windows.Forms.Form
  {
    private log4net.ILog log = log4net.LogManager.GetLogger(typeof(DlgVPNClient));
    /// <summary>
    /// Set by ResetLanguage: the window closes to come back, so a running VPN does not stop it.
    /// </summary>
    private bool restarting = false;

    /// <summary>
    /// Raised by ResetLanguage; Program then closes this window and builds a new one in the
    /// language now stored.
    /// </summary>
    public event EventHandler LanguageChangedEvent;

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TabControl tabControl;
    private System.Windows.Forms.TabPage tabVpn;
    private System.Windows.Forms.TabPage tabConfig;
    private MainControl mainControl;
    private ConfigControl configControl;

    /// <summary>
    /// startMinimized is true when the client was started with --start-minimized.
    /// </summary>
    public DlgVPNClient(bool startMinimized)
    {
      InitializeComponent();
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      GlobalContext.MainDialog = this;
      GlobalContext.VpnControl = this.mainControl;
      GlobalContext.ConfigControl = this.configControl;
      this.configControl.mainDialog = this;

      string name = System.Configuration.ConfigurationManager.AppSettings["NameLabel"];
      this.Text = name != null ? name : "VPN Client";

      if (GlobalContext.DlgX != 0 || GlobalContext.DlgY != 0)
      {
        this.StartPosition = FormStartPosition.Manual;
        this.Location = new Point(GlobalContext.DlgX, GlobalContext.DlgY);
      }
      this.tabControl.SelectedIndex = GlobalContext.CurrentTab;

      if (startMinimized)
      {
        log.Info("Starting minimized");
        this.WindowState = FormWindowState.Minimized;
      }
    }

    /// <summary>
    /// Shows the window again in the language now stored; the VPN connection and the heartbeat
    /// keep running.
    /// </summary>
    public void ResetLanguage()
    {
      log.Info("Language changed, building the window again");
      this.restarting = true;
      GlobalContext.DlgX = this.Location.X;
      GlobalContext.DlgY = this.Location.Y;
      GlobalContext.CurrentTab = this.tabControl.SelectedIndex;
      if (LanguageChangedEvent != null)
        LanguageChangedEvent(this, EventArgs.Empty);
    }

    /// <summary>
    /// Asks the user to extend or delete a virtual machine (the web handler's ShowVmMessage); may
    /// be called from any thread.
    /// </summary>
    public void ShowExtensionDialog(string vmName, string deviceName, int vmId, int maxAddDuration, HeartbeatClient client)
    {
      if (this.InvokeRequired)
      {
        this.Invoke(new MethodInvoker(delegate () { ShowExtensionDialog(vmName, deviceName, vmId, maxAddDuration, client); }));
        return;
      }
      ExtendVmDialog dialog = new ExtendVmDialog();
      dialog.SetVm(vmName);
      dialog.SetRouter(deviceName);
      dialog.SetVmId(vmId);
      dialog.SetMaxDuration(maxAddDuration);
      dialog.SetHeartbeatClient(client);
      dialog.StartPosition = FormStartPosition.CenterParent;
      dialog.ShowDialog(this);
    }

    private void DlgVPNClient_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (this.restarting)
        return;
      if (GlobalContext.VpnControl.IsOpenVPNActive)
      {
        MessageBox.Show(Language.CloseWarn, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        e.Cancel = true;
        return;
      }
      GlobalContext.VpnControl.StopWWH();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgVPNClient));
      this.tabControl = new System.Windows.Forms.TabControl();
      this.tabVpn = new System.Windows.Forms.TabPage();
      this.tabConfig = new System.Windows.Forms.TabPage();
      this.mainControl = new JALVIVIK.VPNClient.MainControl();
      this.configControl = new JALVIVIK.VPNClient.ConfigControl();
      this.tabControl.SuspendLayout();
      this.tabVpn.SuspendLayout();
      this.tabConfig.SuspendLayout();
      this.SuspendLayout();
      // 
      // tabControl
      // 
      this.tabControl.Controls.Add(this.tabVpn);
      this.tabControl.Controls.Add(this.tabConfig);
      this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tabControl.Name = "tabControl";
      this.tabControl.SelectedIndex = 0;
      // 
      // tabVpn
      // 
      this.tabVpn.BackColor = System.Drawing.Color.White;
      this.tabVpn.Controls.Add(this.mainControl);
      this.tabVpn.Name = "tabVpn";
      resources.ApplyResources(this.tabVpn, "tabVpn");
      // 
      // tabConfig
      // 
      this.tabConfig.BackColor = System.Drawing.Color.White;
      this.tabConfig.Controls.Add(this.configControl);
      this.tabConfig.Name = "tabConfig";
      this.tabConfig.AutoScroll = true;
      resources.ApplyResources(this.tabConfig, "tabConfig");
      // 
      // mainControl
      // 
      this.mainControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mainControl.Name = "mainControl";
      // 
      // configControl
      // 
      this.configControl.Location = new System.Drawing.Point(0, 0);
      this.configControl.Name = "configControl";
      // 
      // DlgVPNClient
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(480, 560);
      this.Controls.Add(this.tabControl);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      this.Name = "DlgVPNClient";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DlgVPNClient_FormClosing);
      this.tabControl.ResumeLayout(false);
      this.tabVpn.ResumeLayout(false);
      this.tabConfig.ResumeLayout(false);
      this.ResumeLayout(false);
    }
    #endregion
  }
}
