using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RockBand3DeluxeLauncher {
/// <summary>
/// The keyboard's actions and bindings. Keys are the names that ControlsForm.KeyName gives.
/// </summary>
public static class Controls {
    /// <summary>
    /// ControllerDevices.Defaults fills these by position. The two menu buttons send the same
    /// Output as green and red, so they may share an input with them.
    /// </summary>
    public static readonly ControlAction[] Actions = {
        new ControlAction("green", "Green fret", "1", "A"), new ControlAction("red", "Red fret", "2", "B"),
        new ControlAction("yellow", "Yellow fret", "3", "Y"), new ControlAction("blue", "Blue fret", "4", "X"),
        new ControlAction("orange", "Orange fret", "5", "LB"), new ControlAction("strum_up", "Strum up", "Up", "DpadUp"),
        new ControlAction("strum_down", "Strum down", "Down", "DpadDown"), new ControlAction("whammy", "Whammy", "Shift", "RightStickX"),
        new ControlAction("star_power", "Overdrive", "Space", "Back"), new ControlAction("solo", "Solo", "Control", "Solo"),
        new ControlAction("start", "Start / pause", "Escape", "Start"), new ControlAction("menu_left", "Menu left", "Left", "DpadLeft"),
        new ControlAction("menu_right", "Menu right", "Right", "DpadRight"), new ControlAction("menu_select", "Menu select", "Return", "A"),
        new ControlAction("menu_back", "Menu back", "Backspace", "B")
    };
    static readonly Dictionary<string, string> DrumLabels = new Dictionary<string, string> {
        { "green", "Green pad" }, { "red", "Red pad" }, { "yellow", "Yellow pad" }, { "blue", "Blue pad" }, { "orange", "Kick pedal" }, { "strum_up", "Menu up" }, { "strum_down", "Menu down" }
    };
    static readonly HashSet<string> KeyNames = new HashSet<string>(Enum.GetValues(typeof(Keys)).Cast<Keys>().Select(ControlsForm.KeyName).Where(name => name != null));
    /// <summary>
    /// Drums have no whammy and no solo, and their pads, kick pedal and menu keys are labelled for
    /// drums.
    /// </summary>
    public static ControlAction[] ForInstrument(string instrument) {
        if (instrument != "drums") return Actions;
        return Actions.Where(a => a.Id != "whammy" && a.Id != "solo").Select(a => DrumLabels.ContainsKey(a.Id) ? new ControlAction(a.Id, DrumLabels[a.Id], a.Default, a.Output) : a).ToArray();
    }
    public static Dictionary<string, string> Defaults(string instrument = "guitar") {
        return Actions.ToDictionary(a => a.Id, a => instrument == "drums" && (a.Id == "whammy" || a.Id == "solo") ? "" : a.Default);
    }
    /// <summary>
    /// As ControllerDevices.Normalize: present keys keep their value (null becomes ""), missing
    /// ones take the default, and unknown ones are dropped.
    /// </summary>
    public static Dictionary<string, string> Normalize(Dictionary<string, string> source, string instrument = "guitar") {
        var defaults = Defaults(instrument);
        return Actions.ToDictionary(a => a.Id, a => source != null && source.ContainsKey(a.Id) ? source[a.Id] ?? "" : defaults[a.Id]);
    }
    public static string Display(string key) { return string.IsNullOrEmpty(key) ? "Unassigned" : key; }
    /// <summary>
    /// The rules of ControllerDevices.Validate, for key names.
    /// </summary>
    public static string Validate(Dictionary<string, string> bindings, string instrument = "guitar") {
        return ControllerDevices.Validate(bindings, instrument, IsKey, Display);
    }
    static bool IsKey(string key) { return string.IsNullOrEmpty(key) || KeyNames.Contains(key); }
    /// <summary>
    /// One flag holding the bindings as ControllerDevices.Serialize writes them, under the key rules.
    /// </summary>
    public static IEnumerable<string> Arguments(Dictionary<string, string> keys, string instrument) {
        return new[] { "--keyboard_bindings=" + ControllerDevices.Serialize(keys, instrument, IsKey, Display) };
    }
}
}
