/*
 * Tests SaveManager's export and import of a save, and LauncherMaintenance's cache archiving, log
 * export and diagnostic report. Diary builds a minimal save: a head file, one slot, and an
 * 8-character secure value file beside save/. Import must keep the current save before replacing
 * it, and must leave everything untouched when the incoming save is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class SaveManagerTests : TempFolder
{
    void Diary(string root, string head)
    {
        Write(root + "/save/head.yw", head);
        Write(root + "/save/game1.yw", "slot one");
        Write(root + "/save_secure_value_1.bin", "12345678");
    }

    [Fact]
    public void ExportThenImportBringsTheDiaryBackAndKeepsThePreviousOne()
    {
        Diary("game", "exported");
        // Export returns the created folder, which holds the secure value file as well as save/.
        var box = SaveManager.Export(PathOf("game"), PathOf("exports"));
        Assert.True(File.Exists(Path.Combine(box, "save_secure_value_1.bin")));
        File.WriteAllText(PathOf("game/save/head.yw"), "played on");
        File.WriteAllText(PathOf("game/save_secure_value_1.bin"), "87654321");

        // Import returns the folder under game/manual-backups where the replaced, played-on files
        // were kept. No import-pending-* folder is left behind.
        var previous = SaveManager.Import(PathOf("game"), box);

        Assert.Equal("exported", File.ReadAllText(PathOf("game/save/head.yw")));
        Assert.Equal("12345678", File.ReadAllText(PathOf("game/save_secure_value_1.bin")));
        Assert.Equal("played on", File.ReadAllText(Path.Combine(previous, "save", "head.yw")));
        Assert.Equal("87654321", File.ReadAllText(Path.Combine(previous, "save_secure_value_1.bin")));
        Assert.Equal(PathOf("game/manual-backups"), Path.GetDirectoryName(previous));
        Assert.Empty(Directory.GetDirectories(PathOf("game"), "import-pending-*"));
    }

    [Theory]
    [InlineData("no head")]
    [InlineData("short secure value")]
    public void RefusedImportLeavesTheCurrentSaveUntouched(string fault)
    {
        Diary("game", "current");
        Diary("incoming", "incoming");
        // A missing head.yw, or a secure value of 7 characters instead of 8, makes Import throw
        // IOException.
        if (fault == "no head") File.Delete(PathOf("incoming/save/head.yw"));
        else File.WriteAllText(PathOf("incoming/save_secure_value_1.bin"), "1234567");

        Assert.Throws<IOException>(() => SaveManager.Import(PathOf("game"), PathOf("incoming")));

        Assert.Equal("current", File.ReadAllText(PathOf("game/save/head.yw")));
        // After a refusal game/ holds only save/, so no backup or staging folder was created.
        Assert.Equal(new[] { "save" }, Directory.GetDirectories(PathOf("game")).Select(Path.GetFileName));
    }
}

public class MaintenanceTests : TempFolder
{
    [Fact]
    public void ArchivesTheGraphicsCaches()
    {
        // With neither cache/ nor upscaled/ present, the result is null. Otherwise both folders
        // are moved into the returned archive.
        Assert.Null(LauncherMaintenance.ArchiveCaches(Dir));
        Write("cache/pipelines.bin", "p");
        Write("upscaled/a.png", "u");
        var archive = LauncherMaintenance.ArchiveCaches(Dir);
        Assert.Equal("p", File.ReadAllText(Path.Combine(archive, "cache", "pipelines.bin")));
        Assert.True(File.Exists(Path.Combine(archive, "upscaled", "a.png")));
        Assert.False(Directory.Exists(PathOf("cache")));
        Assert.False(Directory.Exists(PathOf("upscaled")));
    }

    [Fact]
    public void ExportsOnlyTextLogs()
    {
        // ExportLogs throws when there are no logs. Only .txt, .log and .csv files are copied,
        // with the extension matched ignoring case, so crash.dmp is left out.
        Assert.Throws<IOException>(() => LauncherMaintenance.ExportLogs(Dir, PathOf("out")));
        foreach (var name in new[] { "launcher-build.txt", "game.LOG", "fps.csv", "crash.dmp" }) Write("logs/" + name, name);
        var box = LauncherMaintenance.ExportLogs(Dir, PathOf("out"));
        Assert.Equal(new[] { "fps.csv", "game.LOG", "launcher-build.txt" }, Directory.GetFiles(box).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void DiagnosticReportsManifestSettingsAndRecentMeasurements()
    {
        // The cartridge path, volume and game_path give the report things it must leave out.
        var exe = Write("dist/game.exe", "game");
        Write("dist/build-manifest.json", new JavaScriptSerializer().Serialize(new {
            version = "1.0.0", title_id = "00040000001B2900", rom_sha256 = "abc", cartridge = "C:\\private\\game.3ds" }));
        Write("dist/data/settings.ini", "language=2\nvolume=75\ngame_path=C:\\private\\game.3ds\n");
        Write("logs/game-latest.txt", string.Join("\n", Enumerable.Range(1, 30).Select(i => "fps: " + i + "\nframe drawn " + i)));

        // The report holds the executable's hash and the manifest fields. It keeps language but
        // not volume, omits the private path, and from the latest log keeps only fps lines, 7
        // through 30 here.
        var report = LauncherMaintenance.CreateDiagnostic(Dir, PathOf("dist/data"), exe);

        Assert.Contains("Native executable SHA256: " + LauncherUpdater.HashFile(exe), report);
        Assert.Contains("version: 1.0.0", report);
        Assert.Contains("rom_sha256: abc", report);
        Assert.Contains("language=2" + Environment.NewLine, report);
        Assert.DoesNotContain("volume=75", report);
        Assert.DoesNotContain("private", report);
        Assert.DoesNotContain("frame drawn", report);
        Assert.Contains("fps: 7" + Environment.NewLine, report);
        Assert.DoesNotContain("fps: 6" + Environment.NewLine, report);
        // Without an executable path, the report says there is no verified installation.
        Assert.Contains("No verified native installation.", LauncherMaintenance.CreateDiagnostic(Dir, PathOf("dist/data"), null));
    }
}
