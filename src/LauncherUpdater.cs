/*
 * Checks GitHub releases for a newer launcher package, downloads and vets it, and hands
 * installation to a copy of the running executable. Check fetches the release list, and
 * ParseReleases picks the highest stable version whose asset name, digest and URL all fit.
 * StageAndRestart downloads that asset into a fresh folder under launcher-data/updates, checks its
 * size, SHA-256 and tar listing before extracting, and writes a verification record. The copied
 * helper runs Finish, which re-hashes the staged files, waits for the old launcher to exit, then
 * calls ApplyPackage to swap files with backup and rollback before reopening the launcher. Require
 * and Required keep a minimum version in a text file that Require only raises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;

internal static class LauncherUpdater
{
  internal const string Repo = "Zendezo/yo-kai-watch-2-recompiled";
  internal static readonly Version Current = typeof(LauncherUpdater).Assembly.GetName().Version;
  /// <summary>
  /// Matches asset names such as the full or "-compact" archive for one version; group 1 captures
  /// the three-part version so it can be compared with the release tag.
  /// </summary>
  private static readonly Regex VersionName = new Regex(@"^Yo-kai-Watch-2-Windows-x64-v(\d{1,5}\.\d{1,5}\.\d{1,5})(?:-compact)?\.rar$", RegexOptions.CultureInvariant);
  /// <summary>
  /// A SHA-256 digest written as exactly 64 hex characters, in either case.
  /// </summary>
  private static readonly Regex Hex = new Regex("^[a-fA-F0-9]{64}$");
  /// <summary>
  /// Cap on the downloaded archive, in bytes, used both when choosing an asset and when verifying
  /// the file on disk.
  /// </summary>
  private const long MaxArchive = 100L * 1024 * 1024;
  /// <summary>
  /// Cap on the summed uncompressed sizes of all archive members, as reported by the tar listing.
  /// </summary>
  private const long MaxExpanded = 256L * 1024 * 1024;
  /// <summary>
  /// File names allowed directly under the package's builder folder; ApplyPackage also installs
  /// every entry here except Launcher.exe.
  /// </summary>
  private static readonly HashSet<string> Files = new HashSet<string>(new[] { "VERSION","README.md","BUILD_INSTRUCTIONS.md","CHANGELOG.md","COMPATIBILITY.md","KNOWN_ISSUES.md","ORIGINAL_TIMING_ANALYSIS.md","PERFORMANCE.md","PROGRESS.md","RECOMPILATION_STATUS.md","LICENSE","build.ps1","build.cmd","build.sh","YoKaiWatch2Builder",".gitignore","Launcher.exe" }, StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Folder names allowed under the builder folder; only these may contain deeper paths in the
  /// archive.
  /// </summary>
  private static readonly HashSet<string> Folders = new HashSet<string>(new[] { "source","scripts","launcher","tests","licenses" }, StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// The chosen release asset: its version, lowercase-or-mixed hex SHA-256 (without the "sha256:"
  /// prefix), file name, download URL and exact byte size.
  /// </summary>
  internal sealed class Candidate { internal Version Version; internal string Hash; internal string Name; internal Uri Url; internal long Size; }

  internal static string HashFile(string path)
  {
    // Produces the lowercase hex SHA-256 of the whole file, the same form later compared against
    // stored digests.
    using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }
  internal static Version ParseVersion(string value)
  {
    Version v;
    return Regex.IsMatch(value ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") && Version.TryParse(value + ".0", out v) ? v : null;
  }
  internal static string Display(Version v) { return v.ToString(3); }

  internal static string RequiredPath(LauncherCore core) { return Path.Combine(core.Root, "launcher-data", "required-update.txt"); }
  internal static Version Required(LauncherCore core)
  {
    // Any missing file, read error or malformed text yields null, meaning no minimum is recorded.
    try { return ParseVersion(File.ReadAllText(RequiredPath(core)).Trim()); } catch { return null; }
  }
  internal static void Require(LauncherCore core, Version value)
  {
    // The recorded minimum is only raised: with 1.3.0 stored, a request for 1.2.0 returns without
    // writing.
    var current = Required(core); if (current != null && current >= value) return;
    Directory.CreateDirectory(Path.GetDirectoryName(RequiredPath(core)));
    // Written as UTF-8 without a byte order mark so the trimmed text parses back through
    // ParseVersion.
    File.WriteAllText(RequiredPath(core), Display(value), new UTF8Encoding(false));
  }

  /// <summary>
  /// Property names mirror the GitHub release JSON keys so JavaScriptSerializer can bind them
  /// directly.
  /// </summary>
  public sealed class Release { public string tag_name { get; set; } public bool draft { get; set; } public bool prerelease { get; set; } public Asset[] assets { get; set; } }
  public sealed class Asset { public string name { get; set; } public string state { get; set; } public string digest { get; set; } public string browser_download_url { get; set; } public long size { get; set; } }
  internal static Candidate ParseReleases(string json)
  {
    // The 2 MiB limit matches the cap applied to the response body in Check.
    var serializer = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
    var releases = serializer.Deserialize<Release[]>(json) ?? new Release[0]; Candidate best = null;
    foreach (var release in releases) {
      // Drafts, prereleases and tags not starting with "v" are skipped; the rest of the tag must
      // be a strict three-part version.
      if (release == null || release.draft || release.prerelease || release.tag_name == null || !release.tag_name.StartsWith("v", StringComparison.Ordinal)) continue;
      var version = ParseVersion(release.tag_name.Substring(1)); if (version == null) continue;
      foreach (var asset in release.assets ?? new Asset[0]) {
        if (asset == null || asset.state != "uploaded" || asset.size <= 0 || asset.size > MaxArchive) continue;
        // The version in the asset name must equal the tag's version, and the GitHub digest must
        // be "sha256:" followed by 64 hex characters.
        var match = VersionName.Match(asset.name ?? ""); if (!match.Success || ParseVersion(match.Groups[1].Value) != version || asset.digest == null || !asset.digest.StartsWith("sha256:", StringComparison.Ordinal) || !Hex.IsMatch(asset.digest.Substring(7))) continue;
        var expectedUrl = "https://github.com/" + Repo + "/releases/download/" + release.tag_name + "/" + asset.name;
        // Only an asset whose reported URL is exactly the conventional download path for this
        // repository and tag is accepted, so downloads always start from that path.
        if (asset.browser_download_url != expectedUrl) continue;
        // Higher versions win; at equal versions a compact archive replaces a full one but not the
        // reverse. With v1.4.0 offering both archives, the compact one is chosen whichever is
        // listed first.
        if (best == null || version > best.Version || (version == best.Version && asset.name.EndsWith("-compact.rar", StringComparison.Ordinal) && !best.Name.EndsWith("-compact.rar", StringComparison.Ordinal))) {
          best = new Candidate { Version = version, Hash = asset.digest.Substring(7), Name = asset.name, Size = asset.size, Url = new Uri(expectedUrl) };
        }
      }
    }
    return best;
  }

  private static HttpWebRequest Request(Uri uri, string accept, int timeout)
  {
    // OR-ing adds TLS 1.2 while keeping any protocols already enabled for the process.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    var request = (HttpWebRequest)WebRequest.Create(uri);
    request.UserAgent = "YoKaiWatch2-Launcher/" + Display(Current); request.Accept = accept;
    // Redirects are turned off so Download can follow each hop itself and check every host.
    request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.AllowAutoRedirect = false; return request;
  }
  private static long CopyLimit(Stream input, Stream output, long max)
  {
    var buffer = new byte[65536]; long total = 0; int n;
    // Throws as soon as the running total passes max, so an oversized body is never fully written;
    // the returned count lets callers demand an exact size.
    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { total += n; if (total > max) throw new InvalidDataException("Update exceeds the expected size."); output.Write(buffer, 0, n); }
    return total;
  }
  internal static Candidate Check()
  {
    // Only the releases in this first page of 30 are considered.
    var request = Request(new Uri("https://api.github.com/repos/" + Repo + "/releases?per_page=30"), "application/vnd.github+json", 8000);
    request.Headers["X-GitHub-Api-Version"] = "2022-11-28";
    using (var response = (HttpWebResponse)request.GetResponse())
    using (var ms = new MemoryStream())
    using (var stream = response.GetResponseStream()) { CopyLimit(stream, ms, 2 * 1024 * 1024); return ParseReleases(Encoding.UTF8.GetString(ms.ToArray())); }
  }
  private static bool Trusted(Uri u)
  {
    // Requires HTTPS on the default port, no user info, and one of three exact host names.
    return u.Scheme == "https" && u.IsDefaultPort && u.UserInfo.Length == 0 && (u.Host == "github.com" || u.Host == "release-assets.githubusercontent.com" || u.Host == "objects.githubusercontent.com");
  }
  private static void Download(Candidate asset, string path)
  {
    var uri = asset.Url;
    // Allows the first request plus up to four redirects; a fifth redirect falls out of the loop
    // to the exception below.
    for (int redirect = 0; redirect <= 4; redirect++) {
      if (!Trusted(uri)) throw new InvalidDataException("Unexpected update download host.");
      using (var response = (HttpWebResponse)Request(uri, "application/octet-stream", 25000).GetResponse()) {
        int code = (int)response.StatusCode;
        // A relative Location header is resolved against the current URI before the next host
        // check.
        if (code >= 300 && code < 400) { uri = new Uri(uri, response.Headers["Location"]); continue; }
        // CreateNew fails if the file already exists, so a previous archive is never overwritten.
        using (var output = new FileStream(path, FileMode.CreateNew))
        using (var input = response.GetResponseStream()) {
          // A non-200 final status or a body whose byte count differs from the release's stated
          // size fails the download.
          if (code != 200 || CopyLimit(input, output, asset.Size) != asset.Size) throw new IOException("Incomplete update download.");
        }
        return;
      }
    }
    throw new IOException("Too many update redirects.");
  }
  /// <summary>
  /// Arguments are passed as one command-line string, so a path containing a quote is refused
  /// rather than split.
  /// </summary>
  private static string Quote(string p) { if (p.IndexOf('"') >= 0) throw new InvalidDataException("Invalid path."); return "\"" + p + "\""; }
  private static string Tar(string args, string cwd)
  {
    // Uses the tar.exe from the Windows system folder rather than one found on PATH.
    var systemTar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
    if (!File.Exists(systemTar)) throw new IOException("Windows tar.exe is required to install the update.");
    var start = new ProcessStartInfo(systemTar, args) { WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    using (var process = Process.Start(start)) {
      // Both pipes are read asynchronously before waiting, so a full stdout or stderr buffer
      // cannot stall the child process.
      var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
      if (!process.WaitForExit(120000)) { process.Kill(); throw new IOException("Update archive operation timed out."); }
      var text = output.GetAwaiter().GetResult(); var err = error.GetAwaiter().GetResult();
      // A nonzero exit code or more than 4 MiB of listing output rejects the archive, with tar's
      // stderr in the message.
      if (process.ExitCode != 0 || text.Length > 4 * 1024 * 1024) throw new InvalidDataException("Cannot read update archive: " + err);
      return text;
    }
  }
  private static bool SafeComponent(string s)
  {
    // Allows only letters, digits, dot, underscore, space and hyphen; rejects "." and "..",
    // trailing spaces or dots, and Windows device names such as "con" or "LPT1.txt".
    return Regex.IsMatch(s, @"^[A-Za-z0-9._ -]+$") && s != "." && s != ".." && !s.EndsWith(" ") && !s.EndsWith(".") && !Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase);
  }
  internal static string ExtractVerified(string archive, string stage, Version version, string digest, long size)
  {
    // The archive's on-disk length and SHA-256 must match the release values before tar ever reads
    // it.
    if (new FileInfo(archive).Length != size || size <= 0 || size > MaxArchive || !Hex.IsMatch(digest ?? "") || !string.Equals(HashFile(archive), digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update SHA-256 or size mismatch.");
    string root = "Yo-kai-Watch-2-Windows-x64-v" + Display(version);
    var names = Tar("-tf " + Quote(archive), stage).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    // The plain and verbose listings are paired by index, so line i of each must describe the same
    // member; a count mismatch aborts.
    var metaLines = Tar("-tvf " + Quote(archive), stage).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    if (names.Length == 0 || names.Length > 5000 || names.Length != metaLines.Length) throw new InvalidDataException("Unexpected package entry count.");
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
    for (int i = 0; i < names.Length; i++) {
      string name = names[i].Replace('\\', '/').TrimEnd('/'); var parts = name.Split('/');
      // Every member must sit under the exact versioned root folder, use only permitted path
      // components, and appear once ignoring case.
      if (parts[0] != root || parts.Any(p => !SafeComponent(p)) || !seen.Add(name)) throw new InvalidDataException("Unsafe update archive path: " + name);
      // Captures the size column of the verbose listing; the leading '-' or 'd' admits only
      // regular files and directories, so links and other types fail the match.
      var match = Regex.Match(metaLines[i], @"^[-d]\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+"); long entrySize;
      // Each member may be at most 64 MiB and the running total at most MaxExpanded.
      if (!match.Success || !long.TryParse(match.Groups[1].Value, out entrySize) || entrySize < 0 || entrySize > 64L * 1024 * 1024 || (expanded += entrySize) > MaxExpanded) throw new InvalidDataException("Unexpected archive member type or size.");
      if (parts.Length == 1) { if (metaLines[i][0] != 'd') throw new InvalidDataException("Invalid package root."); continue; }
      // A "tools" folder under the root marks the compact layout, where builder files sit one
      // level deeper.
      int expectedTools = parts[1] == "tools" ? 2 : 1;
      if (parts.Length == expectedTools) { if (metaLines[i][0] != 'd') throw new InvalidDataException("Invalid tools directory."); continue; }
      // Example: "root/tools/source/a.c" has four parts with expectedTools 2, so parts[2] must be
      // a listed folder; "root/README.md" has two parts with expectedTools 1, so parts[1] must be
      // a listed file or folder.
      if ((parts.Length == expectedTools + 1 && !Files.Contains(parts[expectedTools]) && !Folders.Contains(parts[expectedTools])) ||
          (parts.Length > expectedTools + 1 && !Folders.Contains(parts[expectedTools]))) throw new InvalidDataException("Package contains an unmanaged path: " + name);
      // Rejects anything named "runs" or ".git" and files with ROM, save or similar extensions,
      // even inside allowed folders.
      if (parts.Any(p => p.Equals("runs", StringComparison.OrdinalIgnoreCase) || p.Equals(".git", StringComparison.OrdinalIgnoreCase)) || Regex.IsMatch(name, @"\.(3ds|cci|cxi|cia|sav|yw)$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Package contains local data.");
    }
    var payload = Path.Combine(stage, "extracted"); Directory.CreateDirectory(payload);
    // Extraction happens only after every listed member has passed the checks above.
    Tar("-xf " + Quote(archive) + " -C " + Quote(payload), stage);
    var result = Path.Combine(payload, root); ValidatePayload(result, version); return result;
  }
  /// <summary>
  /// Returns the nested tools folder for compact packages, otherwise the payload root itself.
  /// </summary>
  private static string PayloadBuilder(string payload) { var nested = Path.Combine(payload, "tools"); return Directory.Exists(nested) ? nested : payload; }
  private static void ValidatePayload(string payload, Version version)
  {
    var builder = PayloadBuilder(payload);
    // In the compact layout the package root may hold only the tools folder and Launcher.exe.
    if (builder != payload && Directory.GetFileSystemEntries(payload).Any(p => Path.GetFileName(p) != "tools" && Path.GetFileName(p) != "Launcher.exe")) throw new InvalidDataException("Unexpected file at compact package root.");
    // The builder must pass LauncherCore.HasBuilder, carry a VERSION file equal to the release
    // version, and include source, launcher and scripts folders.
    if (!LauncherCore.HasBuilder(builder) || File.ReadAllText(Path.Combine(builder, "VERSION")).Trim() != Display(version) || !Directory.Exists(Path.Combine(builder, "source")) || !Directory.Exists(Path.Combine(builder, "launcher")) || !Directory.Exists(Path.Combine(builder, "scripts"))) throw new InvalidDataException("Incomplete builder update.");
    var name = AssemblyName.GetAssemblyName(Path.Combine(payload, "Launcher.exe"));
    // The packaged executable must have this assembly's name and exactly the release's four-part
    // version.
    if (name.Name != typeof(LauncherUpdater).Assembly.GetName().Name || name.Version != version) throw new InvalidDataException("Incorrect launcher version in archive.");
  }

  internal static void StageAndRestart(LauncherCore core, Candidate a)
  {
    // Equal or older versions are refused, so an update always moves forward.
    if (a.Version <= Current) throw new IOException("Cannot downgrade the launcher.");
    // A new GUID in "N" form gives a 32-character lowercase hex folder, the shape Finish later
    // insists on.
    string stage = Path.Combine(core.Root, "launcher-data", "updates", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage); string archive = Path.Combine(stage, "package.rar");
    Download(a, archive); string payload = ExtractVerified(archive, stage, a.Version, a.Hash, a.Size);
    string exe = Assembly.GetExecutingAssembly().Location;
    // "root" when the running launcher sits in core.Root, otherwise "dist"; Finish uses the same
    // mode to rebuild the target path.
    string mode = string.Equals(Path.GetDirectoryName(exe), core.Root, StringComparison.OrdinalIgnoreCase) ? "root" : "dist";
    string approved = Path.Combine(mode == "root" ? core.Root : core.Dist, "Launcher.exe");
    if (!string.Equals(approved, exe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Open Launcher.exe from the builder folder.");
    // The helper is a copy of the running executable placed in the stage folder, so it can replace
    // the original while running; Finish derives the stage folder from its own location.
    string helper = Path.Combine(stage, "finish.exe"); File.Copy(exe, helper);
    string hash = HashFile(Path.Combine(payload, "Launcher.exe"));
    // Four lines: release version, SHA-256 of the new Launcher.exe, archive SHA-256 and archive
    // size, all rechecked by Finish.
    File.WriteAllText(Path.Combine(stage, "verified.txt"), Display(a.Version) + "\n" + hash + "\n" + a.Hash + "\n" + a.Size, new UTF8Encoding(false));
    // The helper gets this process id so it can wait for this launcher to close before touching
    // files.
    var start = new ProcessStartInfo(helper, "--finish-update " + Process.GetCurrentProcess().Id + " " + mode) { WorkingDirectory = stage, UseShellExecute = false };
    using (var starter = Process.Start(start)) { if (starter == null) throw new IOException("Could not start update helper."); }
  }
  internal static void ApplyPackage(string root, string payload, string backup, string target, Version version)
  {
    ValidatePayload(payload, version); Directory.CreateDirectory(backup);
    var moved = new List<string>(); var installed = new List<string>();
    string builder = PayloadBuilder(payload);
    string nestedTools = Path.Combine(root, "tools");
    // Installs into root/tools when the package is compact or an existing tools folder already
    // holds a builder; otherwise into root.
    string destinationBase = builder != payload || LauncherCore.HasBuilder(nestedTools) ? nestedTools : root;
    if (destinationBase == nestedTools && Directory.Exists(nestedTools) && !LauncherCore.HasBuilder(nestedTools)) throw new IOException("The tools folder is not a compatible builder. Move it aside before retrying the update.");
    Action<String, String> install = (from, to) => {
      // The path relative to root identifies each item in both the backup folder and the rollback
      // lists.
      string id = to.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); string previous = Path.Combine(backup, id);
      // An existing item is moved into backup first and recorded, so rollback can put it back.
      if (Directory.Exists(to) || File.Exists(to)) { Directory.CreateDirectory(Path.GetDirectoryName(previous)); if (Directory.Exists(to)) Directory.Move(to, previous); else File.Move(to, previous); moved.Add(id); }
      // Folders are moved out of the payload, while files are copied.
      Directory.CreateDirectory(Path.GetDirectoryName(to)); if (Directory.Exists(from)) Directory.Move(from, to); else File.Copy(from, to); installed.Add(id);
    };
    try {
      foreach (string item in new[] { "source", "scripts", "launcher", "licenses" }) {
        string p = Path.Combine(builder, item); if (Directory.Exists(p)) install(p, Path.Combine(destinationBase, item));
      }
      foreach (string f in Files.Where(s => s != "Launcher.exe")) { string p = Path.Combine(builder, f); if (File.Exists(p)) install(p, Path.Combine(destinationBase, f)); }
      // Test files are installed one by one, so existing files in the tests folder that the
      // package lacks are kept.
      string tests = Path.Combine(builder, "tests"); if (Directory.Exists(tests)) foreach (string file in Directory.GetFiles(tests)) install(file, Path.Combine(destinationBase, "tests", Path.GetFileName(file)));
      // Replace the binary last; if any file transaction fails, old code remains intact.
      install(Path.Combine(payload, "Launcher.exe"), target);
      // In dist mode the root copy of Launcher.exe is also refreshed when the package is compact
      // or a root copy already exists.
      if (!string.Equals(target, Path.Combine(root, "Launcher.exe"), StringComparison.OrdinalIgnoreCase) && (destinationBase == nestedTools || File.Exists(Path.Combine(root, "Launcher.exe")))) install(Path.Combine(payload, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
    } catch {
      // Rollback first moves newly installed items, newest first, into backup/failed-new, clearing
      // their places.
      foreach (string id in installed.AsEnumerable().Reverse()) { string p = Path.Combine(root, id), safePreviousNew = Path.Combine(backup, "failed-new", id); Directory.CreateDirectory(Path.GetDirectoryName(safePreviousNew)); if (Directory.Exists(p)) Directory.Move(p, safePreviousNew); else if (File.Exists(p)) File.Move(p, safePreviousNew); }
      // Then each backed-up original is moved back to its old path, in reverse order, before the
      // error is rethrown.
      foreach (string id in moved.AsEnumerable().Reverse()) { string p = Path.Combine(root, id), b = Path.Combine(backup, id); if (Directory.Exists(b)) Directory.Move(b, p); else File.Move(b, p); }
      throw;
    }
  }
  internal static void Finish(string[] args)
  {
    string stage = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    var stageInfo = new DirectoryInfo(stage);
    int parentId;
    // Expects the parent process id and mode in args[1] and args[2], and requires the helper to
    // run from launcher-data/updates/<32 lowercase hex> under the install root.
    if (args.Length != 3 || !int.TryParse(args[1], out parentId) || parentId <= 0 || (args[2] != "root" && args[2] != "dist") || stageInfo.Parent == null || stageInfo.Parent.Name != "updates" || stageInfo.Parent.Parent == null || stageInfo.Parent.Parent.Name != "launcher-data" || !Regex.IsMatch(stageInfo.Name, @"^[0-9a-f]{32}$")) throw new InvalidDataException("Invalid update handoff.");
    // The install root is three levels above the stage folder.
    var root = stageInfo.Parent.Parent.Parent.FullName;
    string target = Path.Combine(args[2] == "root" ? root : Path.Combine(root, "dist"), "Launcher.exe");
    var meta = File.ReadAllLines(Path.Combine(stage, "verified.txt"));
    Version version = meta.Length == 4 ? ParseVersion(meta[0]) : null; long size;
    if (version == null || version <= Current || !Hex.IsMatch(meta[1]) || !Hex.IsMatch(meta[2]) || !long.TryParse(meta[3], out size)) throw new InvalidDataException("Invalid update verification record.");
    string archive = Path.Combine(stage, "package.rar"), payload = Path.Combine(stage, "extracted", "Yo-kai-Watch-2-Windows-x64-v" + Display(version));
    // Recomputes the archive and new launcher hashes, so files changed since staging stop the
    // update.
    if (new FileInfo(archive).Length != size || HashFile(archive) != meta[2].ToLowerInvariant() || HashFile(Path.Combine(payload, "Launcher.exe")) != meta[1].ToLowerInvariant()) throw new InvalidDataException("Staged update changed.");
    try {
      // A parent that is still running must be the launcher at the target path and must exit
      // within 30 seconds.
      using (var parent = Process.GetProcessById(parentId)) if (!parent.HasExited) {
        if (!string.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase) || !parent.WaitForExit(30000)) throw new IOException("Close the old launcher and retry.");
      }
    } catch (ArgumentException) { }
    // Stops if the target already has this version or newer, such as after a repeated helper run.
    if (AssemblyName.GetAssemblyName(target).Version >= version) throw new IOException("Launcher already updated.");
    ApplyPackage(root, payload, Path.Combine(stage, "backup"), target, version);
    // The updated launcher is started from its own folder once all files are in place.
    using (var restarted = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })) { if (restarted == null) throw new IOException("Could not reopen the updated launcher."); }
  }
}
