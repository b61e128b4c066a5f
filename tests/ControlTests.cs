/*
 * Checks the pure helpers behind control bindings and named control profiles. It covers scan-code
 * translation and reserved keys, user-facing labels for stored binding names, and saving, listing
 * and loading profile files. The profile tests derive from TempFolder, so each one writes into its
 * own directory, which is deleted afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ControlBindingTests
{
    [Fact]
    public void ScanCodesFollowTheKeysPhysicalPlace()
    {
        Assert.Equal(10, ControlBindings.ScanCode(34));  // G
        Assert.Equal(20, ControlBindings.ScanCode(16));  // Q
        Assert.Equal(29, ControlBindings.ScanCode(44));  // Z
        Assert.Equal(30, ControlBindings.ScanCode(2));   // 1
        Assert.Equal(58, ControlBindings.ScanCode(59));  // F1
        Assert.Equal(40, ControlBindings.ScanCode(28));  // Enter
        // Codes above 0xFF carry an extended flag. 0x148 must still resolve to a position, while
        // 0x100 has no mapping and yields 0.
        Assert.Equal(82, ControlBindings.ScanCode(0x148)); // Up arrow, extended
        Assert.Equal(0, ControlBindings.ScanCode(0x100));
        // ReservedScan takes the translated value rather than the raw code, so these checks hold
        // only while both functions agree on the same table.
        Assert.True(ControlBindings.ReservedScan(ControlBindings.ScanCode(15)));  // Tab
        Assert.True(ControlBindings.ReservedScan(ControlBindings.ScanCode(88)));  // F12
        Assert.False(ControlBindings.ReservedScan(ControlBindings.ScanCode(60))); // F2
    }

    [Fact]
    public void DisplayNamesBindingsForTheUser()
    {
        // An empty binding shows as "Unbound". The boolean selects gamepad naming, so "a" gets its
        // pad label only when the flag is true, and an unknown pad name such as "paddle9" passes
        // through unchanged.
        Assert.Equal("Unbound", ControlBindings.Display("", true));
        Assert.Equal("South (Xbox A)", ControlBindings.Display("a", true));
        Assert.Equal("a", ControlBindings.Display("a", false));
        Assert.Equal("paddle9", ControlBindings.Display("paddle9", true));
        // Key names are relabelled too when the flag is false; "Return" becomes "Enter".
        Assert.Equal("Enter", ControlBindings.Display("Return", false));
    }
}

public class ControlProfileTests : TempFolder
{
    [Fact]
    public void SavesAndLoadsANamedProfileWithOnlyControlKeys()
    {
        // Save keeps only control keys: the binding_ and stick_ entries survive and "volume" is
        // dropped, as the comparison after loading shows.
        ControlProfileManager.Save(Dir, "Pad 1", new Dictionary<string, string> {
            { "binding_key_b", "G" }, { "binding_pad_b", "righttrigger" }, { "stick_deadzone", "25" }, { "volume", "10" }
        }, false);
        Assert.True(ControlProfileManager.Exists(Dir, "Pad 1"));
        var loaded = ControlProfileManager.Load(Dir, "Pad 1");
        Assert.Equal(new Dictionary<string, string> { { "binding_key_b", "G" }, { "binding_pad_b", "righttrigger" }, { "stick_deadzone", "25" } }, loaded);
        // Saving over an existing profile throws unless the last argument is true. The overwrite
        // then replaces the stored values, so stick_deadzone reads back as "30".
        Assert.Throws<IOException>(() => ControlProfileManager.Save(Dir, "Pad 1", loaded, false));
        ControlProfileManager.Save(Dir, "Pad 1", new Dictionary<string, string> { { "stick_deadzone", "30" } }, true);
        Assert.Equal("30", ControlProfileManager.Load(Dir, "Pad 1")["stick_deadzone"]);
    }

    [Fact]
    public void NamesMustBeShortPlainAndUntrimmed()
    {
        // Letters, digits, underscore, hyphen and inner spaces are accepted, and 48 characters is
        // the limit. Names of 49 characters fail, as do empty names, leading or trailing spaces
        // and a slash.
        Assert.True(ControlProfileManager.ValidName("Pad_1-b c"));
        Assert.True(ControlProfileManager.ValidName(new string('a', 48)));
        foreach (var name in new[] { "", " Pad", "Pad ", "a/b", new string('a', 49) })
            Assert.False(ControlProfileManager.ValidName(name), name);
        // Load checks the name too, so a relative path such as "../x" throws IOException.
        Assert.Throws<IOException>(() => ControlProfileManager.Load(Dir, "../x"));
    }

    [Fact]
    public void ListsValidProfilesAndRefusesOnesWithoutControls()
    {
        // List returns, in name order, only .ini files whose base name is a valid profile name.
        // "bad name .ini" fails because of its trailing space, and notes.txt because of its
        // extension.
        Write("zeta.ini", "stick_sensitivity=100");
        Write("Alpha.ini", "volume=10");
        Write("bad name .ini", "stick_sensitivity=100");
        Write("notes.txt", "");
        Assert.Equal(new[] { "Alpha", "zeta" }, ControlProfileManager.List(Dir));
        Assert.Empty(ControlProfileManager.List(PathOf("missing")));
        // Listing does not check contents, but Load refuses a file with no control keys. So
        // "Alpha" is listed yet cannot be loaded. A missing file also throws, and a missing folder
        // lists as empty.
        Assert.Throws<IOException>(() => ControlProfileManager.Load(Dir, "Alpha"));
        Assert.Throws<IOException>(() => ControlProfileManager.Load(Dir, "missing"));
    }
}
