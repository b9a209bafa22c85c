/*
 * Tests the WWH client against a per-test server process from stubs/wwh/server and against a
 * Python server that breaks off its answer. It also unit-checks pinning, the response parser, ack
 * payloads and server rotation. Each WWHTests instance copies the stub data into its own temporary
 * directory, picks a free port, starts the server and waits for its log; Dispose kills the server
 * and deletes the directory. MakeCert builds certificates with openssl through bash. Until polls a
 * condition for up to ten seconds, the wait every asynchronous check uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using JALVIVIK.VPNClient;
using JALVIVIK.WWH.Client;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// The WWH client (007) against the WWH server's stand-in (stubs/wwh/server), each test with its
    /// own server on a free port and a copy of the stand-in's data.
    /// </summary>
    public class WWHTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own data copy, outbox and
        /// log.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "wwh-" + Guid.NewGuid().ToString("N"));
        private readonly int port;
        private readonly Process server;

        public WWHTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            foreach (var file in Directory.GetFiles(Path.Combine(Stubs(), "wwh", "data")))
                File.Copy(file, Path.Combine(dir, "data", Path.GetFileName(file)));
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo(Path.Combine(Stubs(), "wwh", "server"),
                $"--port {port} --data {dir}/data --outbox {dir}/outbox --log {dir}/wwh.log --sdel 30 --cdel 1")
                { UseShellExecute = false });
            // The server writes wwh.log once started; if it has not appeared after Until's poll,
            // construction fails.
            Assert.True(Until(() => File.Exists(Path.Combine(dir, "wwh.log"))));
        }

        public void Dispose()
        {
            // Some tests kill the server themselves, so Kill is only tried while it still runs.
            if (!server.HasExited) server.Kill();
            Directory.Delete(dir, true);
        }

        internal static string Stubs([CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source)), "stubs");
        }

        internal static bool Until(Func<bool> done)
        {
            // At most 100 checks 100 ms apart, about ten seconds; done is evaluated once more
            // after the loop so the result reflects the final state.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>
        /// Makes dir/c.pem and dir/c.p12 (password t) for cn, signed by the stand-in SUB CA, or by
        /// a CA of its own (dir/ca.pem) when foreignCa.
        /// </summary>
        internal static X509Certificate2 MakeCert(string dir, string cn, bool foreignCa)
        {
            string ca = foreignCa ? $"{dir}/ca" : Path.Combine(Stubs(), "pki", "subca");
            // ca is a path without extension: .pem and .key are appended, either the stubs SUB CA
            // or a self-signed CN=Foreign CA made in dir. The key and request come from
            // stubs/bin/openssl.exe; signing and export use openssl from PATH, writing c.p12 with
            // password t in SHA1/3DES.
            string script = "set -e; cd " + dir + ";" +
                (foreignCa ? "openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=Foreign -keyout ca.key -out ca.pem;" : "") +
                $"{Stubs()}/bin/openssl.exe req -new -newkey rsa:2048 -nodes -subj /CN={cn} -keyout c.key -out c.csr;" +
                $"openssl x509 -req -in c.csr -CA {ca}.pem -CAkey {ca}.key -CAserial serial -CAcreateserial -out c.pem;" +
                "openssl pkcs12 -export -in c.pem -inkey c.key -out c.p12 -passout pass:t -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1";
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + script + "\"") { UseShellExecute = false, RedirectStandardError = true });
            // stderr is drained before WaitForExit so openssl's output cannot fill the pipe; with
            // set -e a failing step stops the script and opening c.p12 then throws.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return new X509Certificate2(Path.Combine(dir, "c.p12"), "t");
        }

        private string Log => File.ReadAllText(Path.Combine(dir, "wwh.log"));

        private WWHClient Client()
        {
            // Each client gets a fresh DEMOUSER0001 certificate, null for the second argument and
            // one server URI on this test's port.
            return new WWHClient(MakeCert(dir, "DEMOUSER0001", false), null,
                new List<Uri> { new Uri($"https://localhost:{port}/default.aspx") });
        }

        // Each status subscriber hears Online. Stopped while a heartbeat is held and started again, the
        // heartbeat goes on past its first client delay.
        [Fact]
        public void Heartbeat_ComesOnline_CarriesAPushedCallAndItsAnswer_GoesOfflineWhenServerStops()
        {
            var client = Client();
            int online = 0;
            // One handler subscribed twice, so each Online transition adds 2: online reaches 2
            // after the first start and 4 after the restart.
            WWHStatusChangedEventHandler onOnline = arg => { if (arg.NewStatus == WWHStatus.Online) Interlocked.Increment(ref online); };
            client.SubscribeWWHStatusChangedEvent(onOnline);
            client.SubscribeWWHStatusChangedEvent(onOnline);
            WWHFunctionEventArg call = null;
            client.SubscribeWWHFunctionCallbackEvent(arg =>
            {
                call = arg;
                return new JsonRpcFunctionResponse("[{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"7\"}]", arg.Key, arg.Action);
            });
            client.StartHeartbeat();
            try
            {
                Assert.True(Until(() => online == 2 && Log.Contains("acknowledged cdel")));
                // Waits two seconds, longer than the --cdel 1 the server was started with, before
                // stopping and restarting.
                Thread.Sleep(2000);
                client.StopHeartbeat();
                client.StartHeartbeat();
                Assert.True(Until(() => online == 4));
                // The server pushes this file from its outbox; its id 7 matches the canned answer
                // the callback returns.
                File.WriteAllText(Path.Combine(dir, "outbox", "c.json"), "{\"method\":\"showmessage\",\"params\":{\"message\":\"hi\"},\"id\":\"7\"}");

                Assert.True(Until(() => Log.Contains("answer of DEMOUSER0001 to jsonrpc: [{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"7\"}]")));
                Assert.Equal("call", call.Action);
                Assert.Equal("jsonrpc", call.Key);
                // The call arrives as a JSON array, so the method is read from element 0.
                Assert.Equal("showmessage", JArray.Parse(call.Parameter)[0]["method"].ToString());

                // Killing the server mid-run must bring the client to Offline; finally stops the
                // heartbeat either way.
                server.Kill();
                Assert.True(Until(() => client.Status == WWHStatus.Offline));
            }
            finally
            {
                client.StopHeartbeat();
            }
        }

        [Fact]
        public void PushFunctions_AnswerFromAndChangeTheServerData()
        {
            var client = Client();

            Assert.Equal(WWHERROR.OK, client.GetUserInfo(out UserInfoResponse user));
            Assert.Equal("demo.user", user.Login);
            Assert.Equal(1, user.VmCnt);
            Assert.Contains("\"port\": \"44394\"", client.GetVpnServerList());
            // Extending VM 1 by 120 leaves duration 180 in the copied vms.json, so it began at 60;
            // deleting it twice gives CALL_ERROR, and the user's VM count drops from 1 to 0.
            Assert.Equal(WWHERROR.OK, client.ExtendVm(1, 120));
            Assert.Contains("\"duration\": 180", File.ReadAllText(Path.Combine(dir, "data", "vms.json")));
            Assert.Equal(WWHERROR.OK, client.DeleteVm(1));
            Assert.Equal(WWHERROR.CALL_ERROR, client.DeleteVm(1));
            Assert.Equal(WWHERROR.OK, client.GetUserInfo(out user));
            Assert.Equal(0, user.VmCnt);
        }

        // A server that takes the login and resets the connection in the middle of its answer's body.
        private const string BrokenServer = @"import socket, ssl, struct, sys, time
pki = sys.argv[1]
open('chain.pem', 'w').write(open(pki + '/wwhserver.pem').read() + open(pki + '/subca.pem').read())
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain('chain.pem', pki + '/wwhserver.key')
listener = socket.create_server(('127.0.0.1', 0))
print(listener.getsockname()[1], flush=True)
while True:
    conn = context.wrap_socket(listener.accept()[0], server_side=True)
    request = b''
    while b'\r\n\r\n' not in request:
        request += conn.recv(4096)
    conn.sendall(b'HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n[{')
    time.sleep(0.5)
    conn.setsockopt(socket.SOL_SOCKET, socket.SO_LINGER, struct.pack('ii', 1, 0))
    conn.close()
";

        [Fact]
        public void Login_ToAServerThatBreaksOffItsAnswer_Fails()
        {
            // The Python server prints its chosen port as its first stdout line, read below for
            // the URI. It announces 100 bytes of body, sends two, then closes with SO_LINGER zero
            // so the connection is reset.
            File.WriteAllText(Path.Combine(dir, "broken.py"), BrokenServer);
            var broken = Process.Start(new ProcessStartInfo("python3", $"broken.py {Stubs()}/pki")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir });
            var client = new WWHClient(MakeCert(dir, "DEMOUSER0001", false), null,
                new List<Uri> { new Uri($"https://localhost:{broken.StandardOutput.ReadLine()}/default.aspx") });
            client.StartHeartbeat();
            try
            {
                // A body cut short by a reset must show up as CONNECT_FAILED within Until's ten
                // seconds.
                Assert.True(Until(() => client.CurrentError == WWHERROR.CONNECT_FAILED));
            }
            finally
            {
                client.StopHeartbeat();
                // The Python server loops forever, so it is killed here.
                broken.Kill();
            }
        }

        // ExtendVmDialog calls HeartbeatClient on the UI thread: the WinForms SynchronizationContext is set and
        // no message loop runs while the call waits. It still answers within the server delay.
        [Fact]
        public void HeartbeatClientCall_FromABlockedUiThread_Answers()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 cert = null;
            // Each value the test overwrites is read first so finally can write it back.
            RegistryKey machine = Registry.LocalMachine.CreateSubKey(@"Software\MELLARA\Client");
            RegistryKey user = Registry.CurrentUser.CreateSubKey(@"Software\velretro\blx");
            object keptServer = machine.GetValue("WWHServer"), keptCn = user.GetValue("CurrentCN");
            var settings = new SettingsManager("", "");
            AuthenticationType keptType = settings.GetAuthenticationType();
            machine.SetValue("WWHServer", $"https://localhost:{port}/default.aspx");
            user.SetValue("CurrentCN", "DEMOUSER0001");
            settings.SetAuthenticationType(AuthenticationType.SoftwareCertificate);
            var heartbeat = new HeartbeatClient();
            try
            {
                cert = MakeCert(dir, "DEMOUSER0001", false);
                // certmgr imports the key from c.p12 into My; the certificate object is then added
                // to the same store.
                Process.Start(new ProcessStartInfo("certmgr", $"-importKey -c -p t My {dir}/c.p12") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
                store.Add(cert);
                heartbeat.StartWWH();
                WWHERROR result = WWHERROR.CALL_ERROR;
                var ui = new Thread(() =>
                {
                    // No message loop runs on this thread, so anything posted to this context
                    // while ExtendVm waits is never processed; the call has to finish without it.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    result = heartbeat.ExtendVm(1, 60);
                });
                ui.Start();
                // A call that blocks on the context fails this ten-second join instead of hanging
                // the run.
                Assert.True(ui.Join(10000));
                Assert.Equal(WWHERROR.OK, result);
                Assert.Contains("extendVm by DEMOUSER0001", Log);
            }
            finally
            {
                machine.SetValue("WWHServer", keptServer);
                if (keptCn == null) user.DeleteValue("CurrentCN", false);
                else user.SetValue("CurrentCN", keptCn);
                // A saved type of AuthenticationType.Unkown is not written back.
                if (keptType != AuthenticationType.Unkown) settings.SetAuthenticationType(keptType);
                if (cert != null) store.Remove(cert);
                store.Close();
                heartbeat.StopWWH();
            }
        }
    }

    /// <summary>
    /// The rules the WWH client rests on: the certificate pinning, the response parser, the ack payload
    /// and the server rotation.
    /// </summary>
    public class WWHRuleTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SSLVerification_PassesOnlyAServerChainedToThePinnedCas(bool pinned)
        {
            var pki = Path.Combine(WWHTests.Stubs(), "pki");
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wwh-" + Guid.NewGuid().ToString("N"))).FullName;
            // ExtraStore supplies the intermediate to the chain; in the unpinned case it holds
            // only the foreign self-signed CA.
            var chain = new X509Chain();
            X509Certificate2 cert = new X509Certificate2(Path.Combine(pki, "wwhserver.pem"));
            chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(Path.Combine(pki, "subca.pem")));
            if (!pinned)
            {
                cert = WWHTests.MakeCert(dir, "localhost", foreignCa: true);
                chain.ChainPolicy.ExtraStore.Clear();
                chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(Path.Combine(dir, "ca.pem")));
            }
            // The certificates are already loaded, so the directory can go before validation.
            Directory.Delete(dir, true);
            SSLVerification.allowSSLIntercept = false; // an engine built with a proxy elsewhere sets it
            // With SslPolicyErrors.None the result rests only on whether the chain reaches a
            // pinned CA.
            Assert.Equal(pinned, SSLVerification.ValidateRemoteCertificate(null, cert, chain, System.Net.Security.SslPolicyErrors.None));
        }

        [Theory]
        [InlineData("", 0)]
        [InlineData("not json", 0)]
        [InlineData("[{\"action\":\"param\",\"key\":\"sdel\",\"values\":[\"30\"],\"val1\":\"[1]\"},{\"values\":[[1]]},{}]", 1)]
        public void ResponseParser_KeepsTheEntriesParsedBeforeAFault(string response, int count)
        {
            // Empty and non-JSON input give no entries. In the third case the first object parses,
            // while the second, whose values holds an array, is a fault. Only the first entry
            // comes back.
            var entries = new WWHResponseParser().ParseResponse(response);

            Assert.Equal(count, entries.Count);
            // val1 surfaces as Parameter and the first of values as Values[0].
            Assert.All(entries, e => Assert.Equal(("param", "sdel", "30", "[1]"), (e.Action, e.Key, e.Values[0], e.Parameter)));
        }

        private class AckProbe : JsonRpcAckCommand
        {
            public AckProbe(List<JsonRpcFunctionResponse> responses) : base(null, responses) { }
            /// <summary>
            /// Exposes clientResponse, which the payload check reads after construction alone.
            /// </summary>
            public string Payload => clientResponse;
        }

        [Fact]
        public void JsonRpcAck_SkipsMissingAnswersAndEmbedsEachResultAsAString()
        {
            // The nulls stand for missing answers and are skipped, so four inputs give two
            // entries. The first result holds backslashes and quotes and must round-trip unchanged
            // as an embedded string.
            var ack = new AckProbe(new List<JsonRpcFunctionResponse>
                { null, new JsonRpcFunctionResponse("[{\"result\": \"C:\\\\x \\\"1\\\"\"}]", "jsonrpc", "call"), null,
                  new JsonRpcFunctionResponse("[]", "jsonrpc", "call") });

            var entries = JArray.Parse(ack.Payload);
            Assert.Equal(2, entries.Count);
            Assert.Equal("[{\"result\": \"C:\\\\x \\\"1\\\"\"}]", entries[0]["result"].ToString());
            Assert.Equal("call", entries[1]["action"].ToString());
        }

        [Fact]
        public void SessionContext_RotatesThroughTheServerList()
        {
            var servers = new List<Uri> { new Uri("https://a/"), new Uri("https://b/"), new Uri("https://c/") };
            var context = new SessionContext(null, null, servers);
            // Starting at a, three NextServer calls step through b and c and wrap back to a.
            var seen = new List<string> { context.CurrentServer.Host };
            for (int i = 0; i < 3; i++)
            {
                context.NextServer();
                seen.Add(context.CurrentServer.Host);
            }
            Assert.Equal(new[] { "a", "b", "c", "a" }, seen);
        }
    }
}
