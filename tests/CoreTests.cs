/*
 * Exercises LauncherCore and CompactLayout against real files in a temporary folder. BuildInstall
 * lays out what the builder produces: a cartridge, the game executable in dist/ and a
 * build-manifest.json with the fields TryInstall checks. A named change breaks exactly one of
 * those, which drives each refusal message. The other tests cover the settings file format,
 * cartridge discovery, recursive copying, and migrating a flat install so the builder sits under
 * tools/.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

public class CoreTests : TempFolder
{
    /// <summary>The game's file name, read from the code of TryInstall that looks for it.</summary>
    static readonly string Game = Regex.Match(ResourceTests.Source("LauncherCore.cs"), @"Path\.Combine\(folder, ""([^""]+\.exe)""\)").Groups[1].Value;

    /// <summary>Writes a build into dist/ as the builder does; change alters the manifest first.</summary>
    LauncherCore BuildInstall(string change = null)
    {
        var rom = Write("game.3ds", "cartridge");
        var exe = Write("dist/" + Game, "native game");
        // The manifest holds the launcher's own version and upper-cased code hash, the cartridge
        // path and the hash of the executable as written. With no change, the build passes every
        // check.
        var manifest = new Dictionary<string, object> {
            { "version", LauncherCore.Version }, { "title_id", "00040000001B2900" }, { "code_sha256", LauncherCore.CodeHash.ToUpperInvariant() },
            { "cartridge", rom }, { "game_exe_sha256", LauncherUpdater.HashFile(exe) }
        };
        // Each change value puts a non-matching value into one field. "manifest" skips writing the
        // file, and "game" or "cartridge" deletes a file that the manifest still names.
        if (change == "code") manifest["code_sha256"] = new string('0', 64);
        if (change == "title") manifest["title_id"] = "00040000001B2A00";
        if (change == "hash") manifest["game_exe_sha256"] = new string('0', 64);
        if (change == "version") manifest["version"] = "0.0.1";
        if (change != "manifest") Write("dist/build-manifest.json", new JavaScriptSerializer().Serialize(manifest));
        if (change == "game") File.Delete(exe);
        if (change == "cartridge") File.Delete(rom);
        return new LauncherCore(Dir);
    }

    [Fact]
    public void SettingsRoundTripWithoutCaseAndReplaceTheFile()
    {
        var path = PathOf("launcher-data/launcher.ini");
        // The second write must replace the whole file. Afterwards "stale" is gone, and so are
        // entries with a line break in the value or a carriage return or "=" in the key, leaving
        // only Volume and game_path.
        LauncherCore.WriteSettings(path, new Dictionary<string, string> { { "volume", "40" }, { "stale", "1" } });
        LauncherCore.WriteSettings(path, new Dictionary<string, string> {
            { "Volume", "75" }, { "game_path", "C:\\a=b.3ds" }, { "multi", "a\nb" }, { "bad\rkey", "x" }, { "key=1", "x" }
        });
        var read = LauncherCore.ReadSettings(path);
        // Lookup ignores case, so "VOLUME" finds "Volume", and a value containing "=" reads back
        // whole.
        Assert.Equal("75", read["VOLUME"]);
        Assert.Equal("C:\\a=b.3ds", read["game_path"]);
        Assert.Equal(new[] { "Volume", "game_path" }, read.Keys);
        // Only one file remains in the folder after both writes. Reading a missing file gives an
        // empty dictionary.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
        Assert.Empty(LauncherCore.ReadSettings(PathOf("missing.ini")));
    }

    [Fact]
    public void LinksAMatchingBuild()
    {
        var core = BuildInstall();
        string exe, rom, why;
        // On success the out values are absolute paths, and the reason is an empty string rather
        // than null.
        Assert.True(core.TryInstall(core.Dist, out exe, out rom, out why), why);
        Assert.Equal(PathOf("dist/" + Game), exe);
        Assert.Equal(PathOf("game.3ds"), rom);
        Assert.Equal("", why);
        Assert.True(core.BuiltWithCurrent(core.Dist));
    }

    [Theory]
    [InlineData("manifest", "No compatible local build found.")]
    [InlineData("code", "The build uses an unsupported cartridge revision.")]
    [InlineData("title", "The build uses an unsupported cartridge revision.")]
    [InlineData("game", "The game or original cartridge is missing.")]
    [InlineData("cartridge", "The game or original cartridge is missing.")]
    [InlineData("hash", "The native executable failed its integrity check. Rebuild it.")]
    public void RefusesABuildThatDoesNotMatch(string change, string reason)
    {
        var core = BuildInstall(change);
        string exe, rom, why;
        // On refusal both paths are null and the reason is a fixed message. Code and title
        // mismatches share one message, as do a missing game and a missing cartridge.
        Assert.False(core.TryInstall(core.Dist, out exe, out rom, out why));
        Assert.Equal(reason, why);
        Assert.Null(exe);
        Assert.Null(rom);
    }

    [Fact]
    public void BuildOfAnotherVersionOrWithoutManifestIsNotCurrent()
    {
        // A version mismatch alone does not block TryInstall, but BuiltWithCurrent is false for it
        // and for a folder with no manifest.
        var core = BuildInstall("version");
        string exe, rom, why;
        Assert.True(core.TryInstall(core.Dist, out exe, out rom, out why));
        Assert.False(core.BuiltWithCurrent(core.Dist));
        Assert.False(core.BuiltWithCurrent(Dir));
    }

    [Fact]
    public void FindsACartridgeInTheRoot()
    {
        var core = new LauncherCore(Dir);
        Write("notes.txt", "");
        // FindRom returns an empty string when no cartridge is present, and it matches the
        // extension ignoring case.
        Assert.Equal("", core.FindRom());
        var rom = Write("Game.CCI", "");
        Assert.Equal(rom, core.FindRom());
    }

    [Fact]
    public void CopyTreeCopiesNestedFoldersAndRefusesToOverwrite()
    {
        Write("from/a.txt", "a");
        Write("from/sub/b.txt", "b");
        LauncherCore.CopyTree(PathOf("from"), PathOf("to"));
        Assert.Equal("b", File.ReadAllText(PathOf("to/sub/b.txt")));
        // CopyTree never overwrites: a second copy into the same target throws IOException.
        Assert.Throws<IOException>(() => LauncherCore.CopyTree(PathOf("from"), PathOf("to")));
    }
}

public class CompactLayoutTests : TempFolder
{
    void FlatInstall()
    {
        Write(CompactLayout.Marker, "");
        Write("build.ps1", "builder");
        Write("VERSION", "1.0.0");
        Write("source/main.cpp", "code");
        Write("dist/Launcher.exe", "launcher");
    }

    [Fact]
    public void MovesTheBuilderIntoToolsAndCopiesTheLauncherUp()
    {
        FlatInstall();
        // Migrate moves the builder files, source/ and the marker into tools/. It copies
        // dist/Launcher.exe up to the root while keeping the original, which leaves only dist and
        // tools as folders. BuilderRoot then resolves to tools.
        CompactLayout.Migrate(Dir);
        Assert.True(LauncherCore.HasBuilder(PathOf("tools")));
        Assert.False(File.Exists(PathOf("build.ps1")));
        Assert.Equal("code", File.ReadAllText(PathOf("tools/source/main.cpp")));
        Assert.True(File.Exists(PathOf("tools/" + CompactLayout.Marker)));
        Assert.Equal("launcher", File.ReadAllText(PathOf("Launcher.exe")));
        Assert.True(File.Exists(PathOf("dist/Launcher.exe")));
        Assert.Equal(new[] { PathOf("dist"), PathOf("tools") }, Directory.GetDirectories(Dir).OrderBy(d => d));
        Assert.Equal(PathOf("tools"), new LauncherCore(Dir).BuilderRoot);
    }

    [Theory]
    [InlineData("no flag")]
    [InlineData("git checkout")]
    [InlineData("done")]
    public void LeavesTheInstallAlone(string state)
    {
        FlatInstall();
        // Any one of three states stops Migrate: no marker, a .git folder, or a tools/ folder that
        // already holds build.ps1 and VERSION.
        if (state == "no flag") File.Delete(PathOf(CompactLayout.Marker));
        if (state == "git checkout") Directory.CreateDirectory(PathOf(".git"));
        if (state == "done") { Write("tools/build.ps1", ""); Write("tools/VERSION", ""); }
        CompactLayout.Migrate(Dir);
        Assert.True(LauncherCore.HasBuilder(Dir));
        Assert.False(File.Exists(PathOf("Launcher.exe")));
    }

    [Fact]
    public void RefusesAnUnrelatedToolsFolder()
    {
        FlatInstall();
        // Unrelated content in tools/ makes Migrate throw before anything moves.
        Write("tools/notes.txt", "mine");
        Assert.Throws<IOException>(() => CompactLayout.Migrate(Dir));
        Assert.True(LauncherCore.HasBuilder(Dir));
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(PathOf("tools")).Select(Path.GetFileName));
    }
}
