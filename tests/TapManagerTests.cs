/*
 * Runs TapRepair.exe under mono inside a fresh private network namespace from stubs/netns, so TAP
 * devices made with ip tuntap exist only for one test. The registry files are reseeded by
 * stubs/seed-registry before each run. InNetns feeds a bash script on standard input with stderr
 * merged into stdout. The tests then assert on that text: which messages appear, how often, and
 * what ip -o link and the registry file show afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// TapRepair's modes, each run as the tool runs them (TapRepair.exe -> TapManager) on real TAP devices
    /// that the driver tools' stand-ins make, all inside one private network namespace per test (stubs/netns).
    /// </summary>
    public class TapManagerTests
    {
        /// <summary>
        /// The compiler supplies this file's path; two GetDirectoryName calls give the project root
        /// that holds stubs.
        /// </summary>
        static string Root([CallerFilePath] string file = "") => Path.GetDirectoryName(Path.GetDirectoryName(file));

        /// <summary>
        /// Runs the bash script in a new private network namespace, with env added to its environment;
        /// $TR runs TapRepair.exe. Returns all output.
        /// </summary>
        internal static string InNetns(string script, params (string Name, string Value)[] env)
        {
            // Reseeding before every script keeps a registry value one test edits from carrying
            // into the next.
            Process.Start(Path.Combine(Root(), "stubs/seed-registry")).WaitForExit();
            var psi = new ProcessStartInfo(Path.Combine(Root(), "stubs/netns"), "bash -s")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Root()
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Each TapRepair run is cut off after 60 seconds by timeout, so one hung run cannot
            // hold the whole script open.
            psi.EnvironmentVariables["TR"] = "timeout 60 mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TapRepair.exe");
            foreach (var (name, value) in env)
                psi.EnvironmentVariables[name] = value;
            using (var p = Process.Start(psi))
            {
                // exec 2>&1 sends the script's errors into stdout, the only stream redirected;
                // closing stdin ends bash -s after the script.
                p.StandardInput.Write("exec 2>&1\n" + script + "\n");
                p.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from stalling the
                // child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Escaping makes dots and brackets in text count literally; overlapping occurrences are
        /// not counted.
        /// </summary>
        static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        [Fact]
        public void Repair_InstallsAndNamesTheAdapter_ThenCheckFindsIt()
        {
            string output = InNetns("$TR; $TR -check; echo ==repair; $TR -repair; echo ==check; $TR -check; ip -o link");
            // Three parts: the bare run and first check, the repair, and the final check with the
            // link list.
            string[] parts = output.Split(new[] { "==repair", "==check" }, StringSplitOptions.None);
            Assert.Contains("Please use -check to look for errors", parts[0]);
            Assert.Contains("No adapter found!", parts[0]);
            Assert.Contains("insttap exit code: True", parts[1]);
            Assert.Contains("newname=\"TAP-Win-VPN\"", parts[1]);
            Assert.EndsWith("Found adapter is ok!", parts[1].Trim());
            Assert.Contains("Found adapter is ok!", parts[2]);
            Assert.Contains(": TAP-Win-VPN:", parts[2]);
        }

        // The rename to TapName is stored as CurrentTapName, also when an earlier repair had stored " #2".
        [Theory]
        [InlineData("TAP-Win-VPN")]
        [InlineData("TAP-Win-VPN #2")]
        public void Repair_RenamesAnExistingAdapter_NotAnExcludedOne(string currentTapName)
        {
            // Rewrites the stored CurrentTapName, then adds one adapter with an excluded name and
            // one other TAP-Win adapter; the repair must rename TAP-Win-old to TAP-Win-VPN instead
            // of installing, and leave TAP-WinAzure alone.
            string output = InNetns("sed -i '/CurrentTapName/s/>TAP-Win-VPN</>" + currentTapName + "</' /etc/mono/registry/LocalMachine/software/wow6432node/awcp/client/values.xml; "
                + "ip tuntap add dev TAP-WinAzure mode tap; ip tuntap add dev TAP-Win-old mode tap; timeout 20 $TR -repair; ip -o link; "
                + "cat /etc/mono/registry/LocalMachine/software/wow6432node/awcp/client/values.xml");
            Assert.DoesNotContain("Installing new tap adapter", output);
            Assert.Contains("Found adapter is ok!", output);
            Assert.Contains(": TAP-Win-VPN:", output);
            Assert.Contains(": TAP-WinAzure:", output);
            Assert.DoesNotContain("TAP-Win-old:", output);
            Assert.Matches("\"CurrentTapName\"\\s+type=\"string\">TAP-Win-VPN<", output);
        }

        [Theory]
        [InlineData("-cleanup", 1)]    // only the adapter with the current name
        [InlineData("-cleanupall", 2)] // every adapter but the excluded names
        public void Cleanup_ReachesRemovalForTheAdaptersItsRulePicks(string mode, int removals)
        {
            // With these five adapters, -cleanup reaches removal once and -cleanupall twice; each
            // removal then stops at the missing hardware id, so both messages count the same.
            string output = InNetns("for n in TAP-Win-VPN TAP-Win0 TAP-WinAzure TAP-WinEcatcher TAP-WinMbDialup; do ip tuntap add dev $n mode tap; done; $TR " + mode);
            Assert.Equal(removals, Count(output, "Removing tap adapter..."));
            Assert.Equal(removals, Count(output, "No hardware id found!"));
        }

        [Fact]
        public void Repair_WithoutTheTools_FailsToInstall()
        {
            // A new mount namespace hides stubs/bin under an empty tmpfs, so the driver tools are
            // gone for this one run only.
            string output = InNetns("unshare -m bash -c 'mount -t tmpfs none stubs/bin && $TR -repair'");
            Assert.EndsWith("Install failed: Cannot find the specified file", output.Trim());
        }
    }
}
