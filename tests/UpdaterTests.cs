/*
 * Tests LauncherUpdater: picking a release from release JSON, strict three-part versions, the
 * stored minimum required version, verified extraction, and applying a package with backup and
 * rollback. Release builds one release with a single asset whose fields can each be broken.
 * Payload and OldInstall lay out a new package and an old install, with the builder at the root or
 * under tools/.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

public class UpdaterTests : TempFolder
{
    /// <summary>The package name before its version, as the updater's own pattern gives it.</summary>
    static readonly string Package = Regex.Match(typeof(LauncherUpdater).GetField("VersionName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString(), @"^\^([^(]+)\(").Groups[1].Value;

    static object Release(string tag, bool draft = false, bool prerelease = false, string digest = null, string url = null, string suffix = "")
    {
        // For example, tag "v1.2.0" with suffix "-compact" gives Package + "1.2.0-compact.rar".
        var name = Package + tag.Substring(1) + suffix + ".rar";
        return new {
            tag_name = tag, draft, prerelease,
            assets = new[] { new {
                // The defaults make a valid asset: uploaded, 1000 bytes, a 64-character sha256
                // digest, and a download URL under LauncherUpdater.Repo for this tag. digest and
                // url let a test break one of them.
                name, state = "uploaded", size = 1000, digest = digest ?? "sha256:" + new string('a', 64),
                browser_download_url = url ?? "https://github.com/" + LauncherUpdater.Repo + "/releases/download/" + tag + "/" + name } }
        };
    }

    [Fact]
    public void PicksTheHighestValidReleaseAndPrefersTheCompactPackage()
    {
        // Only v1.1.0 and the two v1.2.0 assets are valid. Drafts, prereleases, a malformed
        // digest, another host, a tag without "v" and a two-part version are all rejected, so
        // 1.2.0 wins and its -compact asset is preferred.
        var json = new JavaScriptSerializer().Serialize(new[] {
            Release("v1.1.0"), Release("v1.2.0"), Release("v1.2.0", suffix: "-compact"),
            Release("v1.3.0", draft: true), Release("v1.4.0", prerelease: true), Release("v1.5.0", digest: "sha256:xyz"),
            Release("v1.6.0", url: "https://example.com/package.rar"), Release("1.7.0"), Release("v1.8")
        });
        var best = LauncherUpdater.ParseReleases(json);
        Assert.Equal(new Version(1, 2, 0, 0), best.Version);
        Assert.EndsWith("-compact.rar", best.Name);
        // The hash comes back without its "sha256:" prefix, and an empty list gives null.
        Assert.Equal(new string('a', 64), best.Hash);
        Assert.Equal(1000, best.Size);
        Assert.Null(LauncherUpdater.ParseReleases("[]"));
    }

    [Fact]
    public void ParsesOnlyThreePartVersions()
    {
        // Exactly three numeric parts are accepted, with the fourth component set to 0. Null, two
        // or four parts, and a part as large as 123456 give null.
        Assert.Equal(new Version(1, 20, 3, 0), LauncherUpdater.ParseVersion("1.20.3"));
        foreach (var value in new[] { null, "1.2", "1.2.3.4", "123456.0.0" })
            Assert.Null(LauncherUpdater.ParseVersion(value));
    }

    [Fact]
    public void RequiredVersionOnlyRises()
    {
        var core = new LauncherCore(Dir);
        // Required is null until set. A lower request never replaces a higher one, and the value
        // is stored at RequiredPath as three parts.
        Assert.Null(LauncherUpdater.Required(core));
        LauncherUpdater.Require(core, new Version(1, 5, 0, 0));
        LauncherUpdater.Require(core, new Version(1, 4, 0, 0));
        Assert.Equal(new Version(1, 5, 0, 0), LauncherUpdater.Required(core));
        LauncherUpdater.Require(core, new Version(2, 0, 0, 0));
        Assert.Equal("2.0.0", File.ReadAllText(LauncherUpdater.RequiredPath(core)));
    }

    [Fact]
    public void RefusesAnArchiveOfAnotherSizeOrHash()
    {
        var archive = Write("stage/package.rar", "0123456789");
        var hash = LauncherUpdater.HashFile(archive);
        // Both size and hash are checked. Either mismatch throws InvalidDataException before any
        // extracted folder appears.
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.ExtractVerified(archive, PathOf("stage"), LauncherUpdater.Current, hash, 11));
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.ExtractVerified(archive, PathOf("stage"), LauncherUpdater.Current, new string('0', 64), 10));
        Assert.False(Directory.Exists(PathOf("stage/extracted")));
    }

    /// <summary>An update package of this launcher's version, compact ones with the builder under tools/.</summary>
    string Payload(bool compact)
    {
        // Compact packages put the builder under tools/, while Launcher.exe stays at the package
        // root.
        var builder = compact ? "payload/tools/" : "payload/";
        Write(builder + "VERSION", LauncherCore.Version);
        Write(builder + "build.ps1", "new builder");
        Write(builder + "source/new.cpp", "");
        Write(builder + "launcher/new.txt", "");
        Write(builder + "scripts/new.ps1", "");
        Write(builder + "tests/check.ps1", "");
        File.Copy(typeof(LauncherCore).Assembly.Location, PathOf("payload/Launcher.exe"));
        return PathOf("payload");
    }

    void OldInstall(string builder)
    {
        Write(builder + "build.ps1", "old builder");
        Write(builder + "VERSION", "0.9.0");
        Write(builder + "source/old.cpp", "");
        Write("Launcher.exe", "old launcher");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InstallsAPackageIntoTheRootOrTools(bool compact)
    {
        var builder = compact ? "tools/" : "";
        OldInstall(builder);
        var payload = Payload(compact);
        var launcher = LauncherUpdater.HashFile(Path.Combine(payload, "Launcher.exe"));

        // The builder files are replaced as a whole, so old.cpp disappears. The new launcher goes
        // to the given path, and the old builder and launcher are kept under backup/ in the same
        // layout.
        LauncherUpdater.ApplyPackage(Dir, payload, PathOf("backup"), PathOf("Launcher.exe"), LauncherUpdater.Current);

        Assert.Equal("new builder", File.ReadAllText(PathOf(builder + "build.ps1")));
        Assert.Equal(LauncherCore.Version, File.ReadAllText(PathOf(builder + "VERSION")));
        Assert.True(File.Exists(PathOf(builder + "source/new.cpp")));
        Assert.False(File.Exists(PathOf(builder + "source/old.cpp")));
        Assert.True(File.Exists(PathOf(builder + "tests/check.ps1")));
        Assert.Equal(launcher, LauncherUpdater.HashFile(PathOf("Launcher.exe")));
        Assert.Equal("old builder", File.ReadAllText(PathOf("backup/" + builder + "build.ps1")));
        Assert.Equal("old launcher", File.ReadAllText(PathOf("backup/Launcher.exe")));
    }

    [Fact]
    public void RollsBackWhenAStepFails()
    {
        OldInstall("");
        // A file named dist blocks creating dist/Launcher.exe, so a step fails partway. Every
        // change is undone, and the new files are kept under backup/failed-new.
        Write("dist", "a file where the launcher's folder should be");
        var payload = Payload(false);

        Assert.ThrowsAny<IOException>(() => LauncherUpdater.ApplyPackage(Dir, payload, PathOf("backup"), PathOf("dist/Launcher.exe"), LauncherUpdater.Current));

        Assert.Equal("old builder", File.ReadAllText(PathOf("build.ps1")));
        Assert.Equal("0.9.0", File.ReadAllText(PathOf("VERSION")));
        Assert.True(File.Exists(PathOf("source/old.cpp")));
        Assert.False(Directory.Exists(PathOf("launcher")));
        Assert.Equal("old launcher", File.ReadAllText(PathOf("Launcher.exe")));
        Assert.True(File.Exists(PathOf("backup/failed-new/source/new.cpp")));
    }

    [Fact]
    public void RefusesAPackageOfAnotherVersion()
    {
        OldInstall("");
        var payload = Payload(false);
        // A package whose version differs from the expected one is refused before anything
        // changes.
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.ApplyPackage(Dir, payload, PathOf("backup"), PathOf("Launcher.exe"), new Version(9, 0, 0, 0)));
        Assert.Equal("old builder", File.ReadAllText(PathOf("build.ps1")));
    }

    [Fact]
    public void FinishRefusesAHandoffOutsideAStagedUpdate()
    {
        // Finish throws InvalidDataException for handoff arguments that do not point at a staged
        // update.
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.Finish(new[] { "--finish-update", "1", "root" }));
    }
}
