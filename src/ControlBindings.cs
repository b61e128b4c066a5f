/*
 * Describes each emulated console button with its keyboard key and controller button name, turns
 * stored values into on-screen text, and converts Windows keyboard scan codes into a second
 * numbering used for key bindings. Ids are the handle shared across the file: the Left, Right and
 * Circle arrays list ids, and Find looks them up in All. The pad-name table serves both Display
 * and ControllerButtons, so a name added there becomes both selectable and labelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class ControlBindings
{
    /// <summary>
    /// One button's id, visible label, default keyboard key and default controller button name.
    /// </summary>
    internal sealed class Binding
    {
        internal readonly string Id, Label, Key, Pad;
        internal Binding(string id, string label, string key, string pad)
        {
            Id = id; Label = label; Key = key; Pad = pad;
        }
    }
    /// <summary>
    /// The four circle pad entries have an empty Pad, so Display shows them as "Unbound" in
    /// controller mode. For the face buttons Pad is crossed against Id: id "a" uses pad "b", id "x"
    /// uses pad "y", and the reverse.
    /// </summary>
    internal static readonly Binding[] All =
    {
        new Binding("l", "L", "Q", "leftshoulder"),
        new Binding("zl", "ZL", "1", "lefttrigger"),
        new Binding("r", "R", "E", "rightshoulder"),
        new Binding("zr", "ZR", "3", "righttrigger"),
        new Binding("up", "D-pad Up", "Up", "dpup"),
        new Binding("down", "D-pad Down", "Down", "dpdown"),
        new Binding("left", "D-pad Left", "Left", "dpleft"),
        new Binding("right", "D-pad Right", "Right", "dpright"),
        new Binding("a", "A · Confirm", "K", "b"),
        new Binding("b", "B · Cancel", "J", "a"),
        new Binding("x", "X · Menu", "I", "y"),
        new Binding("y", "Y", "U", "x"),
        new Binding("select", "Select", "Backspace", "back"),
        new Binding("start", "Start", "Return", "start"),
        new Binding("circle_up", "Circle Pad Up", "W", ""),
        new Binding("circle_down", "Circle Pad Down", "S", ""),
        new Binding("circle_left", "Circle Pad Left", "A", ""),
        new Binding("circle_right", "Circle Pad Right", "D", "")
    };

    /// <summary>
    /// These arrays group ids only; each id here must also appear in All, or Find returns null for
    /// it.
    /// </summary>
    internal static readonly string[] Left = { "l", "zl", "up", "down", "left", "right", "select" };
    internal static readonly string[] Right = { "r", "zr", "x", "y", "a", "b", "start" };
    internal static readonly string[] Circle = { "circle_up", "circle_down", "circle_left", "circle_right" };

    /// <summary>
    /// Linear search with case-sensitive comparison; an unknown id or a wrong case gives null.
    /// </summary>
    internal static Binding Find(string id)
    {
        return All.FirstOrDefault(x => x.Id == id);
    }
    /// <summary>
    /// Keys are matched ignoring case, so "DPUP" and "dpup" find the same label.
    /// </summary>
    private static readonly Dictionary<string, string> PadLabels =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"a", "South (Xbox A)"}, {"b", "East (Xbox B)"}, {"x", "West (Xbox X)"}, {"y", "North (Xbox Y)"},
            {"leftshoulder", "Left bumper"}, {"rightshoulder", "Right bumper"}, {"lefttrigger", "Left trigger"},
            {"righttrigger", "Right trigger"}, {"back", "View / Back"}, {"start", "Menu / Start"},
            {"leftstick", "L3"}, {"rightstick", "R3"}, {"dpup", "D-pad Up"}, {"dpdown", "D-pad Down"},
            {"dpleft", "D-pad Left"}, {"dpright", "D-pad Right"}, {"misc1", "Share / Capture"},
            {"paddle1", "Right paddle 1"}, {"paddle2", "Left paddle 1"}, {"paddle3", "Right paddle 2"},
            {"paddle4", "Left paddle 2"}, {"touchpad", "Touchpad click"}, {"misc2", "Extra button 2"},
            {"misc3", "Extra button 3"}, {"misc4", "Extra button 4"}, {"misc5", "Extra button 5"}, {"misc6", "Extra button 6"}
        };
    /// <summary>
    /// Every pad name except "rightstick" is offered; "leftstick" stays in the list.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> ControllerButtons()
    {
        return PadLabels.Where(x => x.Key != "rightstick");
    }
    /// <summary>
    /// Null or empty gives "Unbound". With pad true a known name gives its label, for example "b"
    /// gives "East (Xbox B)". Any other value is shown as stored, except an exact "Return", which
    /// reads "Enter".
    /// </summary>
    internal static string Display(string value, bool pad)
    {
        if (string.IsNullOrEmpty(value)) return "Unbound";
        string label;
        if (pad && PadLabels.TryGetValue(value, out label)) return label;
        return value == "Return" ? "Enter" : value;
    }
    private static readonly Dictionary<int, int> OtherScans = new Dictionary<int, int>
    {
        {1, 41}, {12, 45}, {13, 46}, {14, 42}, {15, 43}, {26, 47}, {27, 48}, {28, 40}, {29, 224},
        {39, 51}, {40, 52}, {41, 53}, {42, 225}, {43, 49}, {51, 54}, {52, 55}, {53, 56}, {54, 229},
        {55, 85}, {56, 226}, {57, 44}, {58, 57}, {70, 71}, {71, 95}, {72, 96}, {73, 97}, {74, 86},
        {75, 92}, {76, 93}, {77, 94}, {78, 87}, {79, 89}, {80, 90}, {81, 91}, {82, 98}, {83, 99},
        {86, 100}, {87, 68}, {88, 69}, {325, 83}, {284, 88}, {285, 228}, {309, 84}, {311, 70},
        {312, 230}, {327, 74}, {328, 82}, {329, 75}, {331, 80}, {333, 79}, {335, 77}, {336, 81},
        {337, 78}, {338, 73}, {339, 76}
    };
    /// <summary>
    /// Contiguous key rows are computed and everything else comes from OtherScans; an unlisted code
    /// gives 0.
    /// </summary>
    internal static int ScanCode(int winScan)
    {
        if (winScan >= 2 && winScan <= 11) return 30 + winScan - 2;             // 1-0
        // Each row's offset picks a letter, and its distance from 'A' is added to 4: 16 gives 'Q',
        // so 4 + 16 = 20; 17 gives 'W', so 26.
        if (winScan >= 16 && winScan <= 25) return 4 + "QWERTYUIOP"[winScan - 16] - 'A';
        if (winScan >= 30 && winScan <= 38) return 4 + "ASDFGHJKL"[winScan - 30] - 'A';
        if (winScan >= 44 && winScan <= 50) return 4 + "ZXCVBNM"[winScan - 44] - 'A';
        // 59 maps to 58 and 68 maps to 67.
        if (winScan >= 59 && winScan <= 68) return 58 + winScan - 59;
        int other;
        return OtherScans.TryGetValue(winScan, out other) ? other : 0;
    }
    /// <summary>
    /// True only for 43 and for 62 through 69 inclusive.
    /// </summary>
    internal static bool ReservedScan(int scan)
    {
        return scan == 43 || (scan >= 62 && scan <= 69);
    }
}
