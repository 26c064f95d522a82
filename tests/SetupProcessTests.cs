/*
 * Tests SetupProcess in two ways: argument lines from Create are run against SetupHelper.exe in
 * the test's base directory, and TryRecover is called on a temporary package folder. Each test
 * instance gets its own temp folder, whose name contains a space, and Dispose deletes it. The
 * first test reuses one cancel file, present for the first run and deleted before the second. The
 * second test checks TryRecover with no update folder and then with one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using DarkwatchDarkerEdition;
using Xunit;

namespace DarkwatchDarkerEdition.Tests {
    public class SetupProcessTests : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "Setup Process " + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        // Runs the helper the way Launcher.Run does: stderr drained, stdout read as JSON lines.
        private static int Run(ProcessStartInfo info, List<Dictionary<string, object>> lines) {
            using (var process = new Process { StartInfo = info }) {
                process.Start();
                // Stderr is drained in the background while stdout is read line by line, so a full
                // error pipe cannot stall the helper.
                var stderr = process.StandardError.ReadToEndAsync();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lines.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line));
                process.WaitForExit();
                stderr.Wait();
                return process.ExitCode;
            }
        }

        [Fact]
        public void DiagnosticsSwitchReachesTheHelperAndACancelFileStopsIt() {
            string package = AppDomain.CurrentDomain.BaseDirectory;
            string root = Path.Combine(folder, "Game Data");
            string marker = Path.Combine(root, ".diagnostic-logging");
            Directory.CreateDirectory(root);
            string cancelFile = Path.Combine(root, ".cancel-test");
            File.WriteAllText(cancelFile, "cancel");
            var cancelled = new List<Dictionary<string, object>>();
            // The cancel file already exists, so the first Step in Perform throws before the
            // marker is touched. Main then writes an error line with cancelled set to true and
            // returns 1.
            Assert.Equal(1, Run(SetupProcess.Create(package, root, "--set-diagnostics", "on", cancelFile), cancelled));
            Assert.Contains(cancelled, item => Equals(item["event"], "error") && Equals(item["cancelled"], true));
            Assert.False(File.Exists(marker));

            File.Delete(cancelFile);
            var lines = new List<Dictionary<string, object>>();
            Assert.Equal(0, Run(SetupProcess.Create(package, root, "--set-diagnostics", "on", cancelFile), lines));
            Assert.True(File.Exists(marker));
            // Finish writes the status line after the result, so it is the last line.
            var status = lines[lines.Count - 1];
            Assert.Equal("status", status["event"]);
            Assert.Equal(true, status["diagnostic_logging"]);
        }

        [Fact]
        public void TryRecoverAppliesAStagedReleaseOnlyWhenOneIsStaged() {
            string package = folder;
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "SetupHelper.exe"), "current");
            Assert.False(SetupProcess.TryRecover(package));
            Assert.Equal("current", File.ReadAllText(Path.Combine(package, "SetupHelper.exe")));

            Directory.CreateDirectory(Path.Combine(package, "update"));
            File.WriteAllText(Path.Combine(package, "update", "SetupHelper.exe"), "staged");
            // An existing .old copy is deleted first so the current file can take its name. The
            // expected result is that "older" is lost and "current" becomes the .old copy.
            File.WriteAllText(Path.Combine(package, "SetupHelper.exe.old"), "older");
            Assert.True(SetupProcess.TryRecover(package));
            Assert.Equal("staged", File.ReadAllText(Path.Combine(package, "SetupHelper.exe")));
            Assert.Equal("current", File.ReadAllText(Path.Combine(package, "SetupHelper.exe.old")));
            Assert.False(Directory.Exists(Path.Combine(package, "update")));
        }
    }
}
