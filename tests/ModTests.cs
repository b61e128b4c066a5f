/*
 * Tests ModManager's folder-based mods under mods/game and one regional folder beside them. Load
 * order comes from the folder names plus an optional .order file, and a mod is off while it holds
 * a file named disabled. Profiles save order and enabled state into .ini files, and conflict
 * reporting walks the enabled mods in order, with the regional folder last.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ModTests : TempFolder
{
    string Mods { get { return PathOf("mods/game"); } }
    string Regional { get { return PathOf("mods/00040000001b2900"); } }

    [Fact]
    public void OrdersByTheOrderFileAndMovesBySwapping()
    {
        foreach (var mod in new[] { "a", "B", "C" }) Directory.CreateDirectory(Path.Combine(Mods, mod));
        // Without an .order file, mods come in name order ignoring case.
        Assert.Equal(new[] { "a", "B", "C" }, ModManager.Ordered(Mods));
        // Names in .order are matched ignoring case, and unknown or repeated entries are skipped.
        // Mods that are not listed follow in name order, giving C, a, B.
        Write("mods/game/.order", "c\nx\nc\n");
        Assert.Equal(new[] { "C", "a", "B" }, ModManager.Ordered(Mods));

        // Move swaps rather than shifts. "b" at index 2 moved by -2 trades places with C at index
        // 0, giving B, a, C, and the order is written back with each mod's own casing.
        ModManager.Move(Mods, "b", -2);
        Assert.Equal(new[] { "B", "a", "C" }, ModManager.Ordered(Mods));
        Assert.Equal(new[] { "B", "a", "C" }, File.ReadAllLines(Path.Combine(Mods, ".order")));
        // An offset past either end, or an unknown name, leaves the order unchanged. A missing
        // folder gives an empty list.
        ModManager.Move(Mods, "B", -1);
        ModManager.Move(Mods, "missing", 1);
        Assert.Equal(new[] { "B", "a", "C" }, ModManager.Ordered(Mods));
        Assert.Empty(ModManager.Ordered(PathOf("none")));
    }

    [Fact]
    public void TogglesAModOnAndOff()
    {
        var mod = Path.Combine(Mods, "Faster");
        Directory.CreateDirectory(mod);
        // Toggle matches the name ignoring case and flips state by adding or removing the disabled
        // file. An unknown mod throws IOException.
        ModManager.Toggle(Mods, "faster");
        Assert.False(ModManager.Enabled(mod));
        Assert.True(File.Exists(Path.Combine(mod, "disabled")));
        ModManager.Toggle(Mods, "Faster");
        Assert.True(ModManager.Enabled(mod));
        Assert.Throws<IOException>(() => ModManager.Toggle(Mods, "missing"));
    }

    [Fact]
    public void ReportsOverlapsInLoadOrder()
    {
        Write("mods/game/one/romfs/data/menu.bin", "");
        Write("mods/game/two/romfs/data/menu.bin", "");
        Write("mods/game/one/loose/a/face.xi", "");
        Write("mods/game/two/loose/b/face.xi", "");
        Write("mods/game/one/textures/0123456789abcdef_one.png", "");
        Write("mods/game/two/textures/hd/0123456789ABCDEF_two.png", "");
        Write("mods/game/two/romfs/data/only-two.bin", "");
        Write("mods/game/two/code.ips", "");
        Write("mods/game/off/romfs/data/menu.bin", "");
        Write("mods/game/off/disabled", "");
        Write("mods/00040000001b2900/romfs/data/menu.bin", "");
        Write("mods/00040000001b2900/loose/a/face.xi", "");

        // Each line names the shared file, its kind and the earlier → later mod. Romfs compares
        // relative paths, loose compares bare file names, and textures compare the prefix before
        // "_" in any subfolder, shown upper-case. The disabled "off" is skipped and only-two.bin
        // has no partner. code.ips gives its own warning, and the regional folder is labelled
        // EUR-specific and compared last.
        Assert.Equal(new[] {
            "data/menu.bin (romfs): one → two",
            "face.xi (loose): one → two",
            "0123456789ABCDEF (textures): one → two",
            "two: executable code patches are unsupported by the pinned native build.",
            "data/menu.bin (romfs): two → EUR-specific"
        }, ModManager.Conflicts(Mods, Regional));
        // Turning the regional patch off removes its line, leaving four.
        ModManager.SetRegional(Regional, false);
        Assert.Equal(4, ModManager.Conflicts(Mods, Regional).Length);
    }

    [Fact]
    public void RestoreOriginalDisablesEveryModAndTheRegionalPatch()
    {
        Directory.CreateDirectory(Path.Combine(Mods, "one"));
        Write("mods/game/two/disabled", "");
        Directory.CreateDirectory(Regional);
        // RestoreOriginal disables every mod, including ones already off, and also the regional
        // folder.
        ModManager.RestoreOriginal(Mods, Regional);
        Assert.DoesNotContain(ModManager.Ordered(Mods), m => ModManager.Enabled(Path.Combine(Mods, m)));
        Assert.False(ModManager.Enabled(Regional));
    }

    [Fact]
    public void ProfilesRestoreOrderAndEnabledMods()
    {
        foreach (var mod in new[] { "one", "two", "three" }) Directory.CreateDirectory(Path.Combine(Mods, mod));
        Directory.CreateDirectory(Regional);
        // Name order is one, three, two, so this swap makes the saved order one, two, three, with
        // "one" disabled.
        ModManager.Move(Mods, "two", -1);
        ModManager.Toggle(Mods, "one");
        var profiles = PathOf("launcher-data/mod-profiles");
        ModManager.SaveProfile(Mods, Regional, profiles, "Story", false);
        Assert.True(ModManager.ProfileExists(profiles, "Story"));
        Assert.Equal(new[] { "Story" }, ModManager.Profiles(profiles));
        Assert.Throws<IOException>(() => ModManager.SaveProfile(Mods, Regional, profiles, "Story", false));

        ModManager.RestoreOriginal(Mods, Regional);
        ModManager.Move(Mods, "one", 1);
        Directory.CreateDirectory(Path.Combine(Mods, "four"));
        // Loading restores the saved order and appends the unlisted "four". It enables exactly the
        // saved mods, so "four" stays off, and it turns the regional patch back on.
        ModManager.LoadProfile(Mods, Regional, profiles, "Story");

        Assert.Equal(new[] { "one", "two", "three", "four" }, ModManager.Ordered(Mods));
        Assert.Equal(new[] { "two", "three" }, ModManager.Ordered(Mods).Where(m => ModManager.Enabled(Path.Combine(Mods, m))));
        Assert.True(ModManager.Enabled(Regional));
        Write("launcher-data/mod-profiles/Broken.ini", "regional=1");
        // A profile holding only the regional flag and no mod data is refused with IOException.
        Assert.Throws<IOException>(() => ModManager.LoadProfile(Mods, Regional, profiles, "Broken"));
    }
}
