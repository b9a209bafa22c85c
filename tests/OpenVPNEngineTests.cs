/*
 * Starts VPNEngine against a loopback TcpListener on a free port and watches its state, its error
 * and status events, its log and the processes it spawns. Each instance opens its own listener and
 * temp log file, and Dispose stops the engine and listener and deletes the log, so every test
 * starts fresh. Handlers append to the lists under locks, since callbacks may come from other
 * threads. Waits poll with timeouts instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using JALVIVIK.VPN.Client;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// VPNEngine with the OpenVPN stand-in (stubs/bin/openvpn.exe); a TcpListener on 127.0.0.1 is
    /// the VPN server.
    /// </summary>
    public class OpenVPNEngineTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back through ServerPort once the
        /// constructor has started the listener.
        /// </summary>
        readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// GetTempFileName creates an empty file with a unique name, and that name also identifies
        /// this test's process in /proc.
        /// </summary>
        readonly string logFile = Path.GetTempFileName();
        readonly List<ErrorType> errors = new List<ErrorType>();
        readonly List<VpnConnectionState> states = new List<VpnConnectionState>();
        VPNEngine engine;

        public OpenVPNEngineTests() { server.Start(); }

        public void Dispose()
        {
            engine?.StopVPN();
            server.Stop();
            File.Delete(logFile);
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path, so the stubs
        /// directory is found next to the sources, not the build output.
        /// </summary>
        static string Stubs([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "stubs")) + "/";

        VpnSessionContext Context(int port) => new VpnSessionContext
        {
            CurrentServer = new VPNServer("127.0.0.1", "", port.ToString(), "tcp", "", "", "test"),
            NetworkAdapter = "TAP-Win-VPN",
            OpenVPNPath = Stubs() + "bin/",
            CAFile = Stubs() + "pki/ca-chain.pem",
            TlsAuthKeyFile = Stubs() + "pki/tlsauth.key",
            Certificate = new X509Certificate2(Stubs() + "pki/ra1.pem"),
            LogFile = logFile,
            Verbose = "3",
        };

        int ServerPort => ((IPEndPoint)server.LocalEndpoint).Port;

        void Start(VpnSessionContext context)
        {
            engine = new VPNEngine(context);
            // Handlers are subscribed before StartVPN so events raised during start are recorded.
            engine.SubscribeErrorCallbackEvent(e => { lock (errors) errors.Add(e.Error); });
            engine.SubscribeVpnStatusChangedEvent(a => { lock (states) states.Add(a.NewStatus); });
            engine.StartVPN();
        }

        bool WaitForState(VpnConnectionState state, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms until the state matches or time runs out, then compares once more
            // so a late match still counts.
            while (engine.CurrentState.State != state && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(50);
            return engine.CurrentState.State == state;
        }

        // The stand-in's process: the one whose command line names this test's log file.
        int[] OpenVPNProcesses() =>
            Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit))
                .Where(p => { try { return File.ReadAllText("/proc/" + p + "/cmdline").Contains(logFile); } catch { return false; } })
                .Select(int.Parse).ToArray();

        [Fact]
        public void StartVPN_ReachesConnectedWithClientIp()
        {
            Start(Context(ServerPort));

            Assert.True(WaitForState(VpnConnectionState.CONNECTED));
            Assert.Equal("10.8.0.2", engine.CurrentState.ClientIp);
            Assert.Equal("127.0.0.1", engine.CurrentState.ServerIp);
            Assert.Equal(VpnError.OK, engine.GetLastError());
            Assert.Contains(VpnConnectionState.CONNECTED_WAIT_BC, states);
            Assert.Contains("Initialization Sequence Completed", engine.OpenVPNLog);
            Assert.Empty(errors);
        }

        [Fact]
        public void StopVPN_EndsTheProcess()
        {
            Start(Context(ServerPort));
            Assert.True(WaitForState(VpnConnectionState.CONNECTED));
            Assert.Single(OpenVPNProcesses());

            engine.StopVPN();

            // Both checks run with no wait, so StopVPN must return only after the state is EXITED
            // and the process is gone.
            Assert.Equal(VpnConnectionState.EXITED, engine.CurrentState.State);
            Assert.Empty(OpenVPNProcesses());
            Assert.Contains("SIGTERM", engine.OpenVPNLog);
            Assert.Empty(errors);
        }

        [Fact]
        public void OpenVPNEndingByItself_RaisesOpenVpnExited()
        {
            Start(Context(ServerPort));
            Assert.True(WaitForState(VpnConnectionState.CONNECTED));

            Process.GetProcessById(OpenVPNProcesses().Single()).Kill();

            Assert.True(WaitForState(VpnConnectionState.EXITED));
            // The error follows the EXITED state.
            Assert.True(SpinWait.SpinUntil(() => { lock (errors) return errors.Count > 0; }, 5000));
            lock (errors) Assert.Equal(ErrorType.OpenVpnExited, Assert.Single(errors));
        }

        [Fact]
        public void ServerNotAnswering_GivesNoConnected()
        {
            int port = ServerPort;
            // Stopping the listener after reading its port leaves a port that refuses connections.
            server.Stop();
            Start(Context(port));

            var watch = Stopwatch.StartNew();
            while (engine.GetLastError() != VpnError.CONNECT_FAILED && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);

            Assert.Equal(VpnError.CONNECT_FAILED, engine.GetLastError());
            // After the failure the state stays CONNECTING; the failure shows only through
            // GetLastError.
            Assert.Equal(VpnConnectionState.CONNECTING, engine.CurrentState.State);
            Assert.DoesNotContain(VpnConnectionState.CONNECTED, states);
            Assert.Contains("failed", engine.OpenVPNLog);
        }

        [Theory]
        [InlineData(ErrorType.OpenVpnNotFound)]
        [InlineData(ErrorType.CAFileNotFound)]
        [InlineData(ErrorType.NoCertificate)]
        public void StartVPN_WithSomethingMissing_RaisesItsErrorType(ErrorType expected)
        {
            var context = Context(ServerPort);
            if (expected == ErrorType.OpenVpnNotFound) context.OpenVPNPath = Stubs() + "missing/";
            if (expected == ErrorType.CAFileNotFound) context.CAFile = Stubs() + "pki/missing.pem";
            if (expected == ErrorType.NoCertificate) context.Certificate = null;

            Start(context);

            // The error is checked right after StartVPN with no wait, and no process may have been
            // started.
            Assert.Equal(expected, Assert.Single(errors));
            Assert.Empty(OpenVPNProcesses());
        }
    }
}
