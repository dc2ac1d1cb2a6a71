using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RockBand3DeluxeLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RockBand3DeluxeLauncher.Tests {
public static class Launcher {
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(GameFiles.AppRoot, "../../../../stubs"));
    public static readonly string Xex = Path.Combine(Stubs, "game", "default.xex");
    static Launcher() { Environment.SetEnvironmentVariable("RB3DX_UPDATES_URL", "http://127.0.0.1:9/releases"); }
    /// <summary>
    /// Runs the built launcher as a script would, and returns its exit code.
    /// </summary>
    public static int Run(params string[] args) {
        using (var process = Process.Start(new ProcessStartInfo(Path.Combine(GameFiles.AppRoot, "RockBand3DeluxeLauncher.exe"), string.Join(" ", args.Select(GameFiles.Quote))) { UseShellExecute = false })) { process.WaitForExit(); return process.ExitCode; }
    }
    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c as T }.Concat(new[] { Find(c, match) })).FirstOrDefault(c => c != null && (match == null || match(c)));
    }
    public static Button Button(Control parent, string text) { return Find<Button>(parent, b => b.Text == text); }
    public static object Call(object target, string method, params object[] args) { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args); }
    /// <summary>
    /// Pumps messages until the condition holds, so async handlers and timers run.
    /// </summary>
    public static void Until(Func<bool> condition, int seconds = 15) {
        var watch = Stopwatch.StartNew();
        while (!condition()) { Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out"); Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }
    /// <summary>
    /// Presses a key in a form as the keyboard would.
    /// </summary>
    public static void Key(Form form, Keys key) { var message = new Message(); Call(form, "ProcessCmdKey", message, key); }
    public static void NoSettings() { File.Delete(GameFiles.SettingsPath); }
}

public class LauncherTests {
    public LauncherTests() { Launcher.NoSettings(); }

    [Fact]
    public void TickedBoxesAreSavedAtOnceAndShownOnTheNextStart() {
        using (var form = new LauncherForm(null, false)) {
            Launcher.Find<CheckBox>(form, c => c.Name == "vsync").Checked = true;
            Launcher.Find<CheckBox>(form, c => c.Name == "performanceMode").Checked = false;
        }
        using (var form = new LauncherForm(null, false)) {
            Assert.True(Launcher.Find<CheckBox>(form, c => c.Name == "vsync").Checked);
            Assert.False(Launcher.Find<CheckBox>(form, c => c.Name == "performanceMode").Checked);
        }
    }

    [Fact]
    public void ArrowKeysMoveTheVolumeAndItsPercentage() {
        using (var form = new LauncherForm(null, true)) {
            var slider = Launcher.Find<GlassSlider>(form);
            Launcher.Call(slider, "OnKeyDown", new KeyEventArgs(Keys.Left));
            Assert.Equal(99, slider.Value);
            Assert.NotNull(Launcher.Find<Label>(form, l => l.Text == "99%"));
        }
    }

    [Fact]
    public void EditControlsSavesKeysAndInstrumentAndTheLauncherShowsThem() {
        using (var form = new LauncherForm(null, false)) {
            form.Show();
            Edit(form, dialog => { Launcher.Button(dialog, "1").PerformClick(); Launcher.Key(dialog, Keys.Q); });
            Assert.Equal("Q", GameFiles.LoadSettings().Keys["green"]);
            Assert.Equal("Q", Launcher.Find<Frets>(form).KeyLabels[0]);
            Edit(form, dialog => Launcher.Find<ComboBox>(dialog, c => c.Items.Contains("Drums")).SelectedIndex = 1);
            Assert.Equal("drums", GameFiles.LoadSettings().Instrument);
            Assert.NotNull(Launcher.Find<Label>(form, l => l.Text == "Drums"));
        }
    }

    static void Edit(LauncherForm form, Action<ControlsForm> change) {
        EventHandler idle = null;
        idle = delegate {
            var dialog = Application.OpenForms.OfType<ControlsForm>().FirstOrDefault();
            if (dialog == null || !dialog.Visible) return;
            Application.Idle -= idle; change(dialog); Launcher.Button(dialog, "Save").PerformClick();
        };
        Application.Idle += idle;
        Launcher.Button(form, "Edit controls").PerformClick();
    }

    [Fact]
    public void ControlsDialogRefusesProblemsAndRestoresDefaults() {
        using (var dialog = new ControlsForm(Controls.Defaults("guitar"), true)) {
            dialog.Show();
            var save = Launcher.Button(dialog, "Save");
            Launcher.Find<Button>(dialog, b => b.AccessibleName == "Clear Green fret").PerformClick();
            Assert.False(save.Enabled);
            Assert.NotNull(Launcher.Find<Label>(dialog, l => l.Text == "Assign an input to Green fret."));
            Launcher.Button(dialog, "Restore defaults").PerformClick();
            Assert.True(save.Enabled);
            Launcher.Button(dialog, "2").PerformClick(); Launcher.Key(dialog, Keys.D1);
            Assert.NotNull(Launcher.Find<Label>(dialog, l => l.Text == "1 is assigned to both Green fret and Red fret."));
            Launcher.Find<ComboBox>(dialog, c => c.Items.Contains("Drums")).SelectedIndex = 1;
            Assert.NotNull(Launcher.Find<Label>(dialog, l => l.Text == "Kick pedal"));
            Assert.Null(Launcher.Find<Label>(dialog, l => l.Text == "Whammy"));
            Launcher.Button(dialog, "Cancel").PerformClick();
            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
        }
        Assert.False(File.Exists(GameFiles.SettingsPath));
    }

    [Fact]
    public void RenderModesWriteAnIconAndPicturesOfTheWindows() {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        Assert.Equal(0, Launcher.Run("--render-icon", Path.Combine(folder, "out.ico")));
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, File.ReadAllBytes(Path.Combine(folder, "out.ico")).Take(6));
        Assert.Equal(0, Launcher.Run("--render-preview", Path.Combine(folder, "launcher.png")));
        using (var picture = Image.FromFile(Path.Combine(folder, "launcher.png"))) Assert.Equal(new Size(1000, 700), picture.Size);
        Assert.Equal(0, Launcher.Run("--render-controls", Path.Combine(folder, "controls.png")));
        using (var picture = Image.FromFile(Path.Combine(folder, "controls.png"))) Assert.Equal(new Size(940, 860), picture.Size);
    }

    [Fact]
    public void KeyboardRules() {
        var keys = Controls.Defaults("guitar");
        Assert.Null(Controls.Validate(keys));
        keys["start"] = "";
        Assert.Equal("Assign an input to Start / pause.", Controls.Validate(keys));
        keys = Controls.Defaults("guitar"); keys["strum_up"] = keys["strum_down"] = "";
        Assert.Equal("Assign at least one strum input.", Controls.Validate(keys));
        Assert.Equal("Assign a menu up or down input.", Controls.Validate(Controls.Normalize(keys, "drums"), "drums"));
        keys = Controls.Defaults("guitar"); keys["whammy"] = "1";
        Assert.Equal("1 is assigned to both Green fret and Whammy.", Controls.Validate(keys));
        keys = Controls.Defaults("guitar"); keys["menu_select"] = "1";
        Assert.Null(Controls.Validate(keys));
        keys["solo"] = "Hyper";
        Assert.Equal("Assign a valid input to Solo.", Controls.Validate(keys));
        Assert.Null(Controls.Validate(keys, "drums"));

        var normalized = Controls.Normalize(new Dictionary<string, string> { { "green", "Q" }, { "red", null }, { "unknown", "W" } });
        Assert.Equal("Q", normalized["green"]); Assert.Equal("", normalized["red"]); Assert.Equal("3", normalized["yellow"]);
        Assert.False(normalized.ContainsKey("unknown"));
        var drums = Controls.Defaults("drums");
        Assert.Equal("", drums["whammy"]); Assert.Equal("", drums["solo"]); Assert.Equal("5", drums["orange"]);

        Assert.Equal("--keyboard_bindings=green=1;red=2;yellow=3;blue=4;orange=5;strum_up=Up;strum_down=Down;whammy=Shift;star_power=Space;solo=Control;start=Escape;menu_left=Left;menu_right=Right;menu_select=Return;menu_back=Backspace", Controls.Arguments(Controls.Defaults("guitar"), "guitar").Single());
        Assert.Contains(";whammy=;star_power=Space;solo=;", Controls.Arguments(Controls.Defaults("guitar"), "drums").Single());
        keys = Controls.Defaults("guitar"); keys["green"] = "";
        Assert.Throws<ArgumentException>(() => Controls.Arguments(keys, "guitar").ToList());
    }
}
}
