using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RockBand3DeluxeLauncher;
using Xunit;

namespace RockBand3DeluxeLauncher.Tests {
public class GameFilesTests {
    /// <summary>
    /// A copy of the stand-in game, to change without touching stubs/.
    /// </summary>
    static string CopyOfGame() {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Path.Combine(Launcher.Stubs, "game"), "*", SearchOption.AllDirectories)) {
            string target = folder + file.Substring(Path.Combine(Launcher.Stubs, "game").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target);
        }
        return folder;
    }

    [Fact]
    public void CheckNamesWhatIsWrongWithTheGameFolder() {
        CheckResult ready = GameFiles.Check(Launcher.Xex);
        Assert.True(ready.Ready); Assert.Equal("Deluxe files found. Ready to play.", ready.Message); Assert.Equal(Path.Combine(Launcher.Stubs, "game"), ready.Root);
        string game = CopyOfGame();
        File.Copy(Path.Combine(Launcher.Stubs, "game-characters", "gen", "patch_xbox_0.ark"), Path.Combine(game, "gen", "patch_xbox_0.ark"), true);
        Assert.Equal("Custom Characters files found. Ready to play.", GameFiles.Check(Path.Combine(game, "default.xex")).Message);
        File.AppendAllText(Path.Combine(game, "gen", "patch_xbox_0.ark"), "!");
        Assert.StartsWith("The Deluxe patch archives are incomplete", GameFiles.Check(Path.Combine(game, "default.xex")).Message);
        game = CopyOfGame(); File.AppendAllText(Path.Combine(game, "gen", "main_xbox.hdr"), "!");
        Assert.Equal("Some game files are incomplete or from another version: gen/main_xbox.hdr. Check your disc extraction.", GameFiles.Check(Path.Combine(game, "default.xex")).Message);
        File.Delete(Path.Combine(game, "gen", "main_xbox.hdr")); File.Delete(Path.Combine(game, "gen", "main_xbox_0.ark"));
        Assert.StartsWith("Missing game files: gen/main_xbox.hdr, gen/main_xbox_0.ark. Prepare", GameFiles.Check(Path.Combine(game, "default.xex")).Message);
        File.AppendAllText(Path.Combine(game, "default.xex"), "!");
        CheckResult changed = GameFiles.Check(Path.Combine(game, "default.xex"));
        Assert.Equal("Choose the supported Rock Band 3 Deluxe default.xex.", changed.Message); Assert.Equal(64, changed.Hash.Length); Assert.Null(changed.Root);
        File.Move(Path.Combine(game, "default.xex"), Path.Combine(game, "other.xex"));
        Assert.Equal("The executable must be named default.xex inside the game folder.", GameFiles.Check(Path.Combine(game, "other.xex")).Message);
        Assert.Equal("Choose default.xex from the prepared Deluxe folder.", GameFiles.Check(Path.Combine(game, "default.xex")).Message);
    }

    [Fact]
    public void QuoteEscapesForTheWindowsParser() {
        Assert.Equal("\"C:\\a b\\\\\"", GameFiles.Quote("C:\\a b\\"));
        Assert.Equal("\"a\\\"b\"", GameFiles.Quote("a\"b"));
        Assert.Equal("\"a\\\\\\\"b\"", GameFiles.Quote("a\\\"b"));
    }

    [Fact]
    public void ArgumentsClampTheVolumeAndUseTheInstrumentsKeys() {
        var settings = new Settings { Volume = 150, Instrument = "drums" };
        settings.DrumKeys["green"] = "G";
        string arguments = GameFiles.Arguments(settings, "C:\\Games\\RB3", "x.log");
        Assert.Contains("\"--game_data_root=C:/Games/RB3\"", arguments);
        Assert.Contains("\"--game_volume=100\"", arguments);
        Assert.Contains("\"--input_instrument=drums\"", arguments);
        Assert.Contains("\"--keyboard_bindings=green=G;red=2;", arguments);
        settings.Volume = -5;
        Assert.Contains("\"--game_volume=0\"", GameFiles.Arguments(settings, "C:/Games/RB3", "x.log"));
    }

    [Fact]
    public void SelfTestAndLaunchOnceRunFromTheCommandLine() {
        string report = Path.GetTempFileName();
        Assert.Equal(0, Launcher.Run("--self-test", report, Launcher.Xex));
        string text = File.ReadAllText(report);
        Assert.Contains("ready=True\nmessage=Deluxe files found. Ready to play.\nhash=", text);
        Assert.Contains("\"--keyboard_bindings=green=1;", text);
        string game = CopyOfGame(); File.Delete(Path.Combine(game, "gen", "main_xbox.hdr"));
        Assert.Equal(2, Launcher.Run("--self-test", report, Path.Combine(game, "default.xex")));
        Assert.Contains("ready=False\nmessage=Missing game files: gen/main_xbox.hdr.", File.ReadAllText(report));

        GameFiles.WriteJson(GameFiles.SettingsPath, new Settings { XexPath = Launcher.Xex, Width = 1920 });
        Assert.Equal(0, Launcher.Run("--launch-once", report, Launcher.Xex));
        using (var game0 = Process.GetProcessById(int.Parse(File.ReadAllText(report)))) {
            string log = Directory.GetFiles(Path.Combine(GameFiles.AppRoot, "logs"), "game-*.log").OrderBy(File.GetLastWriteTimeUtc).Last();
            Launcher.Until(() => File.ReadAllText(log).Contains("--controller_device=keyboard"));
            Assert.Contains("rockband3deluxe", Process.GetProcessesByName("rockband3deluxe").Select(p => p.ProcessName));
            game0.Kill();
        }
        Launcher.Until(() => Process.GetProcessesByName("rockband3deluxe").Length == 0);
        Assert.Equal(1920, GameFiles.LoadSettings().Width);

        // With no display the window fails to open, and the game file that --xex names stays as it was.
        string xex = Path.Combine(CopyOfGame(), "default.xex"), display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", null);
        try { Launcher.Run("--xex", xex); } finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
        Assert.True(GameFiles.Check(xex).Ready);
    }

    static void Stop(Process game, string signal) { Process.Start("kill", signal + " " + game.Id).WaitForExit(); }

    [Fact]
    public void PlayStartsTheGameAndComesBackWhenItCloses() {
        Launcher.NoSettings();
        using (var form = new LauncherForm(Launcher.Xex, false)) {
            form.Show();
            var play = Launcher.Button(form, "Play");
            Launcher.Until(() => play.Enabled);
            Launcher.Find<ComboBox>(form).SelectedIndex = 2;
            play.PerformClick();
            Assert.False(form.Visible);
            Process game = Process.GetProcessesByName("rockband3deluxe").Single();
            Assert.Contains("--window_width=1920 --window_height=1080", File.ReadAllText(Directory.GetFiles(Path.Combine(GameFiles.AppRoot, "logs")).OrderBy(File.GetLastWriteTimeUtc).Last()));
            Assert.Equal(1920, GameFiles.LoadSettings().Width);
            string said = null;
            EventHandler idle = null;
            idle = delegate { var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Game already running"); if (box == null) return; Application.Idle -= idle; said = box.Text; box.Close(); };
            Application.Idle += idle;
            Launcher.Call(form, "Play", null, EventArgs.Empty);
            Assert.Equal("Game already running", said);
            Assert.Single(Process.GetProcessesByName("rockband3deluxe"));
            Stop(game, "-TERM");
            Launcher.Until(() => form.Visible);
            Assert.NotNull(Launcher.Find<Label>(form, l => l.Text == "Game closed. Ready to play again."));
            play.PerformClick();
            Stop(Process.GetProcessesByName("rockband3deluxe").Single(), "-KILL");
            Launcher.Until(() => form.Visible);
            Assert.NotNull(Launcher.Find<Label>(form, l => l.Text == "The game closed. This session’s log is in Logs."));
        }
    }
}
}
