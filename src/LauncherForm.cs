/*
 * Builds the launcher window where the user picks a game executable, checks it in the background,
 * adjusts display, performance, VSync, volume and control settings, and starts the game process.
 * The constructor creates and wires every control, and LayoutContent positions them on each layout
 * pass. Each background check result goes into the shared check field, which decides whether Play
 * is enabled, and validationGeneration throws away results from checks that have been superseded.
 * Play copies the control values into settings, starts the process and hides the window;
 * GameExited brings the window back on the UI thread. In preview mode the form uses default
 * settings, does not save toggle changes, and can be captured to a PNG by Render.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RockBand3DeluxeLauncher {
public sealed class LauncherForm : ResponsiveWindow {
    Settings settings;
    FileDisplay path;
    Label status;
    private Label volumeText;
    ComboBox resolution;
    CheckBox fullscreen;
    CheckBox performanceMode;
    CheckBox vsync;
    GlassSlider volume;
    Button play;
    Button browse;
    Button updates;
    /// <summary>
    /// Blocks a second update check from starting while one is still awaiting its network call.
    /// </summary>
    bool checkingUpdates;
    Frets frets;
    Label controlsSummary;
    /// <summary>
    /// Result of the latest finished validation; null while a check is pending or before the first
    /// one. Play is enabled only when it is non-null and Ready.
    /// </summary>
    CheckResult check;
    Process game;
    /// <summary>
    /// Incremented by every ValidateSelection call, so a finished check can tell whether a newer
    /// one has started since.
    /// </summary>
    int validationGeneration;
    /// <summary>
    /// True when the form is built only for rendering: no taskbar entry, default settings, no
    /// saving from the toggles, and no activation on show.
    /// </summary>
    readonly bool preview;
    SleeveArt art;
    AeroPane body;
    Label masthead;
    Label heading;
    Label fileHint;
    Label resolutionLabel;
    Label instrumentTitle;
    Label volumeLabel;
    Label performanceHint;
    Button editControls;
    Button saves;
    Button logs;
    Button importDlc;
    static readonly Color TextColor = Aero.Ink;
    static readonly Color Muted = Aero.Muted;

    /// <summary>
    /// Places the top-level controls first, then the body's children in pane-relative coordinates.
    /// A running y value grows down the column, and the final total sets the scroll extent.
    /// </summary>
    protected override void LayoutContent() {
        // Layout passes can fire during construction, before the controls exist. updates is the
        // last control the constructor assigns, so while it is null no layout is done.
        if (updates == null) { return; }
        ChromeLayout();
        int m = S(26), gap = S(10), top = S(54), right = ClientSize.Width - m;
        Place(masthead, m, S(9), right - m - S(94), S(28));
        // For example, if S leaves values unchanged, the default 1000×700 client is wide: the art
        // is 350 wide, the column starts at 26+350+32=408, and the column width is
        // 1000-408-26=566.
        bool wide = ClientSize.Width >= S(940) && ClientSize.Height >= S(590);
        art.Visible = wide; int artWidth = wide ? S(350) : 0;
        if (wide) Place(art, m, top, artWidth, Math.Min(S(527), ClientSize.Height - top - m));
        int x = wide ? m + artWidth + S(32) : m; int width = ClientSize.Width - x - m;
        // bottom is the top of the row of small link buttons. The Play button sits 72 above that
        // row.
        int bottom = ClientSize.Height - m - S(26), playTop = bottom - S(72);
        // The Updates button is right-aligned, so it is hidden in narrow columns where it would
        // run into the left-aligned link buttons.
        updates.Visible = width >= S(380);
        Place(play, x, playTop, width, S(58));
        int workspaceWidth = width >= S(460) ? S(75) : S(60);
        Place(saves, x, bottom, workspaceWidth, S(26));
        Place(logs, x + workspaceWidth + S(8), bottom, workspaceWidth, S(26));
        Place(importDlc, x + (2 * (workspaceWidth + S(8))), bottom, S(112), S(26));
        Place(updates, x + width - S(114), bottom, S(114), S(26));
        // The scrolling body fills the space between the top margin and the Play button, and is
        // never shorter than S(80).
        Place(body, x, top, width, Math.Max(S(80), playTop - top - S(12)));
        // The scrollbar width is reserved up front, so content keeps the same width whether or not
        // the pane scrolls.
        int content = Math.Max(S(240), width - SystemInformation.VerticalScrollBarWidth - S(4));
        int y = 0;
        Place(heading, 0, y, content, S(51)); y += S(58);
        // In wide columns the Browse button sits to the right of the path box; otherwise it goes
        // on its own full-width row below it.
        if (content >= S(470)) { Place(path, 0, y, content - S(166), S(62)); Place(browse, content - S(150), y + S(10), S(150), S(42)); y += S(66); }
        else { Place(path, 0, y, content, S(62)); y += S(70); Place(browse, 0, y, content, S(40)); y += S(48); }
        int hintHeight = TextHeight(fileHint, content, 22); Place(fileHint, 0, y, content, hintHeight); y += hintHeight + S(9);
        Place(resolutionLabel, 0, y, content, S(22)); y += S(25);
        int controlHeight = Math.Max(S(34), resolution.PreferredHeight);
        // The resolution, fullscreen and performance controls share one row from S(510) up; below
        // that they stack vertically.
        if (content >= S(510)) { Place(resolution, 0, y, S(185), controlHeight); Place(fullscreen, S(207), y, S(120), controlHeight); Place(performanceMode, S(345), y, content - S(345), controlHeight); y += controlHeight + gap; }
        else { Place(resolution, 0, y, content, controlHeight); y += controlHeight + S(8); Place(fullscreen, 0, y, content, S(30)); y += S(34); Place(performanceMode, 0, y, content, S(30)); y += S(34); }
        Place(vsync, 0, y, content, S(30)); y += S(34);
        hintHeight = TextHeight(performanceHint, content, 22); Place(performanceHint, 0, y, content, hintHeight); y += hintHeight + S(8);
        Place(instrumentTitle, 0, y, Math.Max(S(110), content - S(165)), S(42));
        Place(editControls, content - S(150), y + S(3), S(150), S(36)); y += S(46);
        int fretWidth = Math.Min(S(325), content);
        // The fret strip keeps a 325:55 aspect ratio. For a 240-wide column the height is
        // (240×55)/325 = 40.6, which truncates to 40.
        Place(frets, 0, y, fretWidth, (int)((fretWidth * 55f) / 325f)); y += (int)((fretWidth * 55f) / 325f) + S(8);
        hintHeight = TextHeight(controlsSummary, content, 38); Place(controlsSummary, 0, y, content, hintHeight); y += hintHeight + S(8);
        Place(volumeLabel, 0, y, S(75), S(32)); Place(volumeText, content - S(52), y, S(52), S(32));
        // The slider fills the gap between the 75-wide label (plus 10) and the 52-wide percentage
        // (plus 8), which is why it subtracts 145.
        Place(volume, S(85), y, Math.Max(S(80), content - S(145)), S(32));
        y += S(37);
        hintHeight = TextHeight(status, content, 28); Place(status, 0, y, content, hintHeight); y += hintHeight + S(4);
        // A width of 0 turns off horizontal scrolling; only the accumulated height can make the
        // pane scroll.
        body.AutoScrollMinSize = new Size(0, y);
    }

    /// <summary>
    /// initialXex, when given, replaces the saved path for this session. A failure to extract the
    /// icon is ignored, and the window keeps its default icon.
    /// </summary>
    public LauncherForm(string initialXex, bool rendering) {
        preview = rendering;
        ShowInTaskbar = !rendering;
        settings = rendering ? new Settings() : GameFiles.LoadSettings();
        if (!String.IsNullOrEmpty(initialXex)) settings.XexPath = initialXex;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Text = "Rock Band 3 Deluxe · PC"; ClientSize = new Size(1000, 700); MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        WindowButtons(true);

        masthead = AddLabel(this, "RB3 DELUXE  /  WINDOWS PORT  ·  v0.1.0-preview", Rectangle.Empty, 8.5f, FontStyle.Bold, Aero.Accent);
        art = new SleeveArt(); Controls.Add(art);
        body = new AeroPane { AutoScroll = true }; Controls.Add(body);
        heading = AddLabel(body, "Rock Band 3 Deluxe", Rectangle.Empty, 29, FontStyle.Bold, TextColor);
        path = new FileDisplay { Value = settings.XexPath }; body.Controls.Add(path);
        browse = MakeButton("Choose XEX", Rectangle.Empty, false); browse.Click += Browse; body.Controls.Add(browse);
        fileHint = AddLabel(body, "Choose the Deluxe executable beside the complete base and Deluxe archives.", Rectangle.Empty, 9, FontStyle.Regular, Muted);
        resolutionLabel = AddLabel(body, "Resolution", Rectangle.Empty, 9, FontStyle.Bold, Muted);
        resolution = new AeroCombo();
        resolution.Items.AddRange(new object[] { "1280 × 720", "1600 × 900", "1920 × 1080" });
        // Only saved widths of 1920 and 1600 are recognised; any other width selects index 0 (1280
        // × 720).
        resolution.SelectedIndex = settings.Width == 1920 ? 2 : settings.Width == 1600 ? 1 : 0; body.Controls.Add(resolution);
        fullscreen = new AeroCheckBox { Text = "Fullscreen", Checked = settings.Fullscreen }; body.Controls.Add(fullscreen);
        performanceMode = new AeroCheckBox {
            Name = "performanceMode", Text = "Performance mode", Checked = settings.PerformanceMode,
            AccessibleDescription = "Reduce shader compilation stalls during scene transitions. New effects may appear a few frames later. Applies on the next game start."
        }; body.Controls.Add(performanceMode);
        performanceHint = AddLabel(body, "Smoother scene transitions. New effects may appear a few frames later. Applies on next start.", Rectangle.Empty, 9, FontStyle.Regular, Muted);
        performanceMode.CheckedChanged += PerformanceChanged;
        vsync = new AeroCheckBox { Name = "vsync", Text = "VSync", Checked = settings.VSync,
            AccessibleDescription = "Synchronize Direct3D 12 presentation with the display refresh. Applies on the next game start." };
        body.Controls.Add(vsync);
        vsync.CheckedChanged += VSyncChanged;
        instrumentTitle = AddLabel(body, "Guitar", Rectangle.Empty, 25, FontStyle.Regular, TextColor);
        editControls = MakeButton("Edit controls", Rectangle.Empty, false); editControls.Click += EditControls; body.Controls.Add(editControls);
        frets = new Frets(); body.Controls.Add(frets);
        controlsSummary = AddLabel(body, "", Rectangle.Empty, 9, FontStyle.Regular, Muted);
        volumeLabel = AddLabel(body, "Volume", Rectangle.Empty, 10, FontStyle.Regular, Muted);
        // The saved volume is clamped to 0–100 for both the label and the slider, so a stored 130
        // shows as 100%.
        volumeText = AddLabel(body, Math.Max(0, Math.Min(100, settings.Volume)) + "%", Rectangle.Empty, 10, FontStyle.Bold, TextColor); volumeText.TextAlign = ContentAlignment.MiddleRight;
        volume = new GlassSlider { Value = Math.Max(0, Math.Min(100, settings.Volume)) };
        volume.ValueChanged += delegate { volumeText.Text = volume.Value + "%"; };
        body.Controls.Add(volume);
        status = AddLabel(body, "Choose your executable to get started.", Rectangle.Empty, 9, FontStyle.Regular, Muted);
        // A status message can wrap to a different height, so every text change re-runs layout.
        status.TextChanged += delegate { RefreshLayout(); };

        play = MakeButton("Play", Rectangle.Empty, true); play.Font = Aero.Display(17);
        ((AeroButton)play).PlayIcon = true; play.Enabled = false; play.Click += Play; Controls.Add(play);
        // Enter presses Play while it is enabled.
        AcceptButton = play;
        saves = MakeButton("Saves", Rectangle.Empty, false);
        ((AeroButton)saves).Link = true;
        saves.Click += delegate { OpenFolder("userdata"); }; Controls.Add(saves);
        logs = MakeButton("Logs", Rectangle.Empty, false);
        ((AeroButton)logs).Link = true;
        logs.Click += delegate { OpenFolder("logs"); }; Controls.Add(logs);
        importDlc = MakeButton("Songs & DLC", Rectangle.Empty, false);
        ((AeroButton)importDlc).Link = true;
        importDlc.Click += delegate { using (var manager = new DlcForm(false)) manager.ShowDialog(this); }; Controls.Add(importDlc);
        updates = MakeButton("Updates", Rectangle.Empty, false);
        ((AeroButton)updates).Link = true;
        updates.Click += async delegate { await CheckUpdates(false); }; Controls.Add(updates);

        // Fills the instrument title, fret labels and summary from the settings before the first
        // layout pass.
        RefreshControls();
        RefreshLayout();
        // In rendering mode the check runs synchronously so that a snapshot already shows its
        // result. Otherwise the work waits until the window is first shown.
        if (rendering) {
            check = GameFiles.Check(settings.XexPath);
            ApplyCheck();
        } else Shown += async delegate {
            if (!String.IsNullOrWhiteSpace(settings.XexPath)) await ValidateSelection();
            var result = Path.Combine(GameFiles.AppRoot, "update-result.json");
            // The update result file is read once and then deleted, so its message appears a
            // single time. I/O, access and deserialization errors are ignored.
            try { if (File.Exists(result)) { var update = GameFiles.ReadJson<UpdateResult>(result); File.Delete(result); if (update != null){ status.Text = update.Message; status.ForeColor = update.Success ? Aero.Ready : Aero.Warning; } } } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (SerializationException) {}
            // The automatic check is silent: it only changes the button caption and shows no
            // dialogs.
            await CheckUpdates(true);
        };
    }

    /// <summary>
    /// When silent, only the button caption reflects whether a newer release exists. Otherwise the
    /// user is told the outcome and may download and install the update, which ends the launcher.
    /// </summary>
    async Task CheckUpdates(bool silent) {
        if (checkingUpdates || IsDisposed) return;
        checkingUpdates = true; updates.Enabled = false; updates.Text = "Checking…";
        try {
            ReleaseInfo release = null;
            // The release lookup runs on a worker thread so the window stays responsive. The form
            // can close while it runs, hence the IsDisposed check after the await.
            await Task.Run(() => { release = Updates.CheckLatest(); });
            if (IsDisposed) return;
            // A release counts as newer only when CompareVersions returns a positive value against
            // this build's version string.
            bool available = release != null && Updates.CompareVersions(release.Tag, "0.1.0-preview") > 0;
            updates.Text = available ? "Update available" : "Updates";
            if (silent) return;
            if (!available) {
                MessageBox.Show(this, release == null ? "There are no published releases yet." : "You have the latest release (v0.1.0-preview).", "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Updates.PackageAsset(release);
            if (MessageBox.Show(this, "Version " + release.Tag + " is available. Download and install the application update? The launcher will restart when it finishes.", "Update Rock Band 3 Deluxe", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // Throwing here sends the message through the shared catch block, which shows it
            // because this path is never silent.
            if (Process.GetProcessesByName("rockband3deluxe").Any()) throw new IOException("Close the game before installing an update.");
            play.Enabled = false;
            // Progress captures the UI synchronization context when it is created, so reports from
            // the download thread update status on the UI thread.
            var progress = new Progress<string>(delegate(string text) { if (!IsDisposed) status.Text = text; });
            string zip = null; await Task.Run(delegate { zip = Updates.Download(release, delegate(string text){ ((IProgress<string>)progress).Report(text); }); });
            Updates.Install(zip);
            Application.Exit();
        } catch (Exception ex) {
            // Any failure restores the normal caption. Silent checks swallow the error without
            // showing a dialog.
            updates.Text = "Updates"; if (!silent && !IsDisposed) MessageBox.Show(this, ex.Message + "\n\nYou can also download updates from https://updates.example/rb3deluxe-pcport/releases", "Could not update", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } finally {
            // This runs on every exit path, including a declined prompt. Play is re-enabled only
            // if the last validation was ready.
            checkingUpdates = false; if (!IsDisposed) { updates.Enabled = true; play.Enabled = check != null && check.Ready; }
        }
    }

    /// <summary>
    /// Normalizes both key maps, then shows the labels and summary for the selected instrument. The
    /// text differs depending on whether a controller device or the keyboard is chosen.
    /// </summary>
    void RefreshControls() {
        settings.Keys = RockBand3DeluxeLauncher.Controls.Normalize(settings.Keys, "guitar");
        settings.DrumKeys = RockBand3DeluxeLauncher.Controls.Normalize(settings.DrumKeys, "drums");
        bool drums = settings.Instrument == "drums";
        // Any InputDevice value other than empty or "keyboard" is treated as a controller.
        bool usesDevice = !String.IsNullOrEmpty(settings.InputDevice) && settings.InputDevice != "keyboard";
        var keys = drums ? settings.DrumKeys : settings.Keys;
        instrumentTitle.Text = drums ? "Drums" : "Guitar";
        // On drums the strip draws colours in the order 1,2,3,0,4, matching the red, yellow, blue,
        // green, orange label order used below.
        frets.ColorOrder = drums ? new int[] { 1, 2, 3, 0, 4 } : new int[] { 0, 1, 2, 3, 4 };
        string[] colors = drums ? new string[] { "red", "yellow", "blue", "green", "orange" } : new string[] { "green", "red", "yellow", "blue", "orange" };
        if (usesDevice) {
            frets.KeyLabels = drums
                ? new string[] { "R", "Y", "B", "G", "Kick" }
                : new string[] { "G", "R", "Y", "B", "O" };
            controlsSummary.Text = drums
                ? "Drum controller · four pads and kick pedal\nSeparate instrument and device profiles in Edit controls."
                : "Guitar controller · custom device profile\nButtons, strum, whammy and Overdrive in Edit controls.";
        } else {
            // With the keyboard, each fret shows the display name of the key bound to that colour,
            // in the same colour order.
            frets.KeyLabels = colors.Select(k => RockBand3DeluxeLauncher.Controls.Display(keys[k])).ToArray();
            controlsSummary.Text = drums
                ? "Red · yellow · blue · green · kick\n" + RockBand3DeluxeLauncher.Controls.Display(keys["start"]) + " pause · Overdrive: complete a fill and hit green."
                : RockBand3DeluxeLauncher.Controls.Display(keys["strum_up"]) + " / " + RockBand3DeluxeLauncher.Controls.Display(keys["strum_down"]) + " strum · "
                    + RockBand3DeluxeLauncher.Controls.Display(keys["whammy"]) + " whammy\n" + RockBand3DeluxeLauncher.Controls.Display(keys["star_power"]) + " Overdrive · " + RockBand3DeluxeLauncher.Controls.Display(keys["start"]) + " pause";
        }
        // The summary may change height, so layout is refreshed before the frets repaint.
        RefreshLayout();
        frets.Invalidate();
    }

    void EditControls(object sender, EventArgs args) {
        // Cancelling the dialog leaves settings exactly as they were.
        using (var edit = new ControlsForm(settings, false)) {
            if (edit.ShowDialog(this) != DialogResult.OK) return;
            // The previous values are captured so that a failed save can put the in-memory
            // settings back.
            var originalKeys = settings.Keys; var originalDevice = settings.InputDevice; var originalProfiles = settings.DeviceBindings;
            var originalDrumKeys = settings.DrumKeys; var originalDrumProfiles = settings.DrumDeviceBindings; var originalInstrument = settings.Instrument;
            settings.Keys = edit.Bindings;
            settings.InputDevice = edit.DeviceId;
            settings.DeviceBindings = edit.DeviceProfiles;
            settings.Instrument = edit.Instrument;
            settings.DrumKeys = edit.DrumBindings;
            settings.DrumDeviceBindings = edit.DrumDeviceProfiles;
            try {
                // Saving happens before the display refresh, so a failed write leaves the old
                // labels on screen alongside the restored values.
                GameFiles.WriteJson(GameFiles.SettingsPath, settings);
                RefreshControls();
                status.Text = "Controls saved. They apply the next time you start the game.";
                status.ForeColor = Muted;
            } catch (Exception ex) {
                settings.Keys = originalKeys; settings.InputDevice = originalDevice; settings.DeviceBindings = originalProfiles;
                settings.DrumKeys = originalDrumKeys; settings.DrumDeviceBindings = originalDrumProfiles; settings.Instrument = originalInstrument;
                MessageBox.Show(this, "Could not save controls.\n\n" + ex.Message, "Controls", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Applies the toggle at once and saves it unless in preview. If the save fails, the setting
    /// and checkbox revert.
    /// </summary>
    void PerformanceChanged(object sender, EventArgs args) {
        bool old = settings.PerformanceMode;
        settings.PerformanceMode = performanceMode.Checked;
        if (preview) return;
        try { GameFiles.WriteJson(GameFiles.SettingsPath, settings); }
        catch (Exception ex) {
            // The handler is detached while the checkbox is reset, so the revert does not trigger
            // another save attempt.
            performanceMode.CheckedChanged -= PerformanceChanged;
            settings.PerformanceMode = old; performanceMode.Checked = old;
            performanceMode.CheckedChanged += PerformanceChanged;
            MessageBox.Show(this, "Could not save performance mode.\n\n" + ex.Message, "Performance mode", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Follows the same apply, save, and revert-on-failure pattern as performance mode, using the
    /// VSync setting.
    /// </summary>
    void VSyncChanged(object sender, EventArgs args) {
        bool old = settings.VSync;
        settings.VSync = vsync.Checked;
        if (preview) { return; }
        try { GameFiles.WriteJson(GameFiles.SettingsPath, settings); }
        catch (Exception ex) {
            // The handler is detached during the revert for the same reason: to avoid a recursive
            // save.
            vsync.CheckedChanged -= VSyncChanged;
            settings.VSync = old; vsync.Checked = old;
            vsync.CheckedChanged += VSyncChanged;
            MessageBox.Show(this, "Could not save VSync.\n\n" + ex.Message, "VSync", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Sizes of 16 and above use the display font and ignore style. Smaller sizes use the UI font
    /// with the given style, so the 29-point heading gets the display font and the 9-point hints do
    /// not.
    /// </summary>
    static Label AddLabel(Control parent, string text, Rectangle box, float size, FontStyle style, Color color) {
        return Aero.Label(parent, text, box, size >= 16 ? Aero.Display(size) : Aero.UI(size, style), color);
    }

    static Button MakeButton(string text, Rectangle box, bool primary) {
        return Aero.Button(text, box, primary);
    }

    /// <summary>
    /// The dialog opens in the folder of the current executable when that file still exists.
    /// Choosing a file stores it and revalidates immediately.
    /// </summary>
    async void Browse(object sender, EventArgs args) {
        using (var dialog = new OpenFileDialog {
            Title = "Choose Rock Band 3 Deluxe executable",
            Filter = "Game executable (default.xex)|default.xex|Xbox 360 executables (*.xex)|*.xex",
            CheckFileExists = true, Multiselect = false}) {
            if (!String.IsNullOrWhiteSpace(settings.XexPath) && File.Exists(settings.XexPath))
                dialog.InitialDirectory = Path.GetDirectoryName(settings.XexPath);
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                settings.XexPath = dialog.FileName; path.Value = dialog.FileName; await ValidateSelection();
            }
        }
    }

    /// <summary>
    /// Each call takes a new generation number. For example, browsing twice quickly gives 1 and
    /// then 2; when check 1 finishes, 1 ≠ 2, so its result is dropped.
    /// </summary>
    async Task ValidateSelection() {
        int current = ++validationGeneration;
        // The stale result is cleared and Play disabled, so nothing can start while the check is
        // pending.
        check = null; play.Enabled = false; status.ForeColor = Muted;
        status.Text = "Checking the executable and disc files…";
        // The path is copied so the background check tests the file that was selected when the
        // check began.
        string selected = settings.XexPath;
        var result = await Task.Run(() => GameFiles.Check(selected));
        if (IsDisposed || current != validationGeneration) return;
        check = result;
        ApplyCheck();
    }

    /// <summary>
    /// check must be non-null here.
    /// </summary>
    void ApplyCheck() {
        status.Text = check.Message; status.ForeColor = check.Ready ? Aero.Ready : Aero.Warning;
        play.Enabled = check.Ready; Invalidate();
    }

    /// <summary>
    /// Without a ready result, Play revalidates instead of starting, and the user has to press it
    /// again.
    /// </summary>
    async void Play(object sender, EventArgs args) {
        if (check == null || !check.Ready) { await ValidateSelection(); return; }
        // Only one game process, found by name, may run at a time.
        if (Process.GetProcessesByName("rockband3deluxe").Length > 0) {
            MessageBox.Show(this, "A game is already running. Close it before starting another.", "Game already running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ControllerDevices.State ignored;
        // A chosen controller must respond to a read before launch; the keyboard needs no such
        // check.
        if (!String.IsNullOrEmpty(settings.InputDevice) && settings.InputDevice != "keyboard" && !ControllerDevices.Read(settings.InputDevice, out ignored)) {
            MessageBox.Show(this, "The selected controller is disconnected. Connect it, or choose Keyboard in Edit controls.", "Connect your controller", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // These arrays line up with the order of the combo items, so the selected index picks the
        // matching width and height.
        int[] widths = { 1280, 1600, 1920 }, heights = { 720, 900, 1080 };
        settings.Width = widths[resolution.SelectedIndex];
        settings.Height = heights[resolution.SelectedIndex];
        settings.Fullscreen = fullscreen.Checked;
        settings.PerformanceMode = performanceMode.Checked;
        settings.VSync = vsync.Checked;
        settings.Volume = volume.Value;
        try {
            play.Enabled = false;
            game = GameFiles.Start(settings, check.Root);
            // A null process is turned into an exception so it reaches the same error dialog as a
            // failed start.
            if (game == null) throw new Exception("Windows could not start the game.");
            // Exited is subscribed before raising events is enabled so the handler is attached
            // when the exit event can start firing.
            game.Exited += GameExited;
            game.EnableRaisingEvents = true;
            status.Text = "The game is running.";
            // The launcher stays hidden while the game runs; GameExited shows it again.
            Hide();
        } catch (Exception ex) {
            play.Enabled = true;
            MessageBox.Show(this, "Could not start the game. Extract the package to a writable folder.\n\n" + ex.Message, "Could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }


    /// <summary>
    /// Exited arrives on a worker thread, so the UI work is posted to the form's thread. If posting
    /// fails with InvalidOperationException, for example when the window handle is gone, it is
    /// silently skipped.
    /// </summary>
    void GameExited(object sender, EventArgs args) {
        if (IsDisposed || Disposing) return;
        try { BeginInvoke((Action)(() => {
            int code = game.ExitCode; game.Dispose(); game = null;
            Show(); Activate(); play.Enabled = check != null && check.Ready;
            // Exit code 0 gives a neutral message. Any other code points the user to the logs in
            // warning colour.
            status.Text = code == 0 ? "Game closed. Ready to play again." : "The game closed. This session’s log is in Logs.";
            status.ForeColor = code == 0 ? Muted : Aero.Warning;
        })); } catch (InvalidOperationException) { }
    }

    void OpenFolder(string name) {
        // The folder is created under the app root if it is missing, then opened with the shell.
        // Any failure shows its message.
        try { string path = Path.Combine(GameFiles.AppRoot, name); Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not open folder"); }
    }

    /// <summary>
    /// A preview window does not take focus when shown.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return preview; } }

    /// <summary>
    /// Shows the form and processes pending messages so layout and painting finish. It then
    /// captures the whole window at its outer size and writes it as a PNG to output.
    /// </summary>
    public void Render(string output) {
        Show(); Application.DoEvents(); this.PerformLayout();
        using (var bitmap = new Bitmap(Width, Height)) {
            DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
            bitmap.Save(output, ImageFormat.Png);
        }
    }
}
}
