/*
 * Collects the old PIN and a new PIN typed twice, then changes the PIN on the card in
 * GlobalContext.SmartcardReader through the PC/SC API. btnOK_Click validates the fields and then
 * calls ChangePin. ChangePin establishes a context, connects, sends one change APDU, reads the
 * status word and disconnects with a card reset. Any failure leaves the dialog open with a red
 * error text.
 */
using System;
using System.Text;
using System.Windows.Forms;
using log4net;

namespace JALVIVIK.VPNClient
{
    public enum InitNextGenDlgMode
    {
        Change
    }

    /// <summary>
    /// Changes the PIN of a next-gen smartcard in the current reader (GlobalContext.SmartcardReader).
    /// The old and new PINs are checked first (length, new PIN typed twice alike); PinChanged is true
    /// only when the card took the new PIN.
    /// </summary>
    public class InitNextGenSc : Form
    {
        private ILog log = LogManager.GetLogger(typeof(InitNextGenSc));

        /// <summary>
        /// Applies to both the old and the new PIN.
        /// </summary>
        private const int MinPinLength = 6;

        private const uint SCARD_SCOPE_USER = 0x00000000;
        private const int SCARD_S_SUCCESS = 0;
        /// <summary>
        /// ISO 7816-4 CHANGE REFERENCE DATA for the card's user PIN (specific reference 0x80); the
        /// data is the old PIN followed by the new one.
        /// </summary>
        private static readonly byte[] ChangePinHeader = { 0x00, 0x24, 0x00, 0x80 };

        /// <summary>
        /// Set only in btnOK_Click after ChangePin succeeds; Cancel and the X button leave it
        /// false.
        /// </summary>
        private bool pinChanged = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblOldPin;
        private System.Windows.Forms.TextBox tbOldPin;
        private System.Windows.Forms.Label lblNewPin;
        private System.Windows.Forms.TextBox tbNewPin;
        private System.Windows.Forms.Label lblConfirmPin;
        private System.Windows.Forms.TextBox tbConfirmPin;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public InitNextGenSc()
        {
            InitializeComponent();
        }

        public InitNextGenDlgMode Mode { get; set; }

        public bool PinChanged
        {
            get { return pinChanged; }
        }

        private void InitNextGenSc_Load(object sender, EventArgs e)
        {
            this.btnOK.BackColor = GlobalContext.HighLightColor;
            this.btnCancel.BackColor = GlobalContext.HighLightColor;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. An empty old PIN shows NoPin;
        /// either PIN under six characters shows PinToShort; a confirmation mismatch shows
        /// PinNotMatch. Example: old "12345" with matching new PINs fails the length check, and an
        /// empty new PIN also fails there, before the match check is reached.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            string oldPin = this.tbOldPin.Text;
            string newPin = this.tbNewPin.Text;

            if (oldPin.Length == 0)
            {
                this.lblError.Text = Language.NoPin;
                return;
            }
            if (oldPin.Length < MinPinLength || newPin.Length < MinPinLength)
            {
                this.lblError.Text = Language.PinToShort;
                return;
            }
            if (newPin != this.tbConfirmPin.Text)
            {
                this.lblError.Text = Language.PinNotMatch;
                return;
            }

            // Clears any message left by an earlier attempt before contacting the card.
            this.lblError.Text = "";
            if (!ChangePin(oldPin, newPin))
            {
                this.lblError.Text = Language.FailedToChangePin;
                return;
            }

            pinChanged = true;
            this.Close();
        }

        /// <summary>
        /// Sends the PIN change to the card and resets the card afterwards, so the reader starts
        /// over with the new PIN. False when the card refuses or the smartcard API is missing.
        /// </summary>
        private bool ChangePin(string oldPin, string newPin)
        {
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCard = IntPtr.Zero;
            uint activeProtocol;
            try
            {
                uint lRet = WinSCard.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (lRet != SCARD_S_SUCCESS)
                {
                    log.ErrorFormat("SCardEstablishContext failed ({0:X}).", lRet);
                    return false;
                }

                // Shared access lets other applications keep using the reader. The protocol the
                // card negotiates comes back in activeProtocol and is reused for the transmit.
                lRet = WinSCard.SCardConnect(hContext, GlobalContext.SmartcardReader, (uint)WinSCard.SCardAccessMode.Shared,
                    (uint)WinSCard.SCardProtocolIdentifiers.T0orT1, out hCard, out activeProtocol);
                if (lRet != SCARD_S_SUCCESS)
                {
                    log.ErrorFormat("SCardConnect to {0} failed ({1:X}).", GlobalContext.SmartcardReader, lRet);
                    WinSCard.SCardReleaseContext(hContext);
                    return false;
                }

                // APDU layout: the header, one length byte, then the old and new PIN as ASCII. Old
                // "123456" and new "654321" give 12 PIN bytes, so apdu[4] is 12 and the APDU is 17
                // bytes long.
                byte[] pins = Encoding.ASCII.GetBytes(oldPin + newPin);
                byte[] apdu = new byte[ChangePinHeader.Length + 1 + pins.Length];
                Buffer.BlockCopy(ChangePinHeader, 0, apdu, 0, ChangePinHeader.Length);
                apdu[ChangePinHeader.Length] = (byte)pins.Length;
                Buffer.BlockCopy(pins, 0, apdu, ChangePinHeader.Length + 1, pins.Length);

                WinSCard.SCARD_IO_REQUEST ioRequest = new WinSCard.SCARD_IO_REQUEST();
                ioRequest.dwProtocol = activeProtocol;
                // 8 is the size of SCARD_IO_REQUEST, which has two 32-bit fields.
                ioRequest.cbPciLength = 8;
                // Room for 256 data bytes plus the two status bytes. responseLength goes in as the
                // buffer size and comes back as the number of bytes received.
                byte[] response = new byte[258];
                uint responseLength = (uint)response.Length;

                lRet = WinSCard.SCardTransmit(hCard, ioRequest, apdu, (uint)apdu.Length, null, response, ref responseLength);
                // Success needs both a successful transmit and the ISO 7816 status word 90 00 in
                // the last two bytes. Any other status word yields false.
                bool changed = lRet == SCARD_S_SUCCESS && responseLength >= 2
                    && response[responseLength - 2] == 0x90 && response[responseLength - 1] == 0x00;
                if (changed)
                    log.Info("Smartcard PIN changed.");
                else
                    log.ErrorFormat("Smartcard PIN change failed ({0:X}, SW {1:X2}{2:X2}).", lRet,
                        responseLength >= 2 ? response[responseLength - 2] : 0, responseLength >= 2 ? response[responseLength - 1] : 0);

                WinSCard.SCardDisconnect(hCard, (uint)WinSCard.SCardDisposition.ResetCard);
                // The card handle is released before the context it was opened in.
                WinSCard.SCardReleaseContext(hContext);
                return changed;
            }
            catch (Exception ex)
            {
                // DllNotFoundException where the smartcard API is missing: no smartcard.
                log.Error("Smartcard API not available, PIN not changed: " + ex.Message);
                // Any exception, not only a missing DLL, ends here with false.
                return false;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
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
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblOldPin = new System.Windows.Forms.Label();
            this.tbOldPin = new System.Windows.Forms.TextBox();
            this.lblNewPin = new System.Windows.Forms.Label();
            this.tbNewPin = new System.Windows.Forms.TextBox();
            this.lblConfirmPin = new System.Windows.Forms.Label();
            this.tbConfirmPin = new System.Windows.Forms.TextBox();
            this.lblError = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new System.Drawing.Point(12, 12);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(320, 30);
            this.lblInfo.Text = Language.NewScRestart;
            // 
            // lblOldPin
            // 
            this.lblOldPin.AutoSize = true;
            this.lblOldPin.Location = new System.Drawing.Point(12, 53);
            this.lblOldPin.Name = "lblOldPin";
            this.lblOldPin.Text = Language.EnterOldPin;
            // 
            // tbOldPin
            // 
            this.tbOldPin.Location = new System.Drawing.Point(150, 50);
            this.tbOldPin.Name = "tbOldPin";
            this.tbOldPin.PasswordChar = '*';
            this.tbOldPin.Size = new System.Drawing.Size(180, 20);
            this.tbOldPin.TabIndex = 0;
            // 
            // lblNewPin
            // 
            this.lblNewPin.AutoSize = true;
            this.lblNewPin.Location = new System.Drawing.Point(12, 81);
            this.lblNewPin.Name = "lblNewPin";
            this.lblNewPin.Text = "New PIN:";
            // 
            // tbNewPin
            // 
            this.tbNewPin.Location = new System.Drawing.Point(150, 78);
            this.tbNewPin.Name = "tbNewPin";
            this.tbNewPin.PasswordChar = '*';
            this.tbNewPin.Size = new System.Drawing.Size(180, 20);
            this.tbNewPin.TabIndex = 1;
            // 
            // lblConfirmPin
            // 
            this.lblConfirmPin.AutoSize = true;
            this.lblConfirmPin.Location = new System.Drawing.Point(12, 109);
            this.lblConfirmPin.Name = "lblConfirmPin";
            this.lblConfirmPin.Text = "Confirm new PIN:";
            // 
            // tbConfirmPin
            // 
            this.tbConfirmPin.Location = new System.Drawing.Point(150, 106);
            this.tbConfirmPin.Name = "tbConfirmPin";
            this.tbConfirmPin.PasswordChar = '*';
            this.tbConfirmPin.Size = new System.Drawing.Size(180, 20);
            this.tbConfirmPin.TabIndex = 2;
            // 
            // lblError
            // 
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(12, 134);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(320, 30);
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Black;
            this.btnOK.FlatAppearance.BorderSize = 0;
            this.btnOK.ForeColor = System.Drawing.Color.White;
            this.btnOK.Location = new System.Drawing.Point(122, 170);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 25);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Black;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(230, 170);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = Language.Cancel;
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // InitNextGenSc
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(344, 207);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.tbConfirmPin);
            this.Controls.Add(this.lblConfirmPin);
            this.Controls.Add(this.tbNewPin);
            this.Controls.Add(this.lblNewPin);
            this.Controls.Add(this.tbOldPin);
            this.Controls.Add(this.lblOldPin);
            this.Controls.Add(this.lblInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InitNextGenSc";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PIN";
            this.Load += new System.EventHandler(this.InitNextGenSc_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
