/*
 * Tests the authentication-mode dialog, the per-name PIN store, the PIN-change dialog and the
 * network helper through their public members and named child controls. Dialogs are shown without
 * blocking, their buttons are clicked in code, and the results are read from the form afterwards.
 * Tests that change stored settings or PINs put the earlier state back in finally blocks.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using JALVIVIK.VPNClient;
using JALVIVIK.VPNClient.Smartcard;
using Microsoft.Win32;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// The authentication method, the smartcard PINs and the pushed-call helpers.
    /// Needs a display (xvfb) for the dialogs and the seeded registry (stubs/seed-registry).
    /// </summary>
    public class AuthTests
    {
        /// <summary>
        /// Expected error texts are looked up by resource key, so the assertions follow the culture
        /// the resources resolve to.
        /// </summary>
        private static readonly ResourceManager Texts = new ResourceManager("JALVIVIK.VPNClient.Language", typeof(AuthModeDlg).Assembly);

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches all nested controls; Single throws if the name is missing or appears twice,
            // which fails the test early.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// The dialog offers the switch to the other method; ConfigControl stores the choice with
        /// SettingsManager, and the next dialog starts from the new method.
        /// </summary>
        [Fact]
        public void MethodSwitch_ToSmartcardAndBack()
        {
            SettingsManager sm = new SettingsManager("", "");
            // Kept so the finally block can restore the user's method; Unkown means none was set,
            // and then nothing is restored.
            AuthenticationType before = sm.GetAuthenticationType();
            try
            {
                sm.SetAuthenticationType(AuthenticationType.SoftwareCertificate);
                // The same button gives ChangedToSc from software certificate and ChangedToAc from
                // smartcard, and the test writes the new method itself between the two dialogs.
                Assert.Equal(AuthModeSelection.ChangedToSc, Choose("btnSwitch"));
                sm.SetAuthenticationType(AuthenticationType.Smartcard);
                Assert.False(GlobalContext.UseSoftwareCertificate());

                Assert.Equal(AuthModeSelection.ChangedToAc, Choose("btnSwitch"));
                sm.SetAuthenticationType(AuthenticationType.SoftwareCertificate);
                Assert.True(GlobalContext.UseSoftwareCertificate());

                Assert.Equal(AuthModeSelection.ChangeAc, Choose("btnChangeAc"));
                Assert.Equal(AuthModeSelection.Nothing, Choose("btnCancel"));
            }
            finally
            {
                if (before != AuthenticationType.Unkown)
                    sm.SetAuthenticationType(before);
            }
        }

        private static AuthModeSelection Choose(string button)
        {
            // A new dialog for each click picks up the method stored just before; Show rather than
            // ShowDialog keeps the call from blocking.
            using (AuthModeDlg dlg = new AuthModeDlg())
            {
                dlg.Show();
                Find<Button>(dlg, button).PerformClick();
                return dlg.Selection;
            }
        }

        [Fact]
        public void PinStore_KeepsPinProtectedPerCommonName()
        {
            // A GUID-based name keeps runs from colliding with each other or with real stored
            // PINs.
            string cn = "AuthTests " + Guid.NewGuid().ToString("N");
            try
            {
                PinCryptoHelper.SavePin(cn, "4711pin");
                Assert.True(new PinCryptoHelper().IsPinAvailable(cn));
                // A leading space still finds the PIN while an extra trailing character does not.
                Assert.True(new PinCryptoHelper().IsPinAvailable(" " + cn));
                Assert.False(new PinCryptoHelper().IsPinAvailable(cn + "x"));
                Assert.True(PinCryptoHelper.CheckIfPinsExists());

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\AWCP\Client\Smartcard"))
                {
                    byte[] stored = (byte[])key.GetValue(cn);
                    // Decoding the bytes both as ASCII and as UTF-16 catches the PIN stored as
                    // plain text in either encoding.
                    string raw = Encoding.ASCII.GetString(stored) + Encoding.Unicode.GetString(stored);
                    Assert.DoesNotContain("4711pin", raw);
                }

                // After a PIN change ConfigControl clears the stored PIN.
                PinCryptoHelper.SavePin(cn, "");
                Assert.False(new PinCryptoHelper().IsPinAvailable(cn));
            }
            finally
            {
                // Opened writable for the delete; the null check and throwOnMissing false keep
                // cleanup quiet if the key or value is absent.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\AWCP\Client\Smartcard", true))
                    key?.DeleteValue(cn, false);
            }
        }

        /// <summary>
        /// Short or unmatched PINs never reach the card; good ones reach it, and without a smartcard
        /// the change fails and PinChanged stays false.
        /// </summary>
        [Theory]
        [InlineData("123456", "123", "123", "PinToShort")]
        [InlineData("123456", "654321", "654322", "PinNotMatch")]
        [InlineData("123456", "654321", "654321", "FailedToChangePin")]
        public void ChangePin_ChecksPinsBeforeTheCard(string oldPin, string newPin, string confirm, string error)
        {
            using (InitNextGenSc dlg = new InitNextGenSc { Mode = InitNextGenDlgMode.Change })
            {
                dlg.Show();
                Find<TextBox>(dlg, "tbOldPin").Text = oldPin;
                Find<TextBox>(dlg, "tbNewPin").Text = newPin;
                Find<TextBox>(dlg, "tbConfirmPin").Text = confirm;
                Find<Button>(dlg, "btnOK").PerformClick();
                // Each row is checked against the resource text for its own key, so it shows which
                // check stopped the change.
                Assert.Equal(Texts.GetString(error), Find<Label>(dlg, "lblError").Text);
                Assert.False(dlg.PinChanged);
            }
        }

        [Fact]
        public void NetworkHelper_FindsAdapterAndConflicts()
        {
            // Takes the first adapter that is up, is not loopback and has an IPv4 address; First
            // throws if the machine has none.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(a =>
                a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && a.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork));
            IPAddress own = adapter.GetIPProperties().UnicastAddresses.First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            // The first two bytes of this address, followed by two zeros under a /16 mask,
            // describe a network that always contains the address.
            byte[] b = own.GetAddressBytes();

            // A matching name and address give the adapter's IPv4 interface index; a wrong address
            // or an unknown name gives 0.
            Assert.Equal(adapter.GetIPProperties().GetIPv4Properties().Index, NetworkHelper.GetTapAdapterIfIx(adapter.Name, own.ToString()));
            Assert.Equal(0, NetworkHelper.GetTapAdapterIfIx(adapter.Name, "198.51.100.7"));
            Assert.Equal(0, NetworkHelper.GetTapAdapterIfIx("no-such-adapter", own.ToString()));

            // Another adapter already holds an address in the network: conflict.
            Assert.True(NetworkHelper.CheckForRoutingConflicts(b[0] + "." + b[1] + ".0.0", "255.255.0.0"));
            // A network that no local adapter is in gives no conflict, and loopback is not
            // counted.
            Assert.False(NetworkHelper.CheckForRoutingConflicts("198.51.100.0", "255.255.255.0"));
            Assert.False(NetworkHelper.CheckForRoutingConflicts("127.0.0.0", "255.0.0.0"));
        }
    }
}
