/*
 * Main either runs a scripted mode (--self-test, --launch-once or --render-*), stops while an
 * update holds the marker, or opens LauncherForm. GameFiles reads and writes Settings as JSON. It
 * checks a chosen default.xex against game-files.json by SHA-256 hash and by file sizes. It then
 * turns Settings into a quoted command line for the runtime executable. Check must succeed first,
 * because its Root is the game folder that Arguments and Start hand to the runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace RockBand3DeluxeLauncher {
    /// <summary>
    /// Main returns 0 on success, 2 when the game check fails in a scripted mode and 1 for any
    /// exception.
    /// </summary>
    internal static class Program {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [STAThread]
        private static int Main(string[] args) {
            try {
                // --self-test <out> <xex> writes the check result and the command line that would
                // be built to <out> without starting anything. Root is null after a failed check,
                // so a literal folder keeps root.Replace in Arguments from throwing.
                if (args.Length >= 3 && args[0] == "--self-test") {
                    CheckResult result = GameFiles.Check(args[2]);
                    Settings settings = new Settings { XexPath = args[2] };
                    File.WriteAllText(args[1], "ready=" + result.Ready + "\nmessage=" + result.Message + "\nhash=" + result.Hash + "\narguments=" + GameFiles.Arguments(settings, result.Root ?? "C:/No game", Path.Combine(GameFiles.AppRoot, "logs", "test.log")), Encoding.UTF8);
                    return result.Ready ? 0 : 2;
                }
                // --launch-once <out> <xex> starts the game with no window. It writes either the
                // new process id, or the check message with exit code 2, to <out>.
                if (args.Length >= 3 && args[0] == "--launch-once") {
                    CheckResult ready = GameFiles.Check(args[2]);
                    if (!ready.Ready) { File.WriteAllText(args[1], ready.Message); return 2; }
                    // Starts from the saved settings, which Start writes back with this xex.
                    Settings saved = GameFiles.LoadSettings(); saved.XexPath = args[2];
                    var process = GameFiles.Start(saved, ready.Root);
                    File.WriteAllText(args[1], process.Id.ToString());
                    return 0;
                }
                if (Updates.InstallationInProgress()) {
                    MessageBox.Show("An update is being installed. The launcher will reopen when it finishes.", "Updating Rock Band 3 Deluxe");
                    return 0;
                }
                // Windows reports the screen's DPI, which ResponsiveWindow.S scales by, only to a
                // DPI-aware process.
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The --render-* modes write to the file named by args[1] and return without
                // running a message loop.
                if (args.Length >= 2 && args[0] == "--render-icon") { SleeveArt.SaveIcon(args[1]); return 0; }
                if (args.Length >= 2 && args[0] == "--render-controls") {
                    using (ControlsForm form = new ControlsForm(Controls.Defaults("guitar"), true)) form.Render(args[1]);
                    return 0;
                }
                if (args.Length >= 2 && args[0] == "--render-preview") {
                    using (LauncherForm preview = new LauncherForm(args.Length > 2 ? args[2] : null, true)) preview.Render(args[1]);
                    return 0;
                }
                Application.Run(new LauncherForm(args.Length > 1 && args[0] == "--xex" ? args[1] : null, false));
                return 0;
            } catch (Exception error) {
                // For any "--" option but --xex with a second argument, the full exception text goes
                // into that file instead of a dialog, so scripted runs do not block. --xex names the
                // game file, which must not be overwritten.
                if (args.Length > 1 && args[0].StartsWith("--") && args[0] != "--xex") File.WriteAllText(args[1], error.ToString());
                else MessageBox.Show(error.Message, "Rock Band 3 Deluxe PC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// DataContractJsonSerializer does not run these field initializers when reading a file, so
    /// they only apply to new instances. DefaultsBeforeRead covers the scalar fields for files read
    /// from disk.
    /// </summary>
    [DataContract] public class Settings {
        [DataMember] public string XexPath = "";
        [DataMember] public int Width = 1280;
        [DataMember] public int Height = 720;
        [DataMember] public bool Fullscreen;
        [DataMember] public bool VSync;
        [DataMember] public bool PerformanceMode = true;
        [DataMember] public int Volume = 100;
        [DataMember] public Dictionary<string, string> Keys = Controls.Defaults("guitar");
        [DataMember] public string InputDevice = "keyboard";
        [DataMember] public string Instrument = "guitar";
        [DataMember] public Dictionary<string, string> DrumKeys = Controls.Defaults("drums");
        [DataMember] public Dictionary<string, Dictionary<string, string>> DrumDeviceBindings = new Dictionary<string, Dictionary<string, string>>();
        [DataMember] public Dictionary<string, Dictionary<string, string>> DeviceBindings = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Runs before members are read, so a file lacking Width, Height, Volume, PerformanceMode,
        /// InputDevice or Instrument gets these values instead of 0, false or null. Absent
        /// dictionaries stay null here and are handled in LoadSettings.
        /// </summary>
        [OnDeserializing]
        private void DefaultsBeforeRead(StreamingContext context) {
            Width = 1280;
            Height = 720;
            Volume = 100;
            PerformanceMode = true;
            InputDevice = "keyboard";
            Instrument = "guitar";
        }
    }
    /// <summary>
    /// Path is relative to the game folder with / separators, and Size is the exact byte length the
    /// file must have.
    /// </summary>
    [DataContract] public class GameFile {
        [DataMember] public string Path;
        [DataMember] public long Size;
    }
    /// <summary>
    /// Files are always required. When Variants is present, the first variant whose files all match
    /// decides the edition, and its files are required as well.
    /// </summary>
    [DataContract] public class GameManifest {
        [DataMember] public string XexSha256; [DataMember] public List<GameFile> Files;
        [DataMember] public List<GameVariant> Variants;
    }
    [DataContract] public class GameVariant {
        [DataMember] public string Name; [DataMember] public List<GameFile> Files;
    }
    /// <summary>
    /// Ready, Root and Edition are set only after every check passes. Hash is also set when only
    /// the xex hash differs.
    /// </summary>
    public class CheckResult {
        public bool Ready; public string Message; public string Root; public string Hash; public string Edition;
    }

    public static class GameFiles {
        public static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Folders beside the launcher's own folder. LoadSettings offers one of them when no saved
        /// settings can be read.
        /// </summary>
        private static readonly string LocalXex = Path.GetFullPath(Path.Combine(AppRoot, @"..\game\default.xex"));
        private static readonly string CharacterXex = Path.GetFullPath(Path.Combine(AppRoot, @"..\game-characters\default.xex"));
        public static readonly string SettingsPath = Path.Combine(AppRoot, "launcher-settings.json");
        public static string RuntimeExe { get { return Path.Combine(AppRoot, "runtime", "rockband3deluxe.exe"); } }
        public static T ReadJson<T>(string path) { using (FileStream stream = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
        /// <summary>
        /// The value is written to path.tmp and then swapped in, so a failed write leaves the
        /// previous file whole. File.Replace needs an existing destination, hence the Move on the
        /// first save.
        /// </summary>
        public static void WriteJson<T>(string path, T value) {
            string temporary = path + ".tmp";
            using (FileStream stream = File.Create(temporary)) new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        /// <summary>
        /// If reading or parsing fails, or the result is null, fresh defaults are returned. Their
        /// XexPath is the Custom Characters default.xex if present, else the plain game one, else
        /// empty. Instrument is forced to guitar or drums.
        /// </summary>
        public static Settings LoadSettings() {
            Settings settings;
            try { settings = ReadJson<Settings>(SettingsPath); if (settings != null) {
                settings.Keys = Controls.Normalize(settings.Keys, "guitar");
                settings.DrumKeys = Controls.Normalize(settings.DrumKeys, "drums");
                settings.Instrument = settings.Instrument == "drums" ? "drums" : "guitar";
                if (settings.DrumDeviceBindings == null) settings.DrumDeviceBindings = new Dictionary<string, Dictionary<string, string>>();
                if (string.IsNullOrEmpty(settings.InputDevice)) settings.InputDevice = "keyboard";
                if (settings.DeviceBindings == null) settings.DeviceBindings = new Dictionary<string, Dictionary<string, string>>();
                return settings; } }
            catch {}
            string detected = File.Exists(CharacterXex) ? CharacterXex : LocalXex;
            return new Settings { XexPath = File.Exists(detected) ? detected : "" };
        }
        /// <summary>
        /// Checks run in this order: name and existence, manifest, xex hash, variant, then each
        /// required file's presence and size, then the runtime executable. The first failure
        /// returns Ready false with only a message.
        /// </summary>
        public static CheckResult Check(string xex) {
            try {
                if (string.IsNullOrWhiteSpace(xex) || !File.Exists(xex)) return Bad("Choose default.xex from the prepared Deluxe folder.");
                if (!string.Equals(Path.GetFileName(xex), "default.xex", StringComparison.OrdinalIgnoreCase)) return Bad("The executable must be named default.xex inside the game folder.");
                GameManifest manifest = ReadJson<GameManifest>(Path.Combine(AppRoot, "game-files.json"));
                if (manifest == null || manifest.Files == null || string.IsNullOrWhiteSpace(manifest.XexSha256)) return Bad("The launcher verification file is missing. Extract the complete package again.");
                string hash;
                // BitConverter yields uppercase hex with dashes, such as AB-01. Dropping the
                // dashes and comparing case-insensitively lets the manifest use either case.
                using (var sha = System.Security.Cryptography.SHA256.Create()) using (FileStream stream = File.OpenRead(xex)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(hash, manifest.XexSha256, StringComparison.OrdinalIgnoreCase)) return new CheckResult { Message = "Choose the supported Rock Band 3 Deluxe default.xex.", Hash = hash };
                string root = Path.GetDirectoryName(Path.GetFullPath(xex));
                string edition = "Deluxe";
                List<GameFile> required = new List<GameFile>(manifest.Files);
                if (manifest.Variants != null && manifest.Variants.Count > 0) {
                    // A variant matches only if it lists files and every one exists with the exact
                    // size. The first match wins, so order matters when variants overlap.
                    GameVariant variant = manifest.Variants.FirstOrDefault(v => v.Files != null && v.Files.Count > 0 && v.Files.All(item => {
                        FileInfo itemInfo = new FileInfo(Path.Combine(root, item.Path.Replace('/', Path.DirectorySeparatorChar)));
                        return itemInfo.Exists && itemInfo.Length == item.Size;
                    }));
                    if (variant == null) return Bad("The Deluxe patch archives are incomplete or from another edition. Prepare the complete Deluxe or Custom Characters download with the base game.");
                    edition = variant.Name;
                    required.AddRange(variant.Files);
                }
                // Missing files are reported before wrong-sized ones. Each message names at most
                // three paths, so five missing files are shown as three followed by "and others."
                List<string> missing = new List<string>(), wrong = new List<string>();
                foreach (GameFile file in required) {
                    FileInfo info = new FileInfo(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                    if (!info.Exists) missing.Add(file.Path);
                    else if (info.Length != file.Size) wrong.Add(file.Path);
                }
                if (missing.Count != 0) return Bad("Missing game files: " + string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? " and others." : ".") + " Prepare the base game and Deluxe together, then select its default.xex.");
                if (wrong.Count != 0) return Bad("Some game files are incomplete or from another version: " + string.Join(", ", wrong.Take(3)) + ". Check your disc extraction.");
                if (!File.Exists(RuntimeExe)) return Bad("The port executable is missing. Extract the complete package before playing.");
                return new CheckResult { Ready = true, Root = root, Hash = hash, Edition = edition, Message = edition + " files found. Ready to play." };
            } catch (UnauthorizedAccessException) { return Bad("Could not read that folder. Choose a location you can access."); }
            catch (Exception e) { return Bad("Could not verify the game: " + e.Message); }
        }
        static CheckResult Bad(string message) { return new CheckResult { Message = message }; }
        /// <summary>
        /// Quotes one argument by the usual Windows parsing rules. Backslashes are counted, not
        /// written, until the next character shows how many to emit: they are doubled before a
        /// quote or the closing quote, and an escaped quote gets one extra. For example, a\"b
        /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string Quote(string argument) {
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument) {
                if (c == '\\') slashes++;
                else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); slashes = 0; }
                else { result.Append('\\', slashes); slashes = 0; result.Append(c); }
            }
            result.Append('\\', slashes * 2); result.Append('"');
            return result.ToString();
        }
        /// <summary>
        /// Paths are turned to forward slashes and booleans to lowercase. Volume is clamped, so 150
        /// becomes 100 and -5 becomes 0. The log is given as ../logs/name, relative to the runtime
        /// folder, and each whole argument is quoted so paths with spaces stay intact.
        /// </summary>
        public static string Arguments(Settings settings, string root, string log) {
            string instrument = settings.Instrument == "drums" ? "drums" : "guitar";
            List<string> values = new List<string> {"--game_data_root=" + root.Replace('\\','/'),"--user_data_root=" + Path.Combine(AppRoot,"userdata").Replace('\\','/'),"--cache_root=" + Path.Combine(AppRoot,"cache").Replace('\\','/'),"--log_file=../logs/" + Path.GetFileName(log),"--gpu_plugin=xenos","--windows_audio","--mnk_mode","--keyboard_guitar","--input_instrument=" + instrument,"--window_width=" + settings.Width,"--window_height=" + settings.Height,"--fullscreen=" + settings.Fullscreen.ToString().ToLowerInvariant(),"--d3d12_vsync=" + (settings.VSync ? "true" : "false"),"--d3d12_nonblocking_pipeline_creation=" + settings.PerformanceMode.ToString().ToLowerInvariant(),"--game_volume=" + Math.Max(0,Math.Min(100,settings.Volume))};
            values.AddRange(Controls.Arguments(instrument == "drums" ? settings.DrumKeys : settings.Keys, instrument));
            // A non-keyboard device uses its saved bindings for the current instrument. When none
            // are saved, it falls back to ControllerDevices.Defaults.
            if (!string.IsNullOrEmpty(settings.InputDevice) && settings.InputDevice != "keyboard") {
                Dictionary<string, Dictionary<string, string>> allBindings = instrument == "drums" ? settings.DrumDeviceBindings : settings.DeviceBindings;
                Dictionary<string, string> bindings;
                if (allBindings == null || !allBindings.TryGetValue(settings.InputDevice, out bindings)) bindings = ControllerDevices.Defaults(instrument);
                values.Add("--controller_device=" + settings.InputDevice);
                values.Add("--controller_bindings=" + ControllerDevices.Serialize(ControllerDevices.Normalize(bindings, instrument), instrument));
            } else values.Add("--controller_device=keyboard");
            return string.Join(" ", values.Select(Quote));
        }
        /// <summary>
        /// Creates the folders that the arguments name and saves settings before starting. The
        /// runtime starts in its own folder, so the relative ../logs path resolves to AppRoot/logs.
        /// Log names follow game-yyyyMMdd-HHmmss.log, so two starts within one second share a file.
        /// </summary>
        public static System.Diagnostics.Process Start(Settings settings, string root) {
            Directory.CreateDirectory(Path.Combine(AppRoot,"userdata"));
            Directory.CreateDirectory(Path.Combine(AppRoot,"cache"));
            Directory.CreateDirectory(Path.Combine(AppRoot,"logs"));
            string log = Path.Combine(AppRoot,"logs","game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            WriteJson(SettingsPath, settings);
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RuntimeExe, Arguments(settings,root,log)) { WorkingDirectory = Path.GetDirectoryName(RuntimeExe), UseShellExecute = false });
        }
    }
}
