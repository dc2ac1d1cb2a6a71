using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RockBand3DeluxeLauncher;
using Xunit;

namespace RockBand3DeluxeLauncher.Tests {
public class ControllerTests : IDisposable {
    static readonly string StateFile = Path.Combine(GameFiles.AppRoot, "runtime", "beatles-input.txt");
    public ControllerTests() { Launcher.NoSettings(); File.Delete(StateFile); }
    public void Dispose() { File.Delete(StateFile); }

    static ControllerDevices.State State(ulong buttons, byte hat, params int[] axes) {
        var state = new ControllerDevices.State { Buttons = buttons, Hats = new byte[4], Axes = new int[16], HatCount = 1, AxisCount = axes.Length };
        state.Hats[0] = hat; axes.CopyTo(state.Axes, 0); return state;
    }

    [Fact]
    public void BindingRules() {
        foreach (string good in new[] { "", "button:0", "button:63", "hat:3:8", "axis:15:-150:-32768" }) Assert.True(ControllerDevices.ValidBinding(good), good);
        foreach (string bad in new[] { "button:64", "button:-1", "button:1:2", "hat:4:1", "hat:0:3", "axis:16:0:32767", "axis:0:0:100", "axis:0:32767:32767", "key:1", "button:x" }) Assert.False(ControllerDevices.ValidBinding(bad), bad);

        var bindings = ControllerDevices.Defaults("guitar");
        Assert.Null(ControllerDevices.Validate(bindings));
        bindings["green"] = "";
        Assert.Equal("Assign an input to Green fret.", ControllerDevices.Validate(bindings));
        bindings = ControllerDevices.Defaults("drums"); bindings["strum_up"] = bindings["strum_down"] = "";
        Assert.Equal("Assign a menu up or down input.", ControllerDevices.Validate(bindings, "drums"));
        bindings = ControllerDevices.Defaults("guitar"); bindings["whammy"] = "button:0";
        Assert.Equal("Button 1 is assigned to both Green fret and Whammy.", ControllerDevices.Validate(bindings));
        bindings = ControllerDevices.Defaults("guitar"); bindings["whammy"] = "axis:2:0:32767"; bindings["solo"] = "axis:2:-150:32767";
        Assert.Equal("Axis 3 + is assigned to both Whammy and Solo.", ControllerDevices.Validate(bindings));
        bindings["solo"] = "axis:2:-150:-32768";
        Assert.Null(ControllerDevices.Validate(bindings));

        Assert.Equal("button:2", ControllerDevices.Capture(State(1, 0), State(13, 1)));
        Assert.Equal("hat:0:4", ControllerDevices.Capture(State(1, 1), State(1, 5)));
        Assert.Equal("axis:1:-150:32767", ControllerDevices.Capture(State(0, 0, 0, -150), State(0, 0, 0, 20000)));
        Assert.Null(ControllerDevices.Capture(State(0, 0, 0, -150), State(0, 0, 0, 13850)));

        Assert.Equal(new[] { "Button 1", "D-pad ↑", "D-pad ← 2", "Axis 3 +", "Axis 3 −", "Unassigned" }, new[] { "button:0", "hat:0:1", "hat:1:8", "axis:2:0:32767", "axis:2:0:-32768", "" }.Select(ControllerDevices.Display));
        var normalized = ControllerDevices.Normalize(new Dictionary<string, string> { { "green", "button:9" }, { "red", null }, { "unknown", "button:1" } });
        Assert.Equal("button:9", normalized["green"]); Assert.Equal("", normalized["red"]); Assert.Equal("button:3", normalized["yellow"]); Assert.False(normalized.ContainsKey("unknown"));
        bindings = ControllerDevices.Defaults("guitar"); bindings["whammy"] = "axis:2:0:32767";
        Assert.Contains(";whammy=;star_power=button:6;solo=;", ControllerDevices.Serialize(bindings, "drums"));
    }

    [Fact]
    public void TheControllerIsListedCapturedAndSavedThroughTheDialog() {
        Assert.Empty(ControllerDevices.List());
        Assert.StartsWith("No controller connected.", ControllerDevices.Status);
        File.WriteAllText(StateFile, "buttons\nhats 0\naxes 0 0\n");
        var controller = ControllerDevices.List().Single();
        Assert.Equal("Select a device, then click an action to assign its button, D-pad or axis.", ControllerDevices.Status);
        using (var dialog = new ControlsForm(new Settings(), false)) {
            dialog.Show(); dialog.Activate();
            var device = Launcher.Find<ComboBox>(dialog, c => c.Items.Count > 0 && c.Items[0] is InputDevice);
            device.SelectedIndex = 1;
            Launcher.Button(dialog, "Button 1").PerformClick();
            File.WriteAllText(StateFile, "buttons 7\nhats 0\naxes 0 0\n");
            Launcher.Until(() => Launcher.Find<Button>(dialog, b => b.AccessibleName == "Green fret").Text == "Button 8");
            Launcher.Button(dialog, "Save").PerformClick();
            Assert.Equal("button:7", dialog.DeviceProfiles[controller.Id]["green"]);
            Assert.Equal(controller.Id, dialog.DeviceId);
        }
        var settings = new Settings { InputDevice = controller.Id };
        settings.DeviceBindings[controller.Id] = ControllerDevices.Defaults("guitar");
        Assert.Contains("\"--controller_device=" + controller.Id + "\" \"--controller_bindings=green=button:0;", GameFiles.Arguments(settings, "/game", "x.log"));
    }
}
}
