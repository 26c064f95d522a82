using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DarkwatchDarkerEdition {
    /// <summary>
    /// Where the setup helper and its data live, how it is started, and how a launcher release
    /// that the helper staged is applied.
    /// </summary>
    public static class SetupProcess {
        /// <summary>
        /// The portable GameData folder beside the launcher. The helper keeps its installation
        /// record there, with the game's folders in GameData/versions.
        /// </summary>
        public static string InstallRoot(string package) {
            return Path.Combine(package, "GameData");
        }

        public static ProcessStartInfo Create(string package, string installRoot, string action, string argument, string cancelFile, string hdMode = null) {
            var arguments = new StringBuilder(Quote(action));
            if (argument != null) arguments.Append(' ').Append(Quote(argument));
            arguments.Append(" --install-root ").Append(Quote(installRoot));
            if (cancelFile != null) arguments.Append(" --cancel-file ").Append(Quote(cancelFile));
            if (hdMode != null) arguments.Append(" --content ").Append(Quote(hdMode));
            return new ProcessStartInfo {
                FileName = Path.Combine(package, "SetupHelper.exe"),
                Arguments = arguments.ToString(),
                WorkingDirectory = package,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
        }

        private static string Quote(string value) {
            // Backslashes right before the closing quote would escape it, so a trailing run of
            // them is doubled: "D:\" reaches the helper as D:\ and not as D:".
            int trailing = value.Length - value.TrimEnd('\\').Length;
            return "\"" + value + new string('\\', trailing) + "\"";
        }

        /// <summary>
        /// A release that the helper downloaded and verified waits in package/update, laid out
        /// like the package, until the launcher has closed. It is applied at the next start of
        /// either program, which then starts again from its own exe.
        /// </summary>
        public static bool TryRecover(string package) {
            string staged = Path.Combine(package, "update");
            if (!Directory.Exists(staged)) return false;
            foreach (string file in Directory.GetFiles(staged, "*", SearchOption.AllDirectories)) {
                string target = Path.Combine(package, file.Substring(staged.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A running exe cannot be overwritten on Windows, but it can be renamed, so the
                // current copy goes aside first.
                if (File.Exists(target)) {
                    if (File.Exists(target + ".old")) File.Delete(target + ".old");
                    File.Move(target, target + ".old");
                }
                File.Move(file, target);
            }
            Directory.Delete(staged, true);
            Process.Start(new ProcessStartInfo { FileName = Process.GetCurrentProcess().MainModule.FileName, UseShellExecute = false });
            return true;
        }
    }
}
