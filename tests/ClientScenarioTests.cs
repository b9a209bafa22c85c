/*
 * Runs the script below in a private network namespace and checks the log it prints. The script
 * makes and imports a client certificate for DEMOUSER0001, seeds the registry with
 * AuthenticationType 2 and RemoteVpnEnable 1, and starts the WWH server and then the client under
 * xvfb. It pushes connectvpn and, only once the client logs CONNECTED, disconnectvpn, then prints
 * the WWH and client logs.
 */
using System;
using System.IO;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// The client as the program joins it: a user with a software certificate, the WWH server's stand-in
    /// pushing connectvpn and disconnectvpn, OpenVPN's stand-in reaching the VPN server, all inside one
    /// private network namespace (stubs/netns) with a throwaway HOME (Mono's HKCU, cert and key store).
    /// </summary>
    public class ClientScenarioTests
    {
        // $PORT: the VPN server port that the WWH server lists once its VPN server listens on 44394.
        const string Script = @"R=$PWD; W=$(mktemp -d); export HOME=$W TMPDIR=$W MONO_IOMAP=all LD_LIBRARY_PATH=$R/stubs/lib; cd $W; cp -r $R/stubs/wwh/data .
$R/stubs/bin/openssl.exe req -new -newkey rsa:2048 -nodes -subj /CN=DEMOUSER0001 -keyout c.key -out c.csr 2>/dev/null
openssl x509 -req -in c.csr -CA $R/stubs/pki/subca.pem -CAkey $R/stubs/pki/subca.key -CAcreateserial -CAserial s -out c.cer 2>/dev/null
openssl pkcs12 -export -in c.cer -inkey c.key -out c.p12 -passout pass:t -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -importKey -c -p t My c.p12 >/dev/null; certmgr -add -c My c.cer >/dev/null
reg() { mkdir -p .mono/registry/CurrentUser/software/$1; echo ""<values>$2</values>"" > .mono/registry/CurrentUser/software/$1/values.xml; }
reg velretro/blx '<value name=""CurrentCN"" type=""string"">DEMOUSER0001</value>'
reg awcp/client '<value name=""AuthenticationType"" type=""int"">2</value><value name=""RemoteVpnEnable"" type=""int"">1</value>'
w4() { for i in $(seq 30); do grep -q -e ""$2"" $1 2>/dev/null && return; sleep 0.5; done; echo ""TIMEOUT $2""; }
call() { echo ""{\""jsonrpc\"":\""2.0\"",\""method\"":\""$1\"",\""params\"":{},\""id\"":\""$2\""}"" > out/$2.json; w4 wwh.log ""answer .* \""id\"": \""$2\""""; }
ovpn() { grep -o 'runs as process [0-9]*' $L | grep -o '[0-9]*$'; }
L=.local/share/Temp/JALVIVIK.VPNClient.log
$R/stubs/wwh/server --data data --outbox out --log wwh.log --sdel 2 --cdel 0 >/dev/null & S=$!
trap 'kill $S $(ovpn) 2>/dev/null; pkill -P $C mono; wait; cd /; rm -rf $W' EXIT
w4 wwh.log 'WWH server on'; sed -i s/44394/$PORT/ data/servers.json
xvfb-run -a mono $CLIENT & C=$!
w4 $L 'VPN servers from the web handler'
call connectvpn 1
w4 $L '-> CONNECTED$\|OpenVPN reconnecting'
if grep -q -e '-> CONNECTED$' $L; then
  sleep 1; call disconnectvpn 2; w4 $L '-> EXITED$'
  sleep 1; kill -0 $(ovpn) 2>/dev/null && echo 'openvpn left running'
fi
cat wwh.log $L";

        /// <summary>
        /// The script reads PORT and CLIENT, naming them after the environment variables it uses;
        /// CLIENT is the client executable beside the test assembly.
        /// </summary>
        static string Run(int port)
        {
            // PORT replaces 44394 in data/servers.json, so passing 44394 leaves the listed port
            // unchanged.
            return TapManagerTests.InNetns(Script, ("PORT", port.ToString()),
                ("CLIENT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALVIVIK.VPNClient.exe")));
        }

        [Fact]
        public void ServerPushedConnectAndDisconnect_ReachTheVpnServerAndEndOpenVPN()
        {
            string output = Run(44394);
            // Id 1 is the connectvpn call, and result "1" means the client obeyed, as
            // RemoteVpnEnable 1 requires.
            Assert.Contains("answer of DEMOUSER0001 to jsonrpc: [{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"1\"}]", output);
            Assert.Contains("VPN server 44394: connection from 127.0.0.1", output);
            Assert.Contains("MainControl - VPN state CONNECTED_WAIT_BC -> CONNECTED", output);
            // These lines can only appear if CONNECTED was reached, because disconnectvpn is sent
            // only then.
            Assert.Contains("MainControl - VPN state CONNECTED -> EXITING", output);
            Assert.Contains("MainControl - VPN state EXITING -> EXITED", output);
            // The script prints this when the OpenVPN process is still alive one second after
            // EXITED.
            Assert.DoesNotContain("openvpn left running", output);
            // Each w4 wait polls 30 times at 0.5 s, so this appears after 15 s without its
            // pattern.
            Assert.DoesNotContain("TIMEOUT", output);
        }
    }
}
