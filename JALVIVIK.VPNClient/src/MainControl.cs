/*
 * Lets the user pick a VPN server, start or stop OpenVPN, and watch the state of the connection
 * and the heartbeat. Connect, disconnect and reconnect hand their work to background threads and
 * set the busy flag. A 500 ms timer then calls UpdateUi, which reads shared state from
 * GlobalContext and ClientErrorHandler rather than from those threads. The server list is first
 * filled from the settings and is replaced by the heartbeat server's list each time the heartbeat
 * comes online. Calls from other threads are moved to the UI thread with BeginInvoke before they
 * touch controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using JALVIVIK.VPN.Client;
using JALVIVIK.VPN.TAP;
using JALVIVIK.WWH.Client;

namespace JALVIVIK.VPNClient
{
  /// <summary>
  /// The VPN page: the server choice, Connect and Disconnect, the connection state and the state of
  /// the heartbeat. The engine and the heartbeat live in GlobalContext, so a page built again after
  /// a language change shows the connection that is already running.
  /// </summary>
  public class MainControl : System.Windows.Forms.UserControl
  {
    private log4net.ILog log = log4net.LogManager.GetLogger(typeof(MainControl));
    /// <summary>
    /// Created on Load and stopped in Dispose; it is given this control and calls back into it when
    /// a smartcard event arrives.
    /// </summary>
    private DeviceWatcher deviceWatcher;
    /// <summary>
    /// Set while a connect or disconnect runs on its worker thread; the button waits for it.
    /// </summary>
    private volatile bool busy = false;
    /// <summary>
    /// The heartbeat state the server list was last read for; the list is read again each time
    /// the heartbeat comes online.
    /// </summary>
    private WWHStatus listedStatus = WWHStatus.Offline;

    /// <summary>
    /// Owns the update timer, so disposing the container also stops and frees the timer.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.GroupBox gbConnection;
    private System.Windows.Forms.ComboBox cbServer;
    private System.Windows.Forms.Button btnConnect;
    private System.Windows.Forms.Label lblState;
    private System.Windows.Forms.Label lblConInfo;
    private System.Windows.Forms.Label lblCertificate;
    private System.Windows.Forms.Label lblCertificateValue;
    private System.Windows.Forms.Label lblError;
    private System.Windows.Forms.GroupBox gbWWH;
    private System.Windows.Forms.Label lblWWHState;
    /// <summary>
    /// Ticks every 500 ms on the UI thread and is the only regular refresh of labels and button, so
    /// state set by worker threads shows up within about half a second.
    /// </summary>
    private System.Windows.Forms.Timer updateTimer;

    public MainControl()
    {
      InitializeComponent();
      // At design time only the controls are built; settings and localized texts are read only at
      // run time.
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      this.gbConnection.Text = ResourceHelper.GetLocalizedText("ConInfo");
      this.gbWWH.Text = ResourceHelper.GetLocalizedText("WWHInfo");
      this.lblCertificate.Text = ResourceHelper.GetLocalizedText("Certificate");
      // The list is filled from the settings first, so a server can be chosen before the heartbeat
      // answers; LoadWWHServers replaces it later.
      LoadServers();
    }

    private void MainControl_Load(object sender, EventArgs e)
    {
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      this.btnConnect.BackColor = GlobalContext.HighLightColor;

      try
      {
        // The ?? "" keeps CertificateCommonName non-null, because UpdateCertificateName trims it
        // and UpdateWWH compares it with "".
        GlobalContext.CertificateCommonName = GlobalContext.ConfigControl.GetSubjectImpl() ?? "";
        UpdateCertificateName();
      }
      catch (Exception ex)
      {
        log.Error("Can't read the certificate name: " + ex.Message);
        // Without the smartcard service there is no certificate: the page says so in its place.
        UpdateCertificateName();
        if (!GlobalContext.UseSoftwareCertificate())
          this.lblCertificateValue.Text = Language.ServiceNotRunning;
      }

      // Watching starts only after the first certificate read, and Dispose stops it again.
      this.deviceWatcher = new DeviceWatcher(this);
      this.deviceWatcher.InitDeviceWatcher();

      // After a language change the heartbeat and the connection of the first page still run.
      if (GlobalContext.WWHClient == null)
        StartWWH();
      // An engine started by an earlier page is still running, but that page's Dispose removed its
      // handlers, so this page subscribes again or it would miss status changes and error
      // callbacks.
      if (GlobalContext.VpnEngine != null)
      {
        GlobalContext.VpnEngine.SubscribeVpnStatusChangedEvent(VpnStatusChanged);
        GlobalContext.VpnEngine.SubscribeErrorCallbackEvent(VpnErrorCallback);
      }

      // One refresh now, so the labels are not empty until the first tick.
      UpdateUi();
      this.updateTimer.Start();
    }

    /// <summary>
    /// True from the start of OpenVPN until it has exited.
    /// </summary>
    public bool IsOpenVPNActive
    {
      get
      {
        // With no engine or no state yet, the page counts as inactive and the button offers
        // Connect.
        if (GlobalContext.VpnEngine == null || GlobalContext.VpnEngine.CurrentState == null)
          return false;
        VpnConnectionState state = GlobalContext.VpnEngine.CurrentState.State;
        // Every other state, from HOLDRELEASE through CONNECTED, counts as active, so a half-built
        // connection is stopped rather than started twice.
        return state != VpnConnectionState.DISCONNECTED && state != VpnConnectionState.EXITED;
      }
    }

    /// <summary>
    /// The servers of the settings (RemoteServers, "host port proto").
    /// </summary>
    private void LoadServers()
    {
      SettingsManager sm = new SettingsManager("", "");
      VPNClientParameters parameters = sm.Load();
      List<VPNServer> servers = new List<VPNServer>();
      foreach (string remote in parameters.strRemoteServers)
      {
        // Splits on runs of spaces: "host1 1194 udp" gives host1, 1194 and udp. Words after the
        // third are dropped, and entries with fewer than three are logged and skipped.
        string[] parts = remote.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
          log.Warn("Invalid remote server: " + remote);
          continue;
        }
        servers.Add(new VPNServer(parts[0], "", parts[1], parts[2], "", "", parts[0]));
      }
      ShowServers(servers);
    }

    private void ShowServers(List<VPNServer> servers)
    {
      // The chosen server is kept across a reload by matching its shown text. If it has gone, the
      // first entry is chosen; with an empty list the index stays -1 and nothing is selected.
      string selected = this.cbServer.Text;
      this.cbServer.Items.Clear();
      foreach (VPNServer server in servers)
        this.cbServer.Items.Add(new ServerItem(server));
      int index = this.cbServer.FindStringExact(selected);
      if (index < 0 && this.cbServer.Items.Count > 0)
        index = 0;
      this.cbServer.SelectedIndex = index;
    }

    /// <summary>
    /// Reads the VPN servers from the heartbeat server on a worker thread; an empty answer keeps
    /// the list shown.
    /// </summary>
    private void LoadWWHServers()
    {
      // Both calls go to the heartbeat server, so they run on a background thread and only the
      // list update goes back to the UI thread.
      HeartbeatClient client = GlobalContext.WWHClient;
      System.Threading.Thread thread = new System.Threading.Thread(delegate ()
      {
        List<VPNServer> servers = null;
        UserInfoResponse userInfo;
        try
        {
          // Only the call itself is needed here; the user info it returns is not used.
          client.UpdateUserInfo(out userInfo);
          servers = client.GetVpnServer();
        }
        catch (Exception ex)
        {
          log.Error("Can't read the server list: " + ex.Message);
        }
        // A failure or an empty answer leaves the shown list as it is and posts a low-priority
        // heartbeat error, which UpdateWWH clears on the next tick while the heartbeat is Online.
        if (servers == null || servers.Count == 0)
        {
          ClientErrorHandler.AddError(new ClientError { Priority = ClientErrorPriority.Low, Type = ClientErrorType.Wwh, Message = Language.GetVpnListFailed });
          return;
        }
        log.Info("Got " + servers.Count + " VPN servers from the web handler");
        // If the page has lost its handle before the answer comes, the list is dropped, since
        // BeginInvoke needs a window handle.
        if (this.IsHandleCreated)
          this.BeginInvoke(new MethodInvoker(delegate () { ShowServers(servers); }));
      });
      // A background thread does not keep the process alive at exit while a request is pending.
      thread.IsBackground = true;
      thread.Start();
    }

    private void btnConnect_Click(object sender, EventArgs e)
    {
      // The button text follows IsOpenVPNActive on each tick, so the click does what the button
      // says.
      if (IsOpenVPNActive)
        InvokeDisconnect();
      else
        InvokeConnect();
    }

    /// <summary>
    /// Checks the TAP adapter, fills the session from the settings and starts OpenVPN. The work
    /// runs on a worker thread; the timer shows the outcome.
    /// </summary>
    public void InvokeConnect()
    {
      // Also reached from InvokeReconnect's worker thread, so it moves itself to the UI thread
      // before it reads the combo box.
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(InvokeConnect));
        return;
      }
      // A second click while a job runs or while OpenVPN is up does nothing, and so does a click
      // with no server chosen.
      if (busy || IsOpenVPNActive)
        return;
      ServerItem item = this.cbServer.SelectedItem as ServerItem;
      if (item == null)
        return;

      // Busy keeps the button disabled and stops UpdateUi from showing Disconnected before the
      // engine reports its first state.
      busy = true;
      this.btnConnect.Enabled = false;
      this.lblState.Text = Language.Connecting;
      // Old VPN and TAP errors are cleared, so lblError shows only errors from this attempt.
      ClientErrorHandler.ResetError(ClientErrorType.Vpn);
      ClientErrorHandler.ResetError(ClientErrorType.Tap);
      // The server is taken here on the UI thread, because the worker must not touch the combo
      // box.
      VPNServer server = item.Server;
      System.Threading.Thread thread = new System.Threading.Thread(delegate ()
      {
        try
        {
          Connect(server);
        }
        catch (Exception ex)
        {
          log.Error("Connect failed: " + ex.Message);
          ClientErrorHandler.AddError(new ClientError { Priority = ClientErrorPriority.High, Type = ClientErrorType.Vpn, Message = Language.VpnConnectFailed + " " + ex.Message });
        }
        // Busy is cleared whether StartVPN returned or threw; from then on the timer shows what
        // the engine reports.
        busy = false;
      });
      thread.IsBackground = true;
      thread.Start();
    }

    private void Connect(VPNServer server)
    {
      log.Info("Connecting to " + server.Host + " " + server.Port + " " + server.Protocol);
      // A bad TAP adapter has already posted its own error, so this returns without another one.
      if (!CheckTap())
        return;

      SettingsManager sm = new SettingsManager("", "");
      VPNClientParameters parameters = sm.Load();
      VpnSessionContext context = new VpnSessionContext();
      context.CurrentServer = server;
      // CheckTap has just set VPNClientContext.NetworkAdapter, so it must run before this line.
      context.NetworkAdapter = VPNClientContext.NetworkAdapter.NetConnectionID;
      // Registry.GetValue returns null when the key is missing and the "" default when only the
      // value is missing; both end up as an empty path.
      object path = Microsoft.Win32.Registry.GetValue(BLXCRegistry.GetOpenVPNInstallSettingsPath(), "Path", "");
      context.OpenVPNPath = path == null ? "" : path.ToString();
      context.CAFile = parameters.m_strCertCA;
      context.TlsAuthKeyFile = parameters.m_strTlsAuthKey;
      X509Certificate cert = CertificateHelper.GetCert();
      // A found certificate is wrapped in a new X509Certificate2; if none is found, the session
      // gets null.
      context.Certificate = cert == null ? null : new X509Certificate2(cert);
      context.LogFile = parameters.strLogFile;
      context.Verbose = parameters.strVerbose;
      context.UseProxy = parameters.bProxy;
      context.ProxyRetry = parameters.bRetry;
      context.ProxyHost = parameters.strProxyNameIP;
      context.ProxyPort = parameters.strProxyPort;
      context.ProxyUser = parameters.strUsername;
      context.ProxyPassword = parameters.strPassword;
      context.ProxyAuthMethod = parameters.strMethod;

      // The old engine's handlers are removed before the new engine replaces it, so late events
      // from the old engine don't reach this page.
      if (GlobalContext.VpnEngine != null)
      {
        GlobalContext.VpnEngine.UnsubscribeVpnStatusChangedEvent(VpnStatusChanged);
        GlobalContext.VpnEngine.UnsubscribeErrorCallbackEvent(VpnErrorCallback);
      }
      VPNEngine engine = new VPNEngine(context);
      engine.SubscribeVpnStatusChangedEvent(VpnStatusChanged);
      engine.SubscribeErrorCallbackEvent(VpnErrorCallback);
      // Context and engine are published before StartVPN, so UpdateUi and InvokeDisconnect can
      // already reach the engine while it starts.
      GlobalContext.VpnSessionContext = context;
      GlobalContext.VpnEngine = engine;
      engine.StartVPN();
    }

    /// <summary>
    /// Checks the TAP adapter through the TAP library, repairing it where it can, and keeps the
    /// adapter with the current name in VPNClientContext.
    /// </summary>
    private bool CheckTap()
    {
      TapManager tapManager = new TapManager();
      TapRepairStatus status = tapManager.CheckAndRepair();
      string error = null;
      // Only these four statuses set an error; any other status goes on to the adapter lookup.
      switch (status)
      {
        case TapRepairStatus.TAP_INSTALL_FAILED:
          error = Language.TapInstallFailed;
          break;
        case TapRepairStatus.TAP_ACTIVATE_FAILED:
          error = Language.TapActivateFailed;
          break;
        case TapRepairStatus.TAP_UPDATE_FAILED:
          error = Language.TapInvalid;
          break;
        case TapRepairStatus.TAP_RENAME_FAILED:
          error = Language.NoTapFound;
          break;
      }

      // Cleared first, so an adapter from an earlier attempt is not reused when the lookup fails.
      VPNClientContext.NetworkAdapter = null;
      if (error == null)
      {
        TapInspector inspector = new TapInspector();
        inspector.UpdateAdapter();
        string tapName = TapSettings.CurrentTapName;
        // The adapter whose connection name equals the current TAP name is kept; with several
        // matches the last one wins.
        foreach (TapAdapter adapter in inspector.Adapter)
        {
          if (adapter.NetConnectionID == tapName)
            VPNClientContext.NetworkAdapter = adapter;
        }
        if (VPNClientContext.NetworkAdapter == null)
          error = Language.NoTapFound;
      }

      if (error != null)
      {
        // The repair status is logged even when only the adapter lookup failed.
        log.Error("Tap check failed: " + status);
        ClientErrorHandler.AddError(new ClientError { Priority = ClientErrorPriority.High, Type = ClientErrorType.Tap, Message = error });
        return false;
      }
      log.Info("Using tap adapter " + VPNClientContext.NetworkAdapter.NetConnectionID);
      return true;
    }

    public void InvokeDisconnect()
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(InvokeDisconnect));
        return;
      }
      VPNEngine engine = GlobalContext.VpnEngine;
      // With no engine there is nothing to stop, and busy is never set.
      if (engine == null)
        return;

      busy = true;
      this.btnConnect.Enabled = false;
      System.Threading.Thread thread = new System.Threading.Thread(delegate ()
      {
        try
        {
          engine.StopVPN();
          // The recorded process id is overwritten with -1 only when StopVPN did not throw; after
          // a failed stop the old record stays.
          OVProcessCleanup.WriteID(-1);
        }
        catch (Exception ex)
        {
          log.Error("Disconnect failed: " + ex.Message);
        }
        busy = false;
      });
      thread.IsBackground = true;
      thread.Start();
    }

    /// <summary>
    /// Disconnects and connects again to the chosen server.
    /// </summary>
    public void InvokeReconnect()
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(InvokeReconnect));
        return;
      }
      // Unlike InvokeDisconnect, this goes on without an engine and still connects.
      VPNEngine engine = GlobalContext.VpnEngine;
      busy = true;
      this.btnConnect.Enabled = false;
      System.Threading.Thread thread = new System.Threading.Thread(delegate ()
      {
        try
        {
          if (engine != null)
            engine.StopVPN();
        }
        catch (Exception ex)
        {
          log.Error("Disconnect failed: " + ex.Message);
        }
        // Busy must be cleared before InvokeConnect, whose busy check would otherwise return at
        // once; InvokeConnect then moves itself to the UI thread.
        busy = false;
        InvokeConnect();
      });
      thread.IsBackground = true;
      thread.Start();
    }

    /// <summary>
    /// Touches no controls; the label follows the new state on the next timer tick.
    /// </summary>
    private void VpnStatusChanged(VPNStatusChangedEventArg arg)
    {
      log.Info("VPN state " + arg.OldStatus + " -> " + arg.NewStatus);
      // OpenVPN answers on its management interface: it runs under its own name now.
      if (arg.OldStatus == VpnConnectionState.DISCONNECTED)
        RecordOpenVPNProcess();
      // Reaching CONNECTED clears VPN errors from earlier attempts, such as the connect failure
      // that UpdateUi posts.
      if (arg.NewStatus == VpnConnectionState.CONNECTED)
        ClientErrorHandler.ResetError(ClientErrorType.Vpn);
    }

    /// <summary>
    /// Kept so that the next start can end an OpenVPN this run leaves behind; found by its name,
    /// as OVProcessCleanup.KillByID looks for it (Mono names a process this one started by its
    /// path, hence the file name).
    /// </summary>
    private void RecordOpenVPNProcess()
    {
      // The first process whose name starts with "openvpn" is recorded; if none is found, nothing
      // is written and the earlier record stays.
      foreach (Process process in Process.GetProcesses())
      {
        try
        {
          if (System.IO.Path.GetFileName(process.ProcessName).StartsWith("openvpn"))
          {
            OVProcessCleanup.WriteID(process.Id);
            log.Info("OpenVPN runs as process " + process.Id);
            return;
          }
        }
        catch (Exception)
        {
          // the process ended while the list was read
        }
      }
    }

    private void VpnErrorCallback(VPNErrorArg arg)
    {
      string message;
      switch (arg.Error)
      {
        case ErrorType.AuthenticationFailed: message = Language.AuthenticationFailed; break;
        case ErrorType.OpenVpnExited: message = Language.OpenVPNExited; break;
        case ErrorType.NoCertificate: message = Language.NoCertificate; break;
        // Both certificate errors share one message.
        case ErrorType.CertificateNotFound: message = Language.NoCertificate; break;
        case ErrorType.OpenVpnNotFound: message = Language.OpenVPNnotfound; break;
        case ErrorType.CAFileNotFound: message = Language.CAFileNotFound; break;
        case ErrorType.TapActivateFailed: message = Language.TapActivateFailed; break;
        case ErrorType.TapInstallFailed: message = Language.TapInstallFailed; break;
        case ErrorType.OpenVPNStartFailed: message = Language.OpenVPNStartFailed; break;
        case ErrorType.NotInActiveConsoleSession: message = Language.NotInActiveConsoleSession; break;
        case ErrorType.TapNotFound: message = Language.NoTapFound; break;
        // Errors not listed show the generic error text followed by the enum name.
        default: message = Language.Error + ": " + arg.Error; break;
      }
      log.Error("VPN error " + arg.Error);
      ClientErrorHandler.AddError(new ClientError { Priority = ClientErrorPriority.High, Type = ClientErrorType.Vpn, Message = message });
    }

    public void StartWWH()
    {
      // One client is used for the whole program, so a page built after a language change and a
      // restart after a settings change both use the same client.
      if (GlobalContext.WWHClient == null)
        GlobalContext.WWHClient = new HeartbeatClient();
      GlobalContext.WWHClient.StartWWH();
    }

    public void StopWWH()
    {
      if (GlobalContext.WWHClient != null)
        GlobalContext.WWHClient.StopWWH();
      // Resetting to Offline makes the next Online tick read the server list again, for example
      // with a new proxy or a new card.
      this.listedStatus = WWHStatus.Offline;
    }

    /// <summary>
    /// The settings page saved new settings: the servers are read again and the heartbeat starts
    /// again with the new proxy.
    /// </summary>
    public void SettingsChanged()
    {
      LoadServers();
      StopWWH();
      StartWWH();
    }

    /// <summary>
    /// A smartcard was inserted or removed (DeviceWatcher, on a WMI thread).
    /// </summary>
    public void UpdateSmartcard()
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(UpdateSmartcard));
        return;
      }
      // With a software certificate, a smartcard event changes nothing.
      if (GlobalContext.UseSoftwareCertificate())
        return;
      string subject = SubjectHelper.GetCertSubject(true);
      // A null subject becomes "", which UpdateWWH shows as the inactive text.
      GlobalContext.CertificateCommonName = subject == null ? "" : subject.Trim();
      UpdateCertificateName();
      // The heartbeat is restarted, so it starts over with the new certificate name.
      StopWWH();
      StartWWH();
    }

    public void UpdateCertificateName()
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(UpdateCertificateName));
        return;
      }
      // Trimmed here as well, because the Load path stores the subject untrimmed.
      this.lblCertificateValue.Text = GlobalContext.CertificateCommonName.Trim();
    }

    private void updateTimer_Tick(object sender, EventArgs e)
    {
      UpdateUi();
    }

    private void UpdateUi()
    {
      VPNConnectionState state = GlobalContext.VpnEngine == null ? null : GlobalContext.VpnEngine.CurrentState;
      // No engine or no state reads as DISCONNECTED and falls to the default branch.
      VpnConnectionState vpnState = state == null ? VpnConnectionState.DISCONNECTED : state.State;
      switch (vpnState)
      {
        case VpnConnectionState.HOLDRELEASE:
        case VpnConnectionState.HOLDRELEASE2:
        case VpnConnectionState.CONNECTING:
          this.lblState.Text = Language.Connecting;
          // While the engine is still connecting, a CONNECT_FAILED is posted as a medium error
          // naming the host; VpnSessionContext exists here because Connect publishes it together
          // with the engine.
          if (GlobalContext.VpnEngine.GetLastError() == VpnError.CONNECT_FAILED)
            ClientErrorHandler.AddError(new ClientError { Priority = ClientErrorPriority.Medium, Type = ClientErrorType.Vpn, Message = Language.VpnConnectFailed + " " + GlobalContext.VpnSessionContext.CurrentServer.Host });
          break;
        case VpnConnectionState.AUTHENTICATING:
          this.lblState.Text = Language.Authenticating;
          break;
        case VpnConnectionState.GET_CONFIG:
        case VpnConnectionState.ASSIGN_IP:
          this.lblState.Text = Language.GetIP;
          break;
        case VpnConnectionState.CONNECTED_WAIT_BC:
          this.lblState.Text = Language.ConnectedAndRegistring;
          break;
        case VpnConnectionState.CONNECTED:
          this.lblState.Text = Language.Connected;
          break;
        default:
          // While a job runs, the Connecting text set by InvokeConnect stays; otherwise
          // DISCONNECTED, EXITED and any unlisted state show Disconnected.
          if (!busy)
            this.lblState.Text = Language.Disconnected;
          break;
      }

      if (vpnState == VpnConnectionState.CONNECTED || vpnState == VpnConnectionState.CONNECTED_WAIT_BC)
        this.lblConInfo.Text = Language.ConInfoBox + state.ClientIp;
      else
        this.lblConInfo.Text = "";

      bool active = IsOpenVPNActive;
      this.btnConnect.Text = active ? Language.Disconnect : Language.Connect;
      // The button is enabled whenever no job runs; the server choice only when no job runs and
      // OpenVPN is down.
      this.btnConnect.Enabled = !busy;
      this.cbServer.Enabled = !active && !busy;

      UpdateWWH();

      // Only the error that ClientErrorHandler returns as current is shown.
      ClientError error = ClientErrorHandler.GetCurrentError();
      this.lblError.Text = error == null ? "" : error.Message;
    }

    /// <summary>
    /// Shows the heartbeat's state; each time it comes online the server list and the user info
    /// are read from it.
    /// </summary>
    private void UpdateWWH()
    {
      HeartbeatClient client = GlobalContext.WWHClient;
      WWHStatus status = client == null ? WWHStatus.Offline : client.Status;
      // Without a client, the page shows Offline with no error.
      WWHERROR error = client == null ? WWHERROR.OK : client.GetCurrentError();

      if (status == WWHStatus.Online)
      {
        this.lblWWHState.Text = Language.labelAuthActive;
        ClientErrorHandler.ResetError(ClientErrorType.Wwh);
        // listedStatus makes the list load only on the change to Online, not on every 500 ms tick.
        if (this.listedStatus != WWHStatus.Online)
          LoadWWHServers();
      }
      else if (status == WWHStatus.Initializing)
      {
        this.lblWWHState.Text = Language.PleaseWait;
      }
      else if (GlobalContext.CertificateCommonName == "")
      {
        this.lblWWHState.Text = Language.labelAuthInactive;
      }
      else
      {
        this.lblWWHState.Text = WWHErrorText(error);
      }
      this.listedStatus = status;
    }

    private string WWHErrorText(WWHERROR error)
    {
      switch (error)
      {
        case WWHERROR.WWH_DNS_FAILED: return Language.WWHDnsFailed;
        case WWHERROR.PROXY_DNS_FAILED: return Language.WWHProxyDnsFailed;
        case WWHERROR.PROXY_AUTH_FAILED: return Language.WWHProxyAuthFailed;
        case WWHERROR.CONNECT_FAILED: return Language.WWHConnectFailed;
        case WWHERROR.CONNECT_TIMEOUT: return Language.WWHConnectTimeout;
        case WWHERROR.AUTH_FAILED: return Language.WWHAuthFailed;
        case WWHERROR.WWH_SERVER_ERROR: return Language.WwhServerError;
        case WWHERROR.TRUST_FAILURE: return Language.WwhSslError;
        // Any other value, OK included, reads as no connection to the remote server.
        default: return Language.NoRemoteServerConnection;
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The watcher, the engine handlers and the timer container are released; the engine itself
        // keeps running for the next page.
        if (this.deviceWatcher != null)
          this.deviceWatcher.DeinitDeviceWatcher();
        if (GlobalContext.VpnEngine != null)
        {
          GlobalContext.VpnEngine.UnsubscribeVpnStatusChangedEvent(VpnStatusChanged);
          GlobalContext.VpnEngine.UnsubscribeErrorCallbackEvent(VpnErrorCallback);
        }
        if (components != null)
          components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// One entry of the server choice, shown by its name.
    /// </summary>
    private class ServerItem
    {
      public readonly VPNServer Server;

      public ServerItem(VPNServer server)
      {
        this.Server = server;
      }

      public override string ToString()
      {
        // Shows the name, or the host when the name is empty. ShowServers matches the chosen entry
        // by this text, so two servers with the same text can't be told apart on reload.
        return Server.Name != "" ? Server.Name : Server.Host;
      }
    }

    #region Component Designer generated code
    /// <summary>
    /// Builds and places the controls only; Load replaces the button's black back color with the
    /// highlight color and starts the timer.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.gbConnection = new System.Windows.Forms.GroupBox();
      this.cbServer = new System.Windows.Forms.ComboBox();
      this.btnConnect = new System.Windows.Forms.Button();
      this.lblState = new System.Windows.Forms.Label();
      this.lblConInfo = new System.Windows.Forms.Label();
      this.lblCertificate = new System.Windows.Forms.Label();
      this.lblCertificateValue = new System.Windows.Forms.Label();
      this.lblError = new System.Windows.Forms.Label();
      this.gbWWH = new System.Windows.Forms.GroupBox();
      this.lblWWHState = new System.Windows.Forms.Label();
      this.updateTimer = new System.Windows.Forms.Timer(this.components);
      this.gbConnection.SuspendLayout();
      this.gbWWH.SuspendLayout();
      this.SuspendLayout();
      // 
      // gbConnection
      // 
      this.gbConnection.Controls.Add(this.cbServer);
      this.gbConnection.Controls.Add(this.btnConnect);
      this.gbConnection.Controls.Add(this.lblState);
      this.gbConnection.Controls.Add(this.lblConInfo);
      this.gbConnection.Controls.Add(this.lblCertificate);
      this.gbConnection.Controls.Add(this.lblCertificateValue);
      this.gbConnection.Location = new System.Drawing.Point(8, 8);
      this.gbConnection.Name = "gbConnection";
      this.gbConnection.Size = new System.Drawing.Size(400, 170);
      this.gbConnection.TabStop = false;
      // 
      // cbServer
      // 
      this.cbServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbServer.Location = new System.Drawing.Point(12, 24);
      this.cbServer.Name = "cbServer";
      this.cbServer.Size = new System.Drawing.Size(250, 21);
      this.cbServer.TabIndex = 0;
      // 
      // btnConnect
      // 
      this.btnConnect.BackColor = System.Drawing.Color.Black;
      this.btnConnect.ForeColor = System.Drawing.Color.White;
      this.btnConnect.Location = new System.Drawing.Point(272, 22);
      this.btnConnect.Name = "btnConnect";
      this.btnConnect.Size = new System.Drawing.Size(116, 25);
      this.btnConnect.TabIndex = 1;
      this.btnConnect.UseVisualStyleBackColor = false;
      this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
      // 
      // lblState
      // 
      this.lblState.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
      this.lblState.Location = new System.Drawing.Point(12, 58);
      this.lblState.Name = "lblState";
      this.lblState.Size = new System.Drawing.Size(376, 20);
      // 
      // lblConInfo
      // 
      this.lblConInfo.Location = new System.Drawing.Point(12, 80);
      this.lblConInfo.Name = "lblConInfo";
      this.lblConInfo.Size = new System.Drawing.Size(376, 36);
      // 
      // lblCertificate
      // 
      this.lblCertificate.Location = new System.Drawing.Point(12, 130);
      this.lblCertificate.Name = "lblCertificate";
      this.lblCertificate.Size = new System.Drawing.Size(100, 20);
      // 
      // lblCertificateValue
      // 
      this.lblCertificateValue.Location = new System.Drawing.Point(120, 130);
      this.lblCertificateValue.Name = "lblCertificateValue";
      this.lblCertificateValue.Size = new System.Drawing.Size(268, 20);
      // 
      // gbWWH
      // 
      this.gbWWH.Controls.Add(this.lblWWHState);
      this.gbWWH.Location = new System.Drawing.Point(8, 186);
      this.gbWWH.Name = "gbWWH";
      this.gbWWH.Size = new System.Drawing.Size(400, 70);
      this.gbWWH.TabStop = false;
      // 
      // lblWWHState
      // 
      this.lblWWHState.Location = new System.Drawing.Point(12, 22);
      this.lblWWHState.Name = "lblWWHState";
      this.lblWWHState.Size = new System.Drawing.Size(376, 40);
      // 
      // lblError
      // 
      this.lblError.ForeColor = System.Drawing.Color.Red;
      this.lblError.Location = new System.Drawing.Point(8, 264);
      this.lblError.Name = "lblError";
      this.lblError.Size = new System.Drawing.Size(400, 40);
      // 
      // updateTimer
      // 
      this.updateTimer.Interval = 500;
      this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
      // 
      // MainControl
      // 
      this.BackColor = System.Drawing.Color.White;
      this.Controls.Add(this.gbConnection);
      this.Controls.Add(this.gbWWH);
      this.Controls.Add(this.lblError);
      this.Name = "MainControl";
      this.Size = new System.Drawing.Size(416, 312);
      this.Load += new System.EventHandler(this.MainControl_Load);
      this.gbConnection.ResumeLayout(false);
      this.gbWWH.ResumeLayout(false);
      this.ResumeLayout(false);
    }
    #endregion
  }
}
