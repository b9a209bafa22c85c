namespace JALVIVIK.SCEP.GUI
{
    using System;
    using System.Windows.Forms;
    using System.Threading;

    /// <summary>
    /// Wizard form for SCEP.
    /// </summary>
    public partial class BlxScepWizard : Form, IScepWizard
    {
        private log4net.ILog log = log4net.LogManager.GetLogger(typeof(BlxScepWizard));

        private ScepStep currentStep;
        private ScepManager scepManager;
        private Thread scepThread;
        /// <summary>
        /// Written by the request thread before it reports success, then read by SetCommonName when
        /// the Success step is drawn.
        /// </summary>
        private string commonName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepWizard"/> class.
        /// </summary>
        public BlxScepWizard()
        {
            // init & update gui
            this.InitializeComponent();
            this.InitScepManager();

            this.UpdateUi();

            // Set after the first UpdateUi; the setup control's UpdateNextButton is only called
            // while on the Setup step.
            this.blxScepSetupControl.ScepWizard = this;
        }

        /// <summary>
        /// Initializes the SCEP manager (between GUI and API).
        /// </summary>
        private void InitScepManager()
        {
            var pathToCryptoLibs = string.Empty;
            var urlToScepServer = string.Empty;

            // 64Bit == 8Byte * 8Bit = 64Bit
            if (IntPtr.Size == 8)
            {
                // IntPtr.Size is 8 only in a 64-bit process, which must read the 32-bit registry
                // view explicitly through WOW6432Node. A non-string value makes the cast throw.
                pathToCryptoLibs = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\velretro\\openvpn", "SCEPPath", null);
                urlToScepServer = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\velretro\\blx", "ScepURL", null);
            }
            else
            {
                // A 32-bit process uses the plain path; on 64-bit Windows it is redirected to the
                // same 32-bit view.
                pathToCryptoLibs = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\velretro\\openvpn", "SCEPPath", null);
                urlToScepServer = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\velretro\\blx", "ScepURL", null);
            }

            // GetValue returns null when the key or value is absent, and null concatenates as
            // empty. For example, SCEPPath "C:\Tools" gives "C:\Tools\sscep.exe", and a missing
            // value gives "\sscep.exe".
            var sscepPath = pathToCryptoLibs + "\\sscep.exe";
            var openSslPath = pathToCryptoLibs + "\\openssl.exe";

            this.scepManager = new ScepManager(urlToScepServer, sscepPath, openSslPath);
        }

        /// <summary>
        /// Updates the wizard's GUI according to current step.
        /// </summary>
        private void UpdateUi()
        {
            // hide all contols of the wizard
            this.blxScepErrorControl.Visible = false;
            // Every step control is hidden first so exactly one is visible after the switch.
            this.blxScepRequestControl.Visible = false;
            this.blxScepSetupControl.Visible = false;
            this.blxScepSuccessControl.Visible = false;
            this.blxScepWelcomeControl.Visible = false;

            // disable navigation buttons, because every step has its own perspective to navigate
            this.btnBack.Enabled = false;
            this.btnNext.Enabled = false;

            // on the last step, the Close-Button is displayed instead of cancel
            this.btnCancel.Visible = true;
            this.btnClose.Visible = false;

            switch (this.currentStep)
            {
                case ScepStep.Welcome:
                    this.blxScepWelcomeControl.Visible = true;
                    this.btnBack.Enabled = false;
                    this.btnNext.Enabled = true;
                    break;
                case ScepStep.Setup:
                    this.blxScepSetupControl.Visible = true;
                    this.btnBack.Enabled = true;
                    this.btnNext.Enabled = false;
                    // Called after Next was disabled above, so any enabling done by the setup
                    // control is not overwritten.
                    this.blxScepSetupControl.UpdateNextButton();
                    break;
                case ScepStep.Request:
                    this.blxScepRequestControl.Visible = true;
                    this.btnBack.Enabled = false;
                    this.btnNext.Enabled = false;
                    break;
                case ScepStep.Error:
                    this.blxScepErrorControl.Visible = true;
                    this.btnBack.Enabled = true;
                    this.btnNext.Enabled = false;
                    break;
                case ScepStep.Success:
                    this.blxScepSuccessControl.Visible = true;
                    this.btnBack.Enabled = false;
                    this.btnNext.Enabled = false;
                    this.btnCancel.Visible = false;
                    this.btnClose.Visible = true;
                    // The chosen name is stored each time the Success step is drawn, always on the
                    // UI thread.
                    this.SetCommonName();
                    break;
            }
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            switch (this.currentStep)
            {
                case ScepStep.Setup:
                    this.currentStep = ScepStep.Welcome;
                    break;
                case ScepStep.Request:
                    this.currentStep = ScepStep.Setup;
                    break;
                case ScepStep.Error:
                    this.currentStep = ScepStep.Setup;
                    break;
            }

            this.UpdateUi();
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            switch (this.currentStep)
            {
                case ScepStep.Welcome:
                    this.currentStep = ScepStep.Setup;
                    break;
                case ScepStep.Setup:
                    // The name must be exactly 12 characters. Otherwise the wizard stays on Setup
                    // and the setup control shows its error.
                    if (this.blxScepSetupControl.CommonName.Length != 12)
                    {
                        this.blxScepSetupControl.ShowError();
                        break;
                    }

                    // The request runs on a separate thread so the form keeps responding. That
                    // thread sets Error or Success and redraws through Invoke, so Request is set
                    // before it starts.
                    this.currentStep = ScepStep.Request;
                    this.scepThread = new Thread(this.RequestCertificate);
                    this.scepThread.Start();
                    break;
                case ScepStep.Request:
                    this.currentStep = ScepStep.Success;
                    break;
                case ScepStep.Error:
                    this.blxScepErrorControl.Visible = true;
                    break;
                case ScepStep.Success:
                    break;
            }

            this.UpdateUi();
        }

        /// <summary>
        /// Aborts a still running request before closing. Any exception from Abort is swallowed so
        /// the form always closes.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (this.scepThread != null)
            {
                if (this.scepThread.IsAlive)
                {
                    try
                    {
                        this.scepThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            this.Close();
        }

        /// <summary>
        /// Starts a seperate thread for backgound tasks e.g. SCEP request.
        /// </summary>
        private void StartScepThread()
        {
        }

        /// <summary>
        /// Stops the seperate thread which is responsible for the background tasks.
        /// </summary>
        private void StopScepThread()
        {
        }

        /// <summary>
        /// Requests a certificate from a SCEP server, by using the saved data of the GUI.
        /// </summary>
        private void RequestCertificate()
        {
            // speichert die daten
            this.commonName = this.blxScepSetupControl.CommonName;

            // Any status other than ScepStatus.OK ends on the Error step, from which Back returns
            // to Setup.
            if (this.scepManager.RequestCertificate(this.commonName) != ScepStatus.OK)
            {
                this.currentStep = ScepStep.Error;
            }
            else
            {
                this.currentStep = ScepStep.Success;
            }

            // for gui thread safety; a form closed meanwhile has no window left to redraw
            try
            {
                this.Invoke(new Action(() => this.UpdateUi()));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Part of IScepWizard so a step control holding the wizard reference can toggle Next.
        /// UpdateUi resets it on every redraw.
        /// </summary>
        public void EnableNextBtn(bool status)
        {
            this.btnNext.Enabled = status;
        }

        public void EnableBackBtn(bool status)
        {
            this.btnBack.Enabled = status;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public ScepStep CurrentStep
        {
            get { return this.currentStep; }
        }

        /// <summary>
        /// Stores the requested name as CurrentCN under HKCU\Software\velretro\blx, creating the key
        /// when absent. Failures are only logged and never reach the user.
        /// </summary>
        private void SetCommonName()
        {
            Microsoft.Win32.RegistryKey registryKey = null;
            try
            {
                registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\velretro\\blx", true);
                if (registryKey == null)
                {
                    registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\velretro\\blx");
                    // CreateSubKey can return null; the name is then not stored.
                    if (registryKey == null)
                    {
                        this.log.Error("Key is null!");
                        return;
                    }
                }

                registryKey.SetValue("CurrentCN", this.commonName);
                registryKey.Close();
            }
            catch (Exception ex)
            {
                this.log.ErrorFormat("Exception while setting common name in registry {0}!", ex.Message);
            }
        }
    }
}
