using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using JALVIVIK.VPN.Client;
using JALVIVIK.VPNClient;
using JALVIVIK.WWH.Client;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// The calls the WWH server pushes, as the WWH engine hands them to HeartbeatClient.FunctionCallback.
    /// Needs xvfb, the seeded registry and stubs/lib; outside a private network namespace (no TAP, no routes).
    /// </summary>
    public class HeartbeatCallTests
    {
        private static readonly ResourceManager Texts = new ResourceManager("JALVIVIK.VPNClient.Language", typeof(MainControl).Assembly);

        // The answer as "id=result", one per answered request.
        private static string[] Call(string requests)
        {
            JsonRpcFunctionResponse response = new HeartbeatClient().FunctionCallback(new WWHFunctionEventArg("call", "jsonrpc", requests));
            return JArray.Parse(response.JsonResponse).Select(a => a["id"] + "=" + a["result"]).ToArray();
        }

        // A timer on this thread that hands the first open T to act, once.
        private static System.Windows.Forms.Timer OnOpen<T>(Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (form != null) { timer.Stop(); act(form); }
            };
            timer.Start();
            return timer;
        }

        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        // connectvpn follows RemoteVpnEnable (0 refuse, 1 obey, 2 ask); disconnectvpn and reconnectvpn answer 1,
        // reconnectvpn connecting when no VPN runs. A connect shows on the page, then fails at the TAP check.
        [Theory]
        [InlineData("connectvpn", 0, null, "2", false)]
        [InlineData("connectvpn", 1, null, "1", true)]
        [InlineData("connectvpn", 2, "btnNo", "2", false)]
        [InlineData("connectvpn", 2, "btnYes", "1", true)]
        [InlineData("disconnectvpn", 1, null, "1", false)]
        [InlineData("reconnectvpn", 0, null, "1", true)]
        public void VpnCalls_FollowRemoteVpnEnable(string method, int remoteVpnEnable, string answer, string result, bool connects)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\AWCP\\Client");
            object kept = key.GetValue("RemoteVpnEnable");
            new SettingsManager("", "").SetRemoteVpnEnabled(remoteVpnEnable);
            GlobalContext.VpnEngine = null;
            MainControl page = new MainControl();
            GlobalContext.VpnControl = page;
            try
            {
                bool asked = false;
                using (OnOpen<AskForVpnDialog>(d => { asked = true; if (answer == null) d.Close(); else Find<Button>(d, answer).PerformClick(); }))
                    Assert.Equal(new[] { "5=" + result }, Call("[{\"method\":\"" + method + "\",\"id\":\"5\"}]"));
                Assert.Equal(answer != null, asked);
                Assert.Equal(connects, Find<Label>(page, "lblState").Text == Texts.GetString("Connecting"));
                if (connects)
                {
                    ClientError error = null;
                    for (int i = 0; i < 150 && error == null; i++, Thread.Sleep(100))
                        error = ClientErrorHandler.GetCurrentError();
                    Assert.Equal(Texts.GetString("TapInstallFailed"), error?.Message);
                    ClientErrorHandler.ResetError(ClientErrorType.Tap);
                }
            }
            finally
            {
                GlobalContext.VpnControl = null;
                page.Dispose();
                if (kept == null) key.DeleteValue("RemoteVpnEnable", false);
                else key.SetValue("RemoteVpnEnable", kept, RegistryValueKind.DWord);
                key.Close();
            }
        }

        // Each request of one call is answered by its id: SetVmCnt stores the count, startxremote without a port
        // answers -1, and one with ip and port answers 0 and starts the slave, which connects there.
        [Fact]
        public void VmCountAndXRemote_AnswerEachId()
        {
            int kept = GlobalContext.VmCount;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.Equal(new[] { "1=0", "2=-1", "3=0" }, Call("[{\"method\":\"SetVmCnt\",\"id\":\"1\",\"params\":{\"count\":\"4\"}},"
                    + "{\"method\":\"startxremote\",\"id\":\"2\",\"params\":{\"ip\":\"127.0.0.1\"}},"
                    + "{\"method\":\"startxremote\",\"id\":\"3\",\"params\":{\"ip\":\"127.0.0.1\",\"port\":\"" + port + "\",\"iPerfPort\":\"1\"}}]"));
                Assert.Equal(4, GlobalContext.VmCount);
                Assert.True(listener.AcceptTcpClientAsync().Wait(15000));
            }
            finally
            {
                listener.Stop();
                GlobalContext.VmCount = kept;
            }
        }

        // addroute answers Routing.SetRoute's status: without the route service the classic route client is
        // asked, which refuses (5) outside a private network namespace.
        [Fact]
        public void AddRoute_AnswersTheRouteStatus()
        {
            GlobalContext.VpnSessionContext = new VpnSessionContext { NetworkAdapter = "TAP-Win-VPN" };
            GlobalContext.VpnEngine = new VPNEngine(GlobalContext.VpnSessionContext);
            try
            {
                Assert.Equal(new[] { "9=5" }, Call("[{\"method\":\"addroute\",\"id\":\"9\",\"params\":"
                    + "{\"network\":\"198.51.100.0\",\"subnet\":\"255.255.255.0\",\"gateway\":\"10.8.0.1\"}}]"));
            }
            finally { GlobalContext.VpnEngine = null; GlobalContext.VpnSessionContext = null; }
        }

        // showmessage shows the text on its own thread; ShowVmMessage opens the extension dialog over the
        // client's window, also for less than a minute to add. Both answer 0 at once.
        [Fact]
        public void Messages_OpenTheirDialogs()
        {
            DlgVPNClient window = new DlgVPNClient(false);
            try
            {
                window.Show();
                string vm = null;
                using (OnOpen<ExtendVmDialog>(d => { vm = Find<Label>(d, "lblVmValue").Text; d.Close(); }))
                {
                    Assert.Equal(new[] { "1=0", "2=0" }, Call("[{\"method\":\"showmessage\",\"id\":\"1\",\"params\":{\"message\":\"hello\"}},"
                        + "{\"method\":\"ShowVmMessage\",\"id\":\"2\",\"params\":{\"vmName\":\"vm7\",\"deviceName\":\"router\",\"vmId\":7,\"maxAddDuration\":30}}]"));
                    for (int i = 0; i < 100 && vm == null; i++, Thread.Sleep(50))
                        Application.DoEvents();
                }
                Form box = null;
                for (int i = 0; i < 100 && box == null; i++, Thread.Sleep(50))
                    box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                box?.Invoke(new MethodInvoker(box.Close));
                Assert.NotNull(box);
                Assert.Equal("vm7", vm);
            }
            finally
            {
                GlobalContext.VpnControl.StopWWH();
                window.Dispose();
            }
        }
    }
}
