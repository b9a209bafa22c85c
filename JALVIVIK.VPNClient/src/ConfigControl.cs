/*
 * Builds the settings page of the VPN client: the proxy, language, autostart,
 * authentication-method and certificate/smartcard profile sections. LoadSettings fills the
 * controls from SettingsManager and the registry, edit handlers reveal btnSave and
 * lblSettingsChanged, and btnSave_Click runs Save, applies any language change and writes the
 * autostart flag. In parallel, a one-second updateTimer repeatedly calls UpdateUi to reflect
 * GlobalContext's certificate, user info and PIN state. Certificate and PIN actions open modal
 * dialogs and, on success, stop and restart the service through GlobalContext.VpnControl. On
 * construction, older per-user proxy registry values are migrated through a native helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using JALVIVIK.VPNClient.Smartcard;
using JALVIVIK.SCEP.GUI;
using JALVIVIK.SCEP;

namespace JALVIVIK.VPNClient
{
  /// <summary>
  /// Builds no settings itself: every read or write goes through SettingsManager, the HKCU registry
  /// or the static GlobalContext, so several instances would share the same underlying state.
  /// </summary>
  public class ConfigControl : System.Windows.Forms.UserControl
  {
    /// <summary>
    /// Settings object loaded in LoadSettings; Save overwrites its fields from the controls, so
    /// Save must not run before LoadSettings has assigned it.
    /// </summary>
    private VPNClientParameters oVCP;
    /// <summary>
    /// Backing fields for the two override properties below; both start as empty strings, not null.
    /// </summary>
    private string m_strUserKeyNameOverride = "";
    private string m_strLocalMachineKeyNameOverride = "";
    public DlgVPNClient mainDialog;
    /// <summary>
    /// Per-class log4net logger; used here to record the thread culture and authentication-mode
    /// changes.
    /// </summary>
    private log4net.ILog log = log4net.LogManager.GetLogger(typeof(ConfigControl));


    /// <summary>
    /// The same per-user key written two ways: the full path for Registry.GetValue/SetValue and the
    /// relative subkey for Registry.CurrentUser.OpenSubKey.
    /// </summary>
    const string m_strOpenVPNProxySettingsKey = "HKEY_CURRENT_USER\\Software\\velretro\\OpenVPNSettings";
    const string m_strOpenVPNProxySettingsSubKey = @"Software\velretro\OpenVPNSettings";
    const string m_strProxyPasswordValue = @"ProxyPassword";
    const string m_strProxyAuthValue = @"ProxyAuth";
    const string m_strProxyAuthMethodValue = @"ProxyAuthMethod";
    /// <summary>
    /// Native import taking the decrypted proxy password as a Unicode string; a return of 0 is
    /// treated as success by MigrateProxyConfiguration.
    /// </summary>
    [DllImport("usrhelpr.dll", CharSet = CharSet.Unicode, ExactSpelling =true, CallingConvention = CallingConvention.StdCall)]
    static extern uint MigrateProxySettings([MarshalAs(UnmanagedType.LPTStr)] string strPwd);



    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.GroupBox groupProxy;
    private System.Windows.Forms.Label lblPort;
    private System.Windows.Forms.Label lblIPAddr;
    private System.Windows.Forms.TextBox tbPortProxy;
    private System.Windows.Forms.TextBox tbIPProxy;
    private System.Windows.Forms.Button btnSave;
    private System.Windows.Forms.TextBox tbUserName;
    private System.Windows.Forms.Label lblUserName;
    private System.Windows.Forms.Label lblMethod;
    private System.Windows.Forms.TextBox tbPassword;
    private System.Windows.Forms.Label lblPassword;
    private System.Windows.Forms.ComboBox cbxAuthMethod;
    private System.Windows.Forms.GroupBox gbLanguage;
    private System.Windows.Forms.ComboBox cbLanguage;
    private System.Windows.Forms.Label lblUseProxy;
    private System.Windows.Forms.CheckBox cbUseProxy;
    private System.Windows.Forms.GroupBox rbProfile;
    private System.Windows.Forms.Label lblPortalLogin;
    private System.Windows.Forms.Label lblCustomer;
    private System.Windows.Forms.Label lblCertificate;
    private System.Windows.Forms.Label lblAuthStatus;
    private System.Windows.Forms.Label lblAuthValue;
    private System.Windows.Forms.Timer updateTimer;
    private System.Windows.Forms.TextBox tbLoginNameValue;
    private System.Windows.Forms.TextBox tbCustomerValue;
    private System.Windows.Forms.TextBox tbPortalName;
    private System.Windows.Forms.Label lblPortalName;
    private System.Windows.Forms.LinkLabel lbEnterPIN;
    private System.Windows.Forms.Label lblSettingsChanged;
    private System.Windows.Forms.TextBox tbCertificateValue;
    private System.Windows.Forms.PictureBox pbRegisterInfo;
    private System.Windows.Forms.ToolTip toolTip;
    private System.Windows.Forms.Button btnChangeCode;
    private System.Windows.Forms.Button btnChangeMethod;
    private System.Windows.Forms.GroupBox gbMethod;
    private System.Windows.Forms.Label lblCurMethodVal;
    private System.Windows.Forms.Label lblCurMethod;
    private System.Windows.Forms.PictureBox pbInfoMethod;
    private System.Windows.Forms.LinkLabel lbChangePin;
    private System.Windows.Forms.CheckBox cbAutostart;
    private System.Windows.Forms.Label lblAutostart;
    private System.Windows.Forms.Label lblLanguage;
 

    /// <summary>
    /// At design time only the designer layout is built; the registry migration and the refresh
    /// timer run only at run time.
    /// </summary>
    public ConfigControl()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
      // nothing more to do at design time
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;


      // Migrate proxy settings from U - OpenVPN proxy settings have been migrated to registry entries so listing for password/user needs to be changed to LM if service has rights
      MigrateProxyConfiguration();
      // Starts the periodic UpdateUi refresh; the interval of 1000 ms is set in
      // InitializeComponent.
      updateTimer.Start();
    }

    /// <summary>
    /// Removes one value from the per-user proxy key, silently doing nothing on any exception, for
    /// example when the key or the value is absent.
    /// </summary>
    private void DeleteProxySettingsValue(string strValueName)
    {
      try
      {
        // Opened writable (second argument true), as DeleteValue requires.
        using (RegistryKey openVPNProxySettings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_strOpenVPNProxySettingsSubKey, true))
        {
          openVPNProxySettings.DeleteValue(strValueName);
        }
      }
      catch (Exception)
      {
        // nothing
      }
    }

    /// <summary>
    /// One-time conversion of old per-user proxy values: hands a stored password to the native
    /// helper and rewrites the old auth flag as an auth method. Each step has its own try block so
    /// a failure in one does not skip the other.
    /// </summary>
    private void MigrateProxyConfiguration()
    {
      // Migrate proxy settings from U - OpenVPN proxy settings have been migrated to registry entries so listing for password/user needs to be changed to LM if service has rights
      // nothing to do at design time
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
      // Registry.GetValue returns the "" default when the value is missing, or null when the key
      // is missing; a null here ends up in the catch block.
      try
      {
        // only migrate if there is a password
        string strProxyPassword = (string)Microsoft.Win32.Registry.GetValue(m_strOpenVPNProxySettingsKey, m_strProxyPasswordValue, "");
        // A non-empty password is deleted only after the native migration reports 0; an empty one
        // is deleted straight away.
        if (strProxyPassword.Length > 0)
        {
           // The stored value is encrypted; it is decrypted before migration because the native
           // call takes plain text.
           SimpleAES simpleAES = new SimpleAES();
           strProxyPassword = simpleAES.DecryptString(strProxyPassword);
           if (MigrateProxySettings(strProxyPassword)==0)
            DeleteProxySettingsValue(m_strProxyPasswordValue);
        }
        else DeleteProxySettingsValue(m_strProxyPasswordValue);
      }
      catch (Exception)
      {
        // nothing
      }

      // migrate proxy auth setting
      try
      {
        // Any non-zero old auth flag becomes ProxyAuthMethod "none", then the old flag is removed
        // whether or not it was set.
        int nProxyAuth = (int)Microsoft.Win32.Registry.GetValue(m_strOpenVPNProxySettingsKey, m_strProxyAuthValue, "0");
        if (nProxyAuth != 0)
          Microsoft.Win32.Registry.SetValue(m_strOpenVPNProxySettingsKey, m_strProxyAuthMethodValue, "none");
        DeleteProxySettingsValue(m_strProxyAuthValue);
      }
      catch (Exception)
      {
        // nothing
      }
    }

    /// <summary>
    /// Copies the persisted settings into the controls, then hides the save prompt, because setting
    /// control values here fires the change handlers that would otherwise show it.
    /// </summary>
    public void LoadSettings()
    {
      // nothing to do at design time
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      // read configuration settings from registry or create new one w/s defaults
      SettingsManager sm = new SettingsManager("", "");
      // SettingsManager.Load supplies the proxy fields bound below; oVCP is kept for Save to
      // update.
      this.oVCP = sm.Load();

      this.cbUseProxy.Checked = this.oVCP.bProxy;
      this.tbIPProxy.Text = this.oVCP.strProxyNameIP;
      this.tbPortProxy.Text = this.oVCP.strProxyPort;
      this.tbUserName.Text = this.oVCP.strUsername;

      // A stored method that is not among the combo items yields IndexOf -1, so nothing is
      // selected, the same as a null method.
      if (oVCP.strMethod == null)
        this.cbxAuthMethod.SelectedIndex = -1;
      else
        this.cbxAuthMethod.SelectedIndex = cbxAuthMethod.Items.IndexOf(oVCP.strMethod);

      this.tbPassword.Text = this.oVCP.strPassword;
     
      // Must follow the proxy checkbox and method assignments, since enabling of the fields
      // depends on both.
      this.UpdateProxyControls();


      // language read from registry and set in combo box. Write language to registry if unavailable.
      object regLang = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", "");
      // Combo index 0 means de-DE and 1 means en-EN; any stored value other than "de-DE" maps to
      // index 1.
      if (regLang != null && regLang.ToString() != "")
      {
        // set index in combobox if available, index 1/0 (de-DE, en-EN)
        if (regLang.ToString() == "de-DE")
          cbLanguage.SelectedIndex = 0;
        else
          cbLanguage.SelectedIndex = 1;
      }
      else
      {
        // query current thread culture and use as default, after the options above, de-DE would be queried at this point.
        string strReg = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
        // With no stored language the thread culture decides and is written back. Example: culture
        // "de-AT" is not "de-DE", so "en-EN" and index 1 are stored.
        this.log.Info("Current culture is " + strReg);


        // otherwise default to English culture
        if (strReg != "de-DE")
        {
          strReg = "en-EN";
          cbLanguage.SelectedIndex = 1;
        }
        else
        {
          strReg = "de-DE";
          cbLanguage.SelectedIndex = 0;
        }
        // write registry entry
        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", strReg);
      }


      // bAutostart checkbox
      SettingsManager smAutostart = new SettingsManager("", "");
      // Autostart state is queried separately from the settings object loaded above.
      this.cbAutostart.Checked = smAutostart.IsAutoStartOnSystemStartUp();

      // Update UI
      this.btnSave.Visible = false;
      // Hidden last so that changes triggered while loading do not leave the unsaved-changes label
      // showing.
      this.lblSettingsChanged.Visible = false;
    }

    /// <summary>
    /// Applies theme colours, icons and tooltips, then chooses between the reduced layout
    /// (IsTelsarelClient) and the full layout with method selection. Called from ConfigControl_Load
    /// after LoadSettings.
    /// </summary>
    private void Customize()
    {
      // colors
      btnSave.BackColor = GlobalContext.HighLightColor;
      btnChangeCode.BackColor = GlobalContext.HighLightColor;
      btnChangeMethod.BackColor = GlobalContext.HighLightColor;
      
      // icons
      pbRegisterInfo.Image = ResourceHelper.GetBitmap("Info_Icon");
      pbInfoMethod.Image = ResourceHelper.GetBitmap("Info_Icon");

      // tooltips
      toolTip.SetToolTip(this.pbRegisterInfo, ResourceHelper.GetLocalizedText("RegisterTooltip"));
      toolTip.SetToolTip(this.pbInfoMethod, Language.MethodInfo);

      // The register info icon stays visible only for IsTelsarelClient or when a software
      // certificate is in use.
      if ((!GlobalContext.IsTelsarelClient()) && (!GlobalContext.UseSoftwareCertificate()))
      {
        pbRegisterInfo.Visible = false;
      }


      // reduced layout without authentication method selection
      if (GlobalContext.IsTelsarelClient())
      {
        // The hidden method group leaves a gap; the profile group, save button and changed label
        // are each moved up by gbMethod.Height to close it. Example: a 60-pixel group moves
        // btnSave from Top 400 to 340.
        this.gbMethod.Visible = false;
        // Running Customize twice would shift these controls up again, so it relies on being
        // called once per load.
        this.rbProfile.Top = this.rbProfile.Top - this.gbMethod.Height;
        btnSave.Top = btnSave.Top -gbMethod.Height;
        lblSettingsChanged.Top = lblSettingsChanged.Top - gbMethod.Height;

        pbInfoMethod.Visible = false;
        btnChangeMethod.Visible = false;

        tbCustomerValue.BackColor = System.Drawing.Color.LightGray;
        tbCertificateValue.BackColor = System.Drawing.Color.LightGray;
        tbLoginNameValue.BackColor = System.Drawing.Color.LightGray;
        tbPortalName.BackColor = System.Drawing.Color.LightGray;

        return;      
      }
      else
      {
        this.rbProfile.Text = Language.Authentication;

        // With software certificates disabled there is no alternative method to switch to, so the
        // change button and its info icon are hidden.
        if (GlobalContext.IsSoftwareCertificateDisabled())
        {
          btnChangeMethod.Visible = false;
          pbInfoMethod.Visible = false;
        }
      }
    }

    /// <summary>
    /// Load runs LoadSettings before Customize; Customize relies on the controls already being
    /// positioned and filled.
    /// </summary>
    private void ConfigControl_Load(object sender, EventArgs e)
    {
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      LoadSettings();
      Customize();
    }

    /// <summary>
    /// Enables proxy fields from the checkbox and method: all disabled when the proxy is off;
    /// otherwise all enabled except username and password when the method at index 0 is selected.
    /// </summary>
    private void UpdateProxyControls()
    {
      if (!this.cbUseProxy.Checked)
      {
        this.tbIPProxy.Enabled = false;
        this.tbPortProxy.Enabled = false;
        this.tbUserName.Enabled = false;
        this.tbPassword.Enabled = false;
        this.cbxAuthMethod.Enabled = false;
        return;
      }

      this.tbIPProxy.Enabled = true;
      this.tbPortProxy.Enabled = true;
      this.tbUserName.Enabled = true;
      this.tbPassword.Enabled = true;
      this.cbxAuthMethod.Enabled = true;

      // no credentials for the first method
      if (this.cbxAuthMethod.SelectedIndex == 0)
      {
        // Index 0 is the method without credentials, so the username and password fields are
        // disabled for it.
        this.tbUserName.Enabled = false;
        this.tbPassword.Enabled = false;
        return;
      }

      this.tbUserName.Enabled = true;
      this.tbPassword.Enabled = true;
    }

    /// <summary>
    /// Enables or disables all five proxy fields together, ignoring the selected method.
    /// </summary>
    private void proxyControlsGreyOut(bool greyout)
    {
      this.tbIPProxy.Enabled = !greyout;
      this.tbPortProxy.Enabled = !greyout;
      this.tbUserName.Enabled = !greyout;
      this.cbxAuthMethod.Enabled = !greyout;
      this.tbPassword.Enabled = !greyout;
    }

    /// <summary>
    /// Saves, and only if validation passes hides the prompt, compares the chosen language with the
    /// stored one and writes the autostart flag.
    /// </summary>
    private void btnSave_Click(object sender, EventArgs e)
    {
      // A validation failure has already shown a message; returning keeps the save prompt visible
      // so the user can correct it.
      if (!Save()) return;

      this.btnSave.Visible = false;
      this.lblSettingsChanged.Visible = false;

      string strNewLang = "";
      string strCurLang = "";
      // Registry.GetValue gives null only when the key itself is missing; the current language is
      // then derived from the thread culture and written first.
      object regLang = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", "");
      if (regLang == null)
      {
        strCurLang = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
        this.log.Info("Current culture is " + strCurLang);
        if (strCurLang != "de-DE")
          strCurLang = "en-EN";
        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", strCurLang);
      }
      else
      {
        strCurLang = regLang.ToString();
      }

      if (cbLanguage.SelectedIndex == 0)
        strNewLang = "de-DE";
      else
        strNewLang = "en-EN";

      // A language change rewrites the registry value and asks the main dialog to reset its
      // language; otherwise the VPN control is told about the saved settings instead.
      if (strCurLang != strNewLang)
      {
        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", strNewLang);
        if (GlobalContext.MainDialog != null)
          GlobalContext.MainDialog.ResetLanguage();
      }
      else
      {
        GlobalContext.VpnControl.SettingsChanged();
      }

      // Autostart is written on every successful save, whether or not the checkbox was touched.
      SettingsManager sm = new SettingsManager("", "");
      if (this.cbAutostart.Checked)
      {
        sm.SetAutoStartOnSystemStartUp(true);
        return;
      }
      sm.SetAutoStartOnSystemStartUp(false);
    }

    /// <summary>
    /// Each of these edit handlers only reveals the unsaved-changes label and the save button;
    /// nothing is persisted until btnSave is clicked.
    /// </summary>
    private void tbIPProxy_TextChanged(object sender, EventArgs e)
    {
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    private void tbPortProxy_TextChanged(object sender, EventArgs e)
    {
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    private void cbRetry_CheckedChanged(object sender, EventArgs e)
    {
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    private void tbUserName_TextChanged(object sender, EventArgs e)
    {
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    /// <summary>
    /// Also re-evaluates field enabling, since switching to or from the index-0 method toggles the
    /// credential fields.
    /// </summary>
    private void cbxAuthMethod_SelectedValueChanged(object sender, EventArgs e)
    {
      this.UpdateProxyControls();
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    private void tbPassword_TextChanged(object sender, EventArgs e)
    {
      this.lblSettingsChanged.Visible = true;
      this.btnSave.Visible = true;
    }

    /// <summary>
    /// Settable by the host; read and written through this property and its backing field.
    /// </summary>
    public string UserKeyNameOverride
    {
      get { return m_strUserKeyNameOverride; }
      set { m_strUserKeyNameOverride = value; }
    }

    public string LocalMachineKeyNameOverride
    {
      get { return m_strLocalMachineKeyNameOverride; }
      set { m_strLocalMachineKeyNameOverride = value; }
    }

    /// <summary>
    /// Copies every control into oVCP, validates when the proxy is on, fixes the method string and
    /// persists through SettingsManager. Returns false after showing Language.ProxyInvalid, in
    /// which case nothing is written to storage.
    /// </summary>
    public bool Save()
    {
      // oVCP is updated before validation, so after a failed Save the in-memory object already
      // holds the edited values even though they were not persisted.
      this.oVCP.strProxyNameIP = this.tbIPProxy.Text;
      this.oVCP.strProxyPort = this.tbPortProxy.Text;
      this.oVCP.strUsername = this.tbUserName.Text;
      this.oVCP.strPassword = this.tbPassword.Text;
      this.oVCP.bProxy = this.cbUseProxy.Checked;
      this.oVCP.bRetry = false;
      this.oVCP.strMethod = this.cbxAuthMethod.Text;

      // Validation applies only with the proxy enabled; with it off, any host, port or credential
      // text is stored as entered.
      if (this.cbUseProxy.Checked)
      {
        if (this.tbIPProxy.Text == "" || this.tbPortProxy.Text == "")
        {
          MessageBox.Show(Language.ProxyInvalid);
          return false;
        }

        // The port must parse as an Int32: "8080" passes, while "80a" or a value beyond the Int32
        // range throws and is rejected.
        try
        {
          Convert.ToInt32(this.tbPortProxy.Text);
        }
        catch (Exception)
        {
          MessageBox.Show(Language.ProxyInvalid);
          return false;
        }

        // credentials are required for basic and ntlm
        if (this.cbxAuthMethod.SelectedItem != null &&
            (this.cbxAuthMethod.SelectedItem.ToString() == "basic" || this.cbxAuthMethod.SelectedItem.ToString() == "ntlm"))
        {
          // For the "basic" and "ntlm" methods both username and password must be non-empty.
          if (this.tbUserName.Text == "" || this.tbPassword.Text == "")
          {
            MessageBox.Show(Language.ProxyInvalid);
            return false;
          }
        }
      }

      // This overrides the Text assigned above: with nothing selected the method is stored as
      // "none", otherwise as the selected item's string.
      if (this.cbxAuthMethod.SelectedItem == null)
        this.oVCP.strMethod = "none";
      else
        this.oVCP.strMethod = this.cbxAuthMethod.SelectedItem.ToString();

      SettingsManager sm = new SettingsManager("", "");
      sm.Save(this.oVCP);
      return true;
    }

    /// <summary>
    /// Shows the save prompt only when the selected language differs from the stored one; the
    /// actual registry change waits for btnSave_Click.
    /// </summary>
    private void cbLanguage_SelectedIndexChanged(object sender, EventArgs e)
    {
      string strNewLang = "";
      string strCurLang = "";
      object regLang = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", "");
      if (regLang == null)
      {
        strCurLang = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
        this.log.Info("Current culture is " + strCurLang);
        if (strCurLang != "de-DE")
          strCurLang = "en-EN";
        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", strCurLang);
      }
      else
      {
        strCurLang = regLang.ToString();
      }

      if (cbLanguage.SelectedIndex == 0)
        strNewLang = "de-DE";
      else
        strNewLang = "en-EN";

      // Selecting back the stored language does not hide a prompt already shown by another edit.
      if (strCurLang != strNewLang)
      {
        this.btnSave.Visible = true;
        this.lblSettingsChanged.Visible = true;
      }
    }

    /// <summary>
    /// Refreshes the profile section on each tick, about once a second given the 1000 ms interval.
    /// </summary>
    private void updateTimer_Tick(object sender, EventArgs e)
    {
      UpdateUi();
      updateTimer.Start();
    }

    /// <summary>
    /// Mirrors GlobalContext into the profile section: user info fields, then either the
    /// software-certificate branch or the smartcard branch, each ending at the first matching
    /// state.
    /// </summary>
    public void UpdateUi()
    {
      if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

      // The trimmed common name is shown in either mode; the software-certificate branch below may
      // overwrite or clear it.
      this.tbCertificateValue.Text = GlobalContext.CertificateCommonName;
      this.tbCertificateValue.Text = this.tbCertificateValue.Text.Trim();

      // Without user info the three read-only boxes are emptied, and tb_TextChanged then disables
      // them.
      if (GlobalContext.UserInfo != null)
      {
        this.tbCustomerValue.Text = GlobalContext.UserInfo.Customer;
        this.tbLoginNameValue.Text = GlobalContext.UserInfo.Login;
        this.tbPortalName.Text = GlobalContext.UserInfo.DisplayName;
      }
      else
      {
        this.tbCustomerValue.Text = "";
        this.tbLoginNameValue.Text = "";
        this.tbPortalName.Text = "";
      }

      // Software-certificate mode: a non-empty common name means an activated profile with a
      // "ChangeProfile" button; an empty one means not activated with an "AssignProfile" button.
      if (GlobalContext.UseSoftwareCertificate())
      {
        this.lblAuthStatus.Text = Language.ProfileStatus;
        this.lblCertificate.Text = ResourceHelper.GetLocalizedText("Certificate");
        this.lblCurMethodVal.Text = Language.SoftwareCertificate;

        // Writes the trimmed name back into GlobalContext, so later reads see it without
        // surrounding spaces.
        if (GlobalContext.CertificateCommonName.Length != 0)
        {
          this.tbCertificateValue.Text = GlobalContext.CertificateCommonName;
          this.tbCertificateValue.Text = this.tbCertificateValue.Text.Trim();
          GlobalContext.CertificateCommonName = this.tbCertificateValue.Text;
          this.lblAuthValue.Text = Language.activated;
          this.btnChangeCode.Text = ResourceHelper.GetLocalizedText("ChangeProfile");
          // Relocated after the button text changes because the button width may differ; the icon
          // sits 10 pixels right of the button and 4 pixels lower.
          Point infoLocation = new Point(this.btnChangeCode.Location.X + this.btnChangeCode.Width + 10, this.btnChangeCode.Location.Y + 4);
          this.pbRegisterInfo.Location = infoLocation;
          return;
        }

        // Clears the shared common name as well, keeping GlobalContext and the text box consistent
        // when unassigned.
        this.tbCertificateValue.Text = "";
        GlobalContext.CertificateCommonName = "";
        this.lblAuthValue.Text = Language.notactivated;
        this.btnChangeCode.Text = ResourceHelper.GetLocalizedText("AssignProfile");
        Point infoLocationUnassigned = new Point(this.btnChangeCode.Location.X + this.btnChangeCode.Width + 10, this.btnChangeCode.Location.Y + 4);
        this.pbRegisterInfo.Location = infoLocationUnassigned;
        return;
      }

      // smartcard
      this.btnChangeCode.Visible = false;
      // Smartcard mode: whether a PIN is stored for the current common name decides between the
      // enter-PIN link, the change-PIN link and the "valid" status.
      PinCryptoHelper pinCryptoHelper = new PinCryptoHelper();
      bool bPinAvailable = pinCryptoHelper.IsPinAvailable(GlobalContext.CertificateCommonName);
      this.lblCertificate.Text = "Smartcard:";
      this.lblCurMethodVal.Text = "Smartcard";

      // With no stored PIN, the enter-PIN link appears only when there is a common name to enter
      // it for.
      if (!bPinAvailable)
      {
        this.lblAuthValue.Visible = false;
        if (GlobalContext.CertificateCommonName != null && GlobalContext.CertificateCommonName != "")
        {
          this.lbEnterPIN.Visible = true;
          return;
        }
        this.lbEnterPIN.Visible = false;
        return;
      }

      // For the card type checked by UsesNextGenSc, a stored PIN shows the change-PIN link and
      // hides the status labels.
      if (GlobalContext.UsesNextGenSc())
      {
        this.lbEnterPIN.Visible = false;
        this.lbChangePin.Visible = true;
        this.lblAuthValue.Visible = false;
        this.lblAuthStatus.Visible = false;
        return;
      }

      // Any other card with a stored PIN is shown as valid.
      this.lblAuthValue.Text = Language.Valid;
      this.lblAuthValue.Visible = true;
      this.lbEnterPIN.Visible = false;
    }

    /// <summary>
    /// Returns the software certificate's common name, or for smartcards the subject from
    /// SubjectHelper with one leading space added; a null subject is returned as null.
    /// </summary>
    public string GetSubjectImpl()
    {
      if (GlobalContext.UseSoftwareCertificate())
        return CertificateHelper.GetCurrentSoftwareCertCommonName();

      string strSubject = SubjectHelper.GetCertSubject(false);
      if (strSubject != null)
        strSubject = " " + strSubject;
      return strSubject;
    }

    /// <summary>
    /// Re-evaluates field enabling and shows the save prompt whenever the proxy checkbox toggles.
    /// </summary>
    private void cbUseProxy_CheckedChanged(object sender, EventArgs e)
    {
      this.UpdateProxyControls();
      this.btnSave.Visible = true;
      this.lblSettingsChanged.Visible = true;
    }

    /// <summary>
    /// Shows the given common name trimmed; unlike UpdateUi it does not change GlobalContext.
    /// </summary>
    public void UpdateCertificateCN(string commonName)
    {
      this.tbCertificateValue.Text = commonName;
      this.tbCertificateValue.Text = this.tbCertificateValue.Text.Trim();
    }

    /// <summary>
    /// Refuses to change the certificate while the tunnel reported by IsOpenVPNActive is up;
    /// otherwise runs the wizard.
    /// </summary>
    private void lbChangeCode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      if (GlobalContext.VpnControl.IsOpenVPNActive)
      {
        MessageBox.Show(Language.VpnActiveCodeChange, "VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Question);
        return;
      }
      RunScepWizard();
    }

    /// <summary>
    /// Runs on a separate thread started by RunScepWizard, so the four-second wait before StartWWH
    /// does not freeze the UI.
    /// </summary>
    public void DelayedWWHStart()
    {
      System.Threading.Thread.Sleep(4000);
      GlobalContext.VpnControl.StartWWH();
    }

    /// <summary>
    /// Opens the PIN dialog for the current common name; only a confirmed PIN marks the status
    /// valid and restarts WWH by stopping and starting it.
    /// </summary>
    private void lbEnterPIN_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      PINDialog pinDialog = new PINDialog();
      pinDialog.SetCommonName(GlobalContext.CertificateCommonName);
      pinDialog.StartPosition = FormStartPosition.CenterParent;
      pinDialog.ShowDialog();
      if (pinDialog.PinOK)
      {
        this.lblAuthValue.Visible = true;
        this.lblAuthValue.Text = Language.Valid;
        GlobalContext.VpnControl.StopWWH();
        GlobalContext.VpnControl.StartWWH();
      }
    }

    /// <summary>
    /// Sets the localized tooltip again on each click of the info icon.
    /// </summary>
    private void pbRegisterInfo_Click(object sender, EventArgs e)
    {
      toolTip.SetToolTip(this.pbRegisterInfo, ResourceHelper.GetLocalizedText("RegisterTooltip"));
    }

    /// <summary>
    /// Same guard and action as lbChangeCode_LinkClicked, reached from the button.
    /// </summary>
    private void btnChangeCode_Click(object sender, EventArgs e)
    {
      if (GlobalContext.VpnControl.IsOpenVPNActive)
      {
        MessageBox.Show(Language.VpnActiveCodeChange, "VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Question);
        return;
      }
      RunScepWizard();
    }

    /// <summary>
    /// Shared by the four read-only profile boxes: each is enabled while it has text and disabled
    /// when empty.
    /// </summary>
    private void tb_TextChanged(object sender, EventArgs e)
    {
      TextBox textBox = sender as TextBox;
      if (textBox.Text != "")
      {
        textBox.Enabled = true;
        return;
      }
      textBox.Enabled = false;
    }

    /// <summary>
    /// Acts on the choice made in the method dialog: rerun the certificate wizard, or store a new
    /// authentication type and refresh.
    /// </summary>
    private void btnChangeMethod_Click(object sender, EventArgs e)
    {
      AuthModeDlg authModeDlg = new AuthModeDlg();
      authModeDlg.ShowDialog();

      switch (authModeDlg.Selection)
      {
        case AuthModeSelection.ChangeAc:
          RunScepWizard();
          break;

        // The two branches refresh in opposite order: smartcard resets the main dialog's language
        // before UpdateUi, software certificate after it.
        case AuthModeSelection.ChangedToSc:
        {
          this.log.Info("Changed authentication mode to smartcard");
          SettingsManager sm = new SettingsManager("", "");
          sm.SetAuthenticationType(AuthenticationType.Smartcard);
          GlobalContext.MainDialog.ResetLanguage();
          UpdateUi();
          break;
        }

        case AuthModeSelection.ChangedToAc:
        {
          this.log.Info("Changed authentication mode to software certificate");
          SettingsManager sm = new SettingsManager("", "");
          sm.SetAuthenticationType(AuthenticationType.SoftwareCertificate);
          UpdateUi();
          GlobalContext.MainDialog.ResetLanguage();
          break;
        }

        default:
          break;
      }
    }

    /// <summary>
    /// Chooses the wizard type from IsTelsarelClient. In either case a wizard that ends at
    /// ScepStep.Success reloads the certificate, stops WWH and starts it again four seconds later
    /// on a background thread.
    /// </summary>
    private void RunScepWizard()
    {
      if (!GlobalContext.IsTelsarelClient())
      {
        BlxScepWizard blxScepWizard = new BlxScepWizard();
        blxScepWizard.ShowDialog();
        // Only a wizard that reached the Success step refreshes the certificate and restarts WWH.
        // Any earlier exit leaves everything as it was.
        if (blxScepWizard.CurrentStep == ScepStep.Success)
        {
          CertificateHelper.Update();
          GlobalContext.VpnControl.StopWWH();
          // The new thread runs DelayedWWHStart, whose sleep keeps the restart off the UI thread.
          System.Threading.Thread startThread = new System.Threading.Thread(new System.Threading.ThreadStart(DelayedWWHStart));
          startThread.Start();
        }
      }
      else
      {
        UlinkScepWizard ulinkScepWizard = new UlinkScepWizard();
        ulinkScepWizard.ShowDialog();
        if (ulinkScepWizard.CurrentStep == ScepStep.Success)
        {
          CertificateHelper.Update();
          GlobalContext.VpnControl.StopWWH();
          System.Threading.Thread startThread = new System.Threading.Thread(new System.Threading.ThreadStart(DelayedWWHStart));
          startThread.Start();
        }
      }
    }

    /// <summary>
    /// Opens the PIN change dialog; after a successful change the stored PIN for the common name is
    /// replaced with an empty string, and the main dialog and this page are refreshed.
    /// </summary>
    private void lbChangePin_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      InitNextGenSc initNextGenSc = new InitNextGenSc { Mode = InitNextGenDlgMode.Change };
      initNextGenSc.ShowDialog();
      if (initNextGenSc.PinChanged)
      {
        // With the stored PIN now empty, the next UpdateUi evaluates IsPinAvailable afresh for
        // this common name.
        PinCryptoHelper.SavePin(GlobalContext.CertificateCommonName, "");
        GlobalContext.MainDialog.ResetLanguage();
        UpdateUi();
      }
    }

    /// <summary>
    /// Uses Click rather than CheckedChanged, so the prompt appears only on user clicks and not
    /// when LoadSettings sets the checkbox; lblSettingsChanged stays hidden here.
    /// </summary>
    private void cbAutostart_Click(object sender, EventArgs e)
    {
      this.btnSave.Visible = true;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Disposes the designer container, which owns the timer and tooltip created in
      // InitializeComponent.
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigControl));
      this.groupProxy = new System.Windows.Forms.GroupBox();
      this.lblUseProxy = new System.Windows.Forms.Label();
      this.cbUseProxy = new System.Windows.Forms.CheckBox();
      this.cbxAuthMethod = new System.Windows.Forms.ComboBox();
      this.lblPort = new System.Windows.Forms.Label();
      this.lblPassword = new System.Windows.Forms.Label();
      this.lblIPAddr = new System.Windows.Forms.Label();
      this.tbPassword = new System.Windows.Forms.TextBox();
      this.tbPortProxy = new System.Windows.Forms.TextBox();
      this.lblMethod = new System.Windows.Forms.Label();
      this.tbIPProxy = new System.Windows.Forms.TextBox();
      this.lblUserName = new System.Windows.Forms.Label();
      this.tbUserName = new System.Windows.Forms.TextBox();
      this.btnSave = new System.Windows.Forms.Button();
      this.gbLanguage = new System.Windows.Forms.GroupBox();
      this.cbAutostart = new System.Windows.Forms.CheckBox();
      this.lblAutostart = new System.Windows.Forms.Label();
      this.lblLanguage = new System.Windows.Forms.Label();
      this.cbLanguage = new System.Windows.Forms.ComboBox();
      this.rbProfile = new System.Windows.Forms.GroupBox();
      this.lbChangePin = new System.Windows.Forms.LinkLabel();
      this.btnChangeCode = new System.Windows.Forms.Button();
      this.pbRegisterInfo = new System.Windows.Forms.PictureBox();
      this.tbCertificateValue = new System.Windows.Forms.TextBox();
      this.lbEnterPIN = new System.Windows.Forms.LinkLabel();
      this.tbPortalName = new System.Windows.Forms.TextBox();
      this.lblPortalName = new System.Windows.Forms.Label();
      this.tbLoginNameValue = new System.Windows.Forms.TextBox();
      this.tbCustomerValue = new System.Windows.Forms.TextBox();
      this.lblCertificate = new System.Windows.Forms.Label();
      this.lblAuthStatus = new System.Windows.Forms.Label();
      this.lblAuthValue = new System.Windows.Forms.Label();
      this.lblPortalLogin = new System.Windows.Forms.Label();
      this.lblCustomer = new System.Windows.Forms.Label();
      this.btnChangeMethod = new System.Windows.Forms.Button();
      this.updateTimer = new System.Windows.Forms.Timer(this.components);
      this.lblSettingsChanged = new System.Windows.Forms.Label();
      this.toolTip = new System.Windows.Forms.ToolTip(this.components);
      this.gbMethod = new System.Windows.Forms.GroupBox();
      this.pbInfoMethod = new System.Windows.Forms.PictureBox();
      this.lblCurMethodVal = new System.Windows.Forms.Label();
      this.lblCurMethod = new System.Windows.Forms.Label();
      this.groupProxy.SuspendLayout();
      this.gbLanguage.SuspendLayout();
      this.rbProfile.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pbRegisterInfo)).BeginInit();
      this.gbMethod.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pbInfoMethod)).BeginInit();
      this.SuspendLayout();
      // 
      // groupProxy
      // 
      this.groupProxy.BackColor = System.Drawing.Color.White;
      this.groupProxy.Controls.Add(this.lblUseProxy);
      this.groupProxy.Controls.Add(this.cbUseProxy);
      this.groupProxy.Controls.Add(this.cbxAuthMethod);
      this.groupProxy.Controls.Add(this.lblPort);
      this.groupProxy.Controls.Add(this.lblPassword);
      this.groupProxy.Controls.Add(this.lblIPAddr);
      this.groupProxy.Controls.Add(this.tbPassword);
      this.groupProxy.Controls.Add(this.tbPortProxy);
      this.groupProxy.Controls.Add(this.lblMethod);
      this.groupProxy.Controls.Add(this.tbIPProxy);
      this.groupProxy.Controls.Add(this.lblUserName);
      this.groupProxy.Controls.Add(this.tbUserName);
      resources.ApplyResources(this.groupProxy, "groupProxy");
      this.groupProxy.Name = "groupProxy";
      this.groupProxy.TabStop = false;
      // 
      // lblUseProxy
      // 
      resources.ApplyResources(this.lblUseProxy, "lblUseProxy");
      this.lblUseProxy.Name = "lblUseProxy";
      // 
      // cbUseProxy
      // 
      resources.ApplyResources(this.cbUseProxy, "cbUseProxy");
      this.cbUseProxy.Name = "cbUseProxy";
      this.cbUseProxy.UseVisualStyleBackColor = true;
      this.cbUseProxy.CheckedChanged += new System.EventHandler(this.cbUseProxy_CheckedChanged);
      // 
      // cbxAuthMethod
      // 
      this.cbxAuthMethod.BackColor = System.Drawing.Color.White;
      this.cbxAuthMethod.FormattingEnabled = true;
      this.cbxAuthMethod.Items.AddRange(new object[] {
            resources.GetString("cbxAuthMethod.Items"),
            resources.GetString("cbxAuthMethod.Items1"),
            resources.GetString("cbxAuthMethod.Items2")});
      resources.ApplyResources(this.cbxAuthMethod, "cbxAuthMethod");
      this.cbxAuthMethod.Name = "cbxAuthMethod";
      this.cbxAuthMethod.SelectedValueChanged += new System.EventHandler(this.cbxAuthMethod_SelectedValueChanged);
      // 
      // lblPort
      // 
      resources.ApplyResources(this.lblPort, "lblPort");
      this.lblPort.BackColor = System.Drawing.Color.White;
      this.lblPort.Name = "lblPort";
      // 
      // lblPassword
      // 
      resources.ApplyResources(this.lblPassword, "lblPassword");
      this.lblPassword.BackColor = System.Drawing.Color.White;
      this.lblPassword.Name = "lblPassword";
      // 
      // lblIPAddr
      // 
      resources.ApplyResources(this.lblIPAddr, "lblIPAddr");
      this.lblIPAddr.BackColor = System.Drawing.Color.White;
      this.lblIPAddr.Name = "lblIPAddr";
      // 
      // tbPassword
      // 
      this.tbPassword.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbPassword, "tbPassword");
      this.tbPassword.Name = "tbPassword";
      this.tbPassword.TextChanged += new System.EventHandler(this.tbPassword_TextChanged);
      // 
      // tbPortProxy
      // 
      this.tbPortProxy.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbPortProxy, "tbPortProxy");
      this.tbPortProxy.Name = "tbPortProxy";
      this.tbPortProxy.TextChanged += new System.EventHandler(this.tbPortProxy_TextChanged);
      // 
      // lblMethod
      // 
      resources.ApplyResources(this.lblMethod, "lblMethod");
      this.lblMethod.BackColor = System.Drawing.Color.White;
      this.lblMethod.Name = "lblMethod";
      // 
      // tbIPProxy
      // 
      this.tbIPProxy.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbIPProxy, "tbIPProxy");
      this.tbIPProxy.Name = "tbIPProxy";
      this.tbIPProxy.TextChanged += new System.EventHandler(this.tbIPProxy_TextChanged);
      // 
      // lblUserName
      // 
      resources.ApplyResources(this.lblUserName, "lblUserName");
      this.lblUserName.BackColor = System.Drawing.Color.White;
      this.lblUserName.Name = "lblUserName";
      // 
      // tbUserName
      // 
      this.tbUserName.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbUserName, "tbUserName");
      this.tbUserName.Name = "tbUserName";
      this.tbUserName.TextChanged += new System.EventHandler(this.tbUserName_TextChanged);
      // 
      // btnSave
      // 
      this.btnSave.BackColor = System.Drawing.Color.Black;
      resources.ApplyResources(this.btnSave, "btnSave");
      this.btnSave.ForeColor = System.Drawing.Color.White;
      this.btnSave.Name = "btnSave";
      this.btnSave.UseVisualStyleBackColor = false;
      this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
      // 
      // gbLanguage
      // 
      this.gbLanguage.Controls.Add(this.cbAutostart);
      this.gbLanguage.Controls.Add(this.lblAutostart);
      this.gbLanguage.Controls.Add(this.lblLanguage);
      this.gbLanguage.Controls.Add(this.cbLanguage);
      resources.ApplyResources(this.gbLanguage, "gbLanguage");
      this.gbLanguage.Name = "gbLanguage";
      this.gbLanguage.TabStop = false;
      // 
      // cbAutostart
      // 
      resources.ApplyResources(this.cbAutostart, "cbAutostart");
      this.cbAutostart.Name = "cbAutostart";
      this.cbAutostart.UseVisualStyleBackColor = true;
      this.cbAutostart.Click += new System.EventHandler(this.cbAutostart_Click);
      // 
      // lblAutostart
      // 
      resources.ApplyResources(this.lblAutostart, "lblAutostart");
      this.lblAutostart.Name = "lblAutostart";
      // 
      // lblLanguage
      // 
      resources.ApplyResources(this.lblLanguage, "lblLanguage");
      this.lblLanguage.Name = "lblLanguage";
      // 
      // cbLanguage
      // 
      this.cbLanguage.FormattingEnabled = true;
      this.cbLanguage.Items.AddRange(new object[] {
            resources.GetString("cbLanguage.Items"),
            resources.GetString("cbLanguage.Items1")});
      resources.ApplyResources(this.cbLanguage, "cbLanguage");
      this.cbLanguage.Name = "cbLanguage";
      this.cbLanguage.SelectedIndexChanged += new System.EventHandler(this.cbLanguage_SelectedIndexChanged);
      // 
      // rbProfile
      // 
      this.rbProfile.Controls.Add(this.lbChangePin);
      this.rbProfile.Controls.Add(this.btnChangeCode);
      this.rbProfile.Controls.Add(this.pbRegisterInfo);
      this.rbProfile.Controls.Add(this.tbCertificateValue);
      this.rbProfile.Controls.Add(this.lbEnterPIN);
      this.rbProfile.Controls.Add(this.tbPortalName);
      this.rbProfile.Controls.Add(this.lblPortalName);
      this.rbProfile.Controls.Add(this.tbLoginNameValue);
      this.rbProfile.Controls.Add(this.tbCustomerValue);
      this.rbProfile.Controls.Add(this.lblCertificate);
      this.rbProfile.Controls.Add(this.lblAuthStatus);
      this.rbProfile.Controls.Add(this.lblAuthValue);
      this.rbProfile.Controls.Add(this.lblPortalLogin);
      this.rbProfile.Controls.Add(this.lblCustomer);
      resources.ApplyResources(this.rbProfile, "rbProfile");
      this.rbProfile.Name = "rbProfile";
      this.rbProfile.TabStop = false;
      // 
      // lbChangePin
      // 
      this.lbChangePin.ActiveLinkColor = System.Drawing.Color.Black;
      resources.ApplyResources(this.lbChangePin, "lbChangePin");
      this.lbChangePin.LinkColor = System.Drawing.Color.FromArgb(1, 175, 221);
      this.lbChangePin.Name = "lbChangePin";
      this.lbChangePin.TabStop = true;
      this.lbChangePin.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbChangePin_LinkClicked);
      // 
      // btnChangeCode
      // 
      this.btnChangeCode.BackColor = System.Drawing.Color.Black;
      resources.ApplyResources(this.btnChangeCode, "btnChangeCode");
      this.btnChangeCode.ForeColor = System.Drawing.Color.White;
      this.btnChangeCode.Name = "btnChangeCode";
      this.btnChangeCode.UseVisualStyleBackColor = false;
      this.btnChangeCode.Click += new System.EventHandler(this.btnChangeCode_Click);
      // 
      // pbRegisterInfo
      // 
      resources.ApplyResources(this.pbRegisterInfo, "pbRegisterInfo");
      this.pbRegisterInfo.Name = "pbRegisterInfo";
      this.pbRegisterInfo.TabStop = false;
      this.pbRegisterInfo.Click += new System.EventHandler(this.pbRegisterInfo_Click);
      // 
      // tbCertificateValue
      // 
      this.tbCertificateValue.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbCertificateValue, "tbCertificateValue");
      this.tbCertificateValue.Name = "tbCertificateValue";
      this.tbCertificateValue.ReadOnly = true;
      this.tbCertificateValue.TextChanged += new System.EventHandler(this.tb_TextChanged);
      // 
      // lbEnterPIN
      // 
      this.lbEnterPIN.ActiveLinkColor = System.Drawing.Color.Black;
      resources.ApplyResources(this.lbEnterPIN, "lbEnterPIN");
      this.lbEnterPIN.Name = "lbEnterPIN";
      this.lbEnterPIN.TabStop = true;
      this.lbEnterPIN.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbEnterPIN_LinkClicked);
      // 
      // tbPortalName
      // 
      this.tbPortalName.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbPortalName, "tbPortalName");
      this.tbPortalName.Name = "tbPortalName";
      this.tbPortalName.ReadOnly = true;
      this.tbPortalName.TextChanged += new System.EventHandler(this.tb_TextChanged);
      // 
      // lblPortalName
      // 
      resources.ApplyResources(this.lblPortalName, "lblPortalName");
      this.lblPortalName.Name = "lblPortalName";
      // 
      // tbLoginNameValue
      // 
      this.tbLoginNameValue.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbLoginNameValue, "tbLoginNameValue");
      this.tbLoginNameValue.Name = "tbLoginNameValue";
      this.tbLoginNameValue.ReadOnly = true;
      this.tbLoginNameValue.TextChanged += new System.EventHandler(this.tb_TextChanged);
      // 
      // tbCustomerValue
      // 
      this.tbCustomerValue.BackColor = System.Drawing.Color.White;
      resources.ApplyResources(this.tbCustomerValue, "tbCustomerValue");
      this.tbCustomerValue.Name = "tbCustomerValue";
      this.tbCustomerValue.ReadOnly = true;
      this.tbCustomerValue.TextChanged += new System.EventHandler(this.tb_TextChanged);
      // 
      // lblCertificate
      // 
      resources.ApplyResources(this.lblCertificate, "lblCertificate");
      this.lblCertificate.Name = "lblCertificate";
      // 
      // lblAuthStatus
      // 
      resources.ApplyResources(this.lblAuthStatus, "lblAuthStatus");
      this.lblAuthStatus.Name = "lblAuthStatus";
      // 
      // lblAuthValue
      // 
      resources.ApplyResources(this.lblAuthValue, "lblAuthValue");
      this.lblAuthValue.Name = "lblAuthValue";
      // 
      // lblPortalLogin
      // 
      resources.ApplyResources(this.lblPortalLogin, "lblPortalLogin");
      this.lblPortalLogin.Name = "lblPortalLogin";
      // 
      // lblCustomer
      // 
      resources.ApplyResources(this.lblCustomer, "lblCustomer");
      this.lblCustomer.Name = "lblCustomer";
      // 
      // btnChangeMethod
      // 
      this.btnChangeMethod.BackColor = System.Drawing.Color.Black;
      resources.ApplyResources(this.btnChangeMethod, "btnChangeMethod");
      this.btnChangeMethod.ForeColor = System.Drawing.Color.White;
      this.btnChangeMethod.Name = "btnChangeMethod";
      this.btnChangeMethod.UseVisualStyleBackColor = false;
      this.btnChangeMethod.Click += new System.EventHandler(this.btnChangeMethod_Click);
      // 
      // updateTimer
      // 
      this.updateTimer.Interval = 1000;
      this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
      // 
      // lblSettingsChanged
      // 
      resources.ApplyResources(this.lblSettingsChanged, "lblSettingsChanged");
      this.lblSettingsChanged.ForeColor = System.Drawing.Color.Red;
      this.lblSettingsChanged.Name = "lblSettingsChanged";
      // 
      // toolTip
      // 
      this.toolTip.AutoPopDelay = 30000;
      this.toolTip.InitialDelay = 500;
      this.toolTip.ReshowDelay = 100;
      // 
      // gbMethod
      // 
      this.gbMethod.Controls.Add(this.pbInfoMethod);
      this.gbMethod.Controls.Add(this.lblCurMethodVal);
      this.gbMethod.Controls.Add(this.lblCurMethod);
      this.gbMethod.Controls.Add(this.btnChangeMethod);
      resources.ApplyResources(this.gbMethod, "gbMethod");
      this.gbMethod.Name = "gbMethod";
      this.gbMethod.TabStop = false;
      // 
      // pbInfoMethod
      // 
      resources.ApplyResources(this.pbInfoMethod, "pbInfoMethod");
      this.pbInfoMethod.Name = "pbInfoMethod";
      this.pbInfoMethod.TabStop = false;
      // 
      // lblCurMethodVal
      // 
      resources.ApplyResources(this.lblCurMethodVal, "lblCurMethodVal");
      this.lblCurMethodVal.Name = "lblCurMethodVal";
      // 
      // lblCurMethod
      // 
      resources.ApplyResources(this.lblCurMethod, "lblCurMethod");
      this.lblCurMethod.Name = "lblCurMethod";
      // 
      // ConfigControl
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.BackColor = System.Drawing.Color.White;
      this.Controls.Add(this.gbMethod);
      this.Controls.Add(this.lblSettingsChanged);
      this.Controls.Add(this.rbProfile);
      this.Controls.Add(this.gbLanguage);
      this.Controls.Add(this.btnSave);
      this.Controls.Add(this.groupProxy);
      this.Name = "ConfigControl";
      this.Load += new System.EventHandler(this.ConfigControl_Load);
      this.groupProxy.ResumeLayout(false);
      this.groupProxy.PerformLayout();
      this.gbLanguage.ResumeLayout(false);
      this.gbLanguage.PerformLayout();
      this.rbProfile.ResumeLayout(false);
      this.rbProfile.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pbRegisterInfo)).EndInit();
      this.gbMethod.ResumeLayout(false);
      this.gbMethod.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pbInfoMethod)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
