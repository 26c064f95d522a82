// A plain stand-in for the real setup helper, which is outside this project. It answers the
// launcher and DirectPlay as ../shared/setup-helper.md describes, keeps a real installation record
// in the install root and checks the files it is given for their real marks. It does not read,
// extract or patch the Xbox disc, take any text or voices from a PS2 disc, unpack the HD texture
// ZIP, compile shaders, start the game or its emulator (--play reports its own process id), or
// reach the release server: releases are read from the folder that SETUP_HELPER_RELEASES names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SetupHelper {
    public static class Program {
        // The content version this helper installs; a record with an older one needs --update.
        private const int ContentVersion = 2;
        private const string LauncherExe = "Darkwatch Darker Edition.exe";
        private const string NotInstalled = "Choose Use Existing Install or import your Xbox ISO once.";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string Package = AppDomain.CurrentDomain.BaseDirectory;
        // The folder that stands in for the release server.
        private static readonly string Releases = Environment.GetEnvironmentVariable("SETUP_HELPER_RELEASES");
        private static TextWriter output;
        private static string installRoot;
        private static string cancelFile;
        private static string content;
        private static Dictionary<string, object> record;

        // Each disc or translation add-on: its action, the record flag it sets, its English name
        // and the name the game shows for it.
        private static readonly string[][] AddOns = {
            new[] {"--install-spanish", "spanish_installed", "Spanish", "Español", "es"},
            new[] {"--install-french", "french_installed", "French", "Français", "fr"},
            new[] {"--install-german", "german_installed", "German", "Deutsch", "de"},
            new[] {"--install-italian", "italian_installed", "Italian", "Italiano", "it"},
            new[] {"--install-portuguese", "portuguese_installed", "Portuguese", "Português (Brasil)", "pt-BR"}
        };

        private sealed class Failure : Exception {
            public Failure(string message) : base(message) { }
        }

        public static int Main(string[] args) {
            output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var errors = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
            string action = args.Length > 0 ? args[0] : "";
            string argument = null;
            for (int i = 1; i < args.Length; i++) {
                if (args[i] == "--install-root" && i + 1 < args.Length) installRoot = args[++i];
                else if (args[i] == "--cancel-file" && i + 1 < args.Length) cancelFile = args[++i];
                else if (args[i] == "--content" && i + 1 < args.Length) content = args[++i];
                else argument = args[i];
            }
            try {
                if (string.IsNullOrEmpty(installRoot)) throw new Failure("The setup helper needs --install-root.");
                record = Load(Path.Combine(installRoot, "installation.json")) ?? new Dictionary<string, object>();
                // A staged launcher release is applied when the launcher next starts; until then
                // nothing may change the installation it will be applied beside.
                if (action != "--status" && action != "--check-updates" && Directory.Exists(Path.Combine(Package, "update")))
                    throw new Failure("A launcher update is in progress. Close and reopen the launcher to finish recovery before playing or installing.");
                if (action == "--check-updates") { CheckUpdates(); return 0; }
                Finish(Perform(action, argument));
                return 0;
            } catch (Exception ex) {
                bool cancelled = ex is OperationCanceledException;
                string message = cancelled ? "The operation was canceled. Your previous installation is kept." : ex.Message;
                var error = new Dictionary<string, object> { {"event", "error"}, {"message", message} };
                if (cancelled) error["cancelled"] = true;
                Write(error);
                errors.WriteLine(message);
                if (action != "--check-updates" && record != null) Finish(message);
                return 1;
            }
        }

        private static string Perform(string action, string argument) {
            Step();
            switch (action) {
                case "--status": return null;
                case "--use-iso": return UseIso(argument, false);
                case "--import-iso": return UseIso(argument, true);
                case "--use-installation": return UseInstallation(argument);
                case "--update": return Update();
                case "--verify": return Verify();
                case "--play": return Play();
                case "--install-hd-textures": return InstallTextures(argument);
                case "--set-language": return SetLanguage(argument);
                case "--set-skip-intro":
                    record["skip_intro"] = Switch(argument);
                    Save();
                    return "Skip intro is " + argument + ".";
                case "--set-diagnostics":
                    // The launcher's own error log is written only while this marker exists.
                    string marker = Path.Combine(installRoot, ".diagnostic-logging");
                    Directory.CreateDirectory(installRoot);
                    if (Switch(argument)) File.WriteAllText(marker, "on"); else File.Delete(marker);
                    return "Diagnostic logging is " + argument + ". Logs are kept in GameData/logs.";
                case "--download-update": return DownloadUpdate();
            }
            foreach (string[] addOn in AddOns)
                if (addOn[0] == action) return InstallLanguage(addOn, argument);
            throw new Failure("Unknown setup action: " + action);
        }

        private static string UseIso(string iso, bool extracted) {
            string extension = Path.GetExtension(iso ?? "").ToLowerInvariant();
            if (iso == null || !File.Exists(iso) || (extension != ".iso" && extension != ".xiso"))
                throw new Failure("Import your own supported Darkwatch ISO to begin.");
            Progress("Verifying your Xbox disc image", 10);
            if (!HasMark(iso, 0x10000, "MICROSOFT*XBOX*MEDIA")) throw new Failure("Import your own supported Darkwatch ISO to begin.");
            // The content is chosen at first setup only; a repair keeps the installed choice.
            string chosen = content ?? Text("content") ?? "original";
            // With enhanced content these three steps only report progress. No artwork or
            // character data is prepared from the disc here.
            if (chosen == "enhanced") {
                Progress("Preparing HD artwork from your disc", 30);
                Progress("Preparing selectable characters...", 45);
                Progress("Preparing character resources...", 60);
            }
            string directory = Path.Combine(installRoot, "versions", "v" + ContentVersion);
            Directory.CreateDirectory(directory);
            // An imported image is copied whole as game.iso or game.xiso instead of being
            // extracted into the game folder.
            if (extracted) {
                Progress("Importing game files", 75);
                File.Copy(iso, Path.Combine(directory, "game" + extension), true);
            }
            Step();
            record["installed"] = true;
            record["source_mode"] = extracted ? "extracted" : "iso";
            record["iso_path"] = extracted ? null : Path.GetFullPath(iso);
            record["iso_length"] = new FileInfo(iso).Length;
            record["content"] = chosen;
            record["content_version"] = ContentVersion;
            record["install_dir"] = directory;
            record["shaders_ready"] = false;
            Save();
            return extracted ? "Darkwatch: Darker Edition is installed. Your original ISO was not changed." : "Darkwatch is ready. Keep the selected ISO available; only prepared resources were copied.";
        }

        private static string UseInstallation(string folder) {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) throw new Failure("Choose the previous Darkwatch folder or its GameData folder.");
            var chosen = new DirectoryInfo(folder);
            string directory = null;
            var found = Load(Path.Combine(chosen.FullName, "GameData", "installation.json")) ?? Load(Path.Combine(chosen.FullName, "installation.json"));
            // A folder inside GameData/versions is adopted as the game folder of that GameData.
            if (found == null && chosen.Parent != null && chosen.Parent.Parent != null && string.Equals(chosen.Parent.Name, "versions", StringComparison.OrdinalIgnoreCase)) {
                found = Load(Path.Combine(chosen.Parent.Parent.FullName, "installation.json"));
                directory = chosen.FullName;
            }
            if (found == null || !Equals(Value(found, "installed"), true)) throw new Failure("Choose the previous Darkwatch folder or its GameData folder.");
            if (directory != null) found["install_dir"] = directory;
            if (!Directory.Exists(Value(found, "install_dir") as string ?? ""))
                throw new Failure("The selected installation is incomplete. Keep its saves and repair it from your disc.");
            Progress("Verifying the selected installation", 50);
            record = found;
            Save();
            return null;
        }

        private static string Update() {
            RequireInstalled();
            if (Number("content_version") >= ContentVersion) throw new Failure("This installation is already up to date.");
            // These steps only report progress. Update changes no game files and just raises
            // content_version in the record.
            Progress("Checking installed game data for update", 20);
            Progress("Preparing update from installed game data", 50);
            Progress("Applying update; saves and add-ons stay in place", 80);
            record["content_version"] = ContentVersion;
            Save();
            return Text("source_mode") == "iso" ? "Game updated. Your ISO, prepared resources, saves, settings and add-ons were reused." : "Game updated. Your installed data, saves, settings and add-ons were reused; no ISO was needed.";
        }

        private static string Verify() {
            if (!Flag("installed")) throw new Failure(NotInstalled);
            Progress("Verifying installed files", 40);
            if (!Directory.Exists(Text("install_dir") ?? "")) throw new Failure("The selected installation is incomplete. Keep its saves and repair it from your disc.");
            string problem = Problem();
            if (problem != null) throw new Failure(problem);
            Progress("Installed files verified", 100);
            return "All installed files verified.";
        }

        private static string Play() {
            RequireReady();
            if (!Flag("shaders_ready")) {
                // Preparing shaders here is eight waits of 150 ms each, followed by the
                // shaders_ready flag. No shaders are compiled.
                const int total = 8;
                for (int done = 1; done <= total; done++) {
                    Step();
                    Write(new Dictionary<string, object> { {"event", "shader_prepare"}, {"message", "Preparing shaders — " + done + " of " + total}, {"percent", done * 100 / total} });
                    Thread.Sleep(150);
                }
                Step();
                Write(new Dictionary<string, object> { {"event", "progress"}, {"preparing", true}, {"message", "Shaders are ready"}, {"percent", 100} });
                record["shaders_ready"] = true;
                Save();
            }
            // The game is not started by this stand-in; its own process id stands in for the game's.
            Write(new Dictionary<string, object> { {"event", "result"}, {"ready", true}, {"pid", Process.GetCurrentProcess().Id} });
            return "Darkwatch: Darker Edition started.";
        }

        private static string InstallTextures(string pack) {
            RequireReady();
            string name = (pack ?? "").ToLowerInvariant();
            Progress("Verifying optional HD textures", 30);
            if (!File.Exists(pack ?? "") || !(name.EndsWith(".zip") || name.EndsWith(".zip.001")) || !HasMark(pack, 0, "PK"))
                throw new Failure("Select the Darker Edition HD texture ZIP or its first part (.001).");
            // Only the record flag is set. The ZIP is checked for its leading PK mark but never
            // unpacked.
            Progress("Installing optional HD textures", 70);
            record["hd_textures_installed"] = true;
            Save();
            return "HD gameplay textures installed. Enable HD Textures in Graphics.";
        }

        private static string InstallLanguage(string[] addOn, string disc) {
            RequireReady();
            // Portuguese ships with the launcher; the disc languages come from the PS2 disc.
            if (addOn[1] != "portuguese_installed") {
                Progress("Verifying your PS2 disc", 30);
                if (!File.Exists(disc ?? "") || !string.Equals(Path.GetExtension(disc), ".iso", StringComparison.OrdinalIgnoreCase) || !HasMark(disc, 0x8001, "CD001"))
                    throw new Failure(addOn[2] + " needs a supported PS2 ISO import. Import " + addOn[2] + " again or choose English; previous files are kept.");
            }
            // Only the record flags are written. No language resources or voices are copied.
            Progress("Installing " + addOn[2] + " resources", 70);
            record[addOn[1]] = true;
            if (addOn[1] == "spanish_installed") record["spanish_audio_installed"] = true;
            Save();
            return addOn[2] + " installed. Choose " + addOn[3] + " before starting the game.";
        }

        private static string SetLanguage(string language) {
            if (!Flag("installed")) throw new Failure(NotInstalled);
            string[] addOn = Array.Find(AddOns, item => item[4] == language);
            if (language != "en" && (addOn == null || !Flag(addOn[1]))) throw new Failure("Install that language first, or choose an installed one.");
            record["language"] = language;
            Save();
            return "Game language changed. It applies at the next launch.";
        }

        private static void CheckUpdates() {
            var release = Release();
            bool newer = Newer(release);
            var check = new Dictionary<string, object> { {"event", "release_check"}, {"status", newer ? "available" : "current"} };
            if (newer) { check["latest_version"] = release["version"]; check["release_url"] = release["url"]; }
            Write(check);
        }

        private static string DownloadUpdate() {
            Progress("Checking the latest official release...", 5);
            var release = Release();
            if (!Newer(release)) throw new Failure("No newer release is available.");
            string staged = Path.Combine(Package, "update");
            var files = (Dictionary<string, object>)release["files"];
            try {
                Progress("Downloading the new release...", 20);
                foreach (string name in files.Keys) {
                    Step();
                    string target = Path.Combine(staged, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(Releases, name), target, true);
                }
                // The release files were copied whole above, so these two lines report an
                // extraction step that does not happen here. Only the SHA-256 check below does
                // real work.
                Progress("Extracting the verified release...", 50);
                Progress("Verifying every new release file...", 75);
                foreach (var file in files) {
                    Step();
                    using (var sha = SHA256.Create())
                    using (var stream = File.OpenRead(Path.Combine(staged, file.Key)))
                        if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), Convert.ToString(file.Value), StringComparison.OrdinalIgnoreCase))
                            throw new Failure("The release file " + file.Key + " failed verification. Nothing was changed.");
                }
            } catch (Exception) {
                if (Directory.Exists(staged)) Directory.Delete(staged, true);
                throw;
            }
            Progress("The new release is verified and ready to apply.", 100);
            Write(new Dictionary<string, object> { {"event", "release_ready"}, {"version", release["version"]} });
            return "The new release is verified and ready to apply.";
        }

        // The one release that the release folder holds, standing in for the release server.
        private static Dictionary<string, object> Release() {
            if (string.IsNullOrEmpty(Releases)) throw new Failure("No release folder is set in SETUP_HELPER_RELEASES.");
            var release = Load(Path.Combine(Releases, "release.json"));
            if (release == null || !(Value(release, "version") is string) || !(Value(release, "url") is string) || !(Value(release, "files") is Dictionary<string, object>))
                throw new Failure("The release folder holds no readable release.json.");
            return release;
        }

        // Versions are compared as versions, so 1.10 is newer than 1.9.
        private static bool Newer(Dictionary<string, object> release) {
            Version latest;
            if (!Version.TryParse((string)release["version"], out latest)) throw new Failure("The release version is not a version number.");
            return latest > AssemblyName.GetAssemblyName(Path.Combine(Package, LauncherExe)).Version;
        }

        // Why an installed copy cannot be played as it stands, or null.
        private static string Problem() {
            if (!Directory.Exists(Text("install_dir") ?? "")) return "The saved installation location is invalid. Select your existing installation again.";
            if (Text("source_mode") != "iso") return null;
            string iso = Text("iso_path") ?? "";
            if (!File.Exists(iso)) return "The game ISO is unavailable. Reconnect its drive or select its new location with Use ISO directly.";
            if (new FileInfo(iso).Length != Number("iso_length")) return "The game ISO changed. Select it again with Use ISO directly to verify it; your saves are kept.";
            return null;
        }

        private static bool UpdateAvailable() { return Flag("installed") && Number("content_version") < ContentVersion; }

        private static void RequireInstalled() {
            if (!Flag("installed")) throw new Failure(NotInstalled);
            string problem = Problem();
            if (problem != null) throw new Failure(problem);
        }

        private static void RequireReady() {
            RequireInstalled();
            if (UpdateAvailable()) throw new Failure("This installation needs the character content update. Choose Update Game in the launcher.");
        }

        // The closing status line: the whole record, the state the launcher derives its buttons
        // from, and the run's message or, without one, the state's own.
        private static void Finish(string message) {
            bool installed = Flag("installed");
            string problem = installed ? Problem() : null;
            bool update = UpdateAvailable();
            var status = new Dictionary<string, object>(record);
            status["event"] = "status";
            status["installed"] = installed;
            status["update_available"] = update;
            status["ready"] = installed && problem == null && !update;
            status["language"] = Text("language") ?? "en";
            status["diagnostic_logging"] = File.Exists(Path.Combine(installRoot, ".diagnostic-logging"));
            status["diagnostics_dir"] = Path.Combine(installRoot, "logs");
            status["message"] = message ?? (!installed ? "Select Game to use your Xbox ISO directly, import it once, or reuse an existing installation."
                : problem ?? (!update ? "Ready to play. Use Verify Files for a full check."
                : Text("source_mode") == "iso" ? "Update available. Your retained ISO, prepared game data, saves and add-ons will be reused."
                : "Update available. Choose Update Game; your installed data, saves and add-ons will be reused without the ISO."));
            Write(status);
        }

        private static bool Switch(string value) {
            if (value != "on" && value != "off") throw new Failure("Use on or off.");
            return value == "on";
        }

        // Before each step: a cancel file stops the run before it changes anything more.
        private static void Step() {
            if (cancelFile != null && File.Exists(cancelFile)) throw new OperationCanceledException();
        }

        private static void Progress(string message, int percent) {
            Step();
            Write(new Dictionary<string, object> { {"event", "progress"}, {"message", message}, {"percent", percent} });
            Thread.Sleep(150);
        }

        private static bool HasMark(string path, long offset, string mark) {
            using (var stream = File.OpenRead(path)) {
                if (stream.Length < offset + mark.Length) return false;
                var bytes = new byte[mark.Length];
                stream.Position = offset;
                return stream.Read(bytes, 0, bytes.Length) == bytes.Length && Encoding.ASCII.GetString(bytes) == mark;
            }
        }

        private static Dictionary<string, object> Load(string path) {
            if (!File.Exists(path)) return null;
            try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
            catch (ArgumentException) { return null; }
        }

        private static void Save() {
            Directory.CreateDirectory(installRoot);
            File.WriteAllText(Path.Combine(installRoot, "installation.json"), Json.Serialize(record));
        }

        private static void Write(Dictionary<string, object> line) { output.WriteLine(Json.Serialize(line)); }

        private static object Value(Dictionary<string, object> from, string key) { object value; return from.TryGetValue(key, out value) ? value : null; }

        private static bool Flag(string key) { return Equals(Value(record, key), true); }

        private static string Text(string key) { return Value(record, key) as string; }

        private static long Number(string key) { object value = Value(record, key); return value == null ? 0 : Convert.ToInt64(value); }
    }
}
