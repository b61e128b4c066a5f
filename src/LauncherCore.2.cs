/*
 * Exports and imports game saves, archives cache folders, exports logs, builds a diagnostic text
 * report and stores named control profiles, all as file-system operations. SaveManager checks the
 * Diary files (head.yw plus at least one gameN.yw) and the secure-value files in the game root,
 * then copies them and verifies each copy with SHA-256. On import it copies everything into a
 * staging folder first, then moves the live save into a backup and promotes the staged copy,
 * undoing completed moves on failure. ControlProfileManager keeps per-name INI files limited to
 * binding and stick keys. Most operations refuse reparse points before touching a file or folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class SaveManager
{
    /// <summary>
    /// Only head.yw and game1.yw to game3.yw match, in any case, so any other file in a save folder
    /// is ignored by both export and import.
    /// </summary>
    static readonly Regex DiaryName = new Regex(@"^(head|game[1-3])\.yw$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Secure-value files sit in the game root next to the save folder, not inside it, and their
    /// number part has 1 to 10 digits.
    /// </summary>
    static readonly Regex SecureName = new Regex(@"^save_secure_value_[0-9]{1,10}\.bin$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    static string Stamp()
    {
        // UTC time to the millisecond plus the first 8 hex digits of a new GUID, so two calls in
        // the same millisecond still give distinct folder names.
        return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" +
               Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    static bool Regular(string file)
    {
        // True only for an existing file without the ReparsePoint attribute, which excludes
        // symbolic links and similar redirects; OrdinaryDirectory applies the same test to
        // folders.
        return File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0;
    }
    static bool OrdinaryDirectory(string path) { return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
    static string[] SecureFiles(string dir)
    {
        // A missing folder yields an empty array; otherwise only top-level, non-reparse files
        // whose names match SecureName are returned.
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Where(delegate(string f) { return SecureName.IsMatch(Path.GetFileName(f)) && Regular(f); }).ToArray() : new string[0];
    }
    static void VerifiedCopy(string src, string dest)
    {
        if (!Regular(src)) throw new IOException("Not a regular save file: " + Path.GetFileName(src));
        // Overwrite is false, so an existing destination throws; a hash mismatch also throws but
        // leaves the copied file in place.
        File.Copy(src, dest, false); using (SHA256 sha = SHA256.Create()) using (FileStream a = File.OpenRead(src), b = File.OpenRead(dest))
            if (!sha.ComputeHash(a).SequenceEqual(sha.ComputeHash(b))) throw new IOException("The copy could not be verified.");
    }

    static string[] DiaryFiles(string save)
    {
        // The save folder itself must be an ordinary directory before its files are listed.
        if (!OrdinaryDirectory(save)) throw new IOException("Choose a folder containing the decrypted Diary files.");
        string [] files = Directory.GetFiles(save).Where(delegate(string f){return DiaryName.IsMatch(Path.GetFileName(f));}).ToArray();
        // Needs head.yw and some other matching name; since DiaryName admits only game1 to game3
        // besides head, the second test means one of those exists.
        if (!files.Any(delegate(string f) { return string.Equals(Path.GetFileName(f), "head.yw", StringComparison.OrdinalIgnoreCase); }) || !files.Any(delegate(string f) { return !string.Equals(Path.GetFileName(f), "head.yw", StringComparison.OrdinalIgnoreCase); }))
            throw new IOException("Expected head.yw and at least one game1.yw, game2.yw, or game3.yw file.");
        // Every file must be non-reparse and from 1 byte to 16 MiB (16,777,216 bytes) inclusive; a
        // single bad file rejects the whole set.
        foreach (string f in files)
            if (!Regular(f) || new FileInfo(f).Length <= 0 || new FileInfo(f).Length > 16L*1024*1024) throw new IOException("Invalid Diary file: " + Path.GetFileName(f));
        return files;
    }

    internal static string Export(string gameRoot, string destination)
    {
        string save = Path.Combine(gameRoot, "save");
        // Validation runs before any folder is created, so an invalid save leaves the destination
        // untouched.
        string[] files = DiaryFiles(save);
        // The box mirrors the game root layout, with Diary files in a save subfolder and secure
        // files at its top level, which is the layout Import accepts.
        string box = Path.Combine(destination, "YW2-save-" + Stamp());
        Directory.CreateDirectory(Path.Combine(box, "save"));
        foreach (string f in files) VerifiedCopy(f, Path.Combine(box, "save", Path.GetFileName(f)));
        foreach (string f in SecureFiles(gameRoot)) VerifiedCopy(f, Path.Combine(box, Path.GetFileName(f)));
        return box;
    }

    internal static string Import(string gameRoot, string source)
    {
        source = Path.GetFullPath(source);
        // Accepts either an exported box with a save subfolder or a bare folder of Diary files;
        // secure files are always looked for directly in source.
        string incoming = Directory.Exists(Path.Combine(source, "save")) ? Path.Combine(source, "save") : source;
        string[] files = DiaryFiles(incoming);
        string[] secureFiles = SecureFiles(source);
        // Every secure value must be exactly 8 bytes, checked before anything is written.
        foreach (string file in secureFiles)
            if (new FileInfo(file).Length != 8) throw new IOException("Invalid secure save value: " + Path.GetFileName(file));
        Directory.CreateDirectory(gameRoot);
        // One stamp names both the staging and the backup folder, so the two belong together.
        string id = Stamp(), current = Path.Combine(gameRoot, "save");
        string staging = Path.Combine(gameRoot, "import-pending-" + id);
        string previous = Path.Combine(gameRoot, "manual-backups", "before-import-" + id);
        // All copies are made and verified before the live save is touched; a failure here leaves
        // a pending folder behind but the current save intact.
        Directory.CreateDirectory(Path.Combine(staging, "save"));
        foreach (string f in files) VerifiedCopy(f, Path.Combine(staging, "save", Path.GetFileName(f)));
        foreach (string f in secureFiles) VerifiedCopy(f, Path.Combine(staging, Path.GetFileName(f)));

        Directory.CreateDirectory(previous);
        var movedRoot = new List<string>(); var movedStaged = new List<string>();
        bool hadSave = false, promoted = false;
        try
        {
            // A live save that is a reparse point aborts the import; hadSave records the move so
            // rollback only returns what actually moved.
            if (Directory.Exists(current)) { if (!OrdinaryDirectory(current)) throw new IOException("Current save directory is not an ordinary folder."); Directory.Move(current, Path.Combine(previous, "save")); hadSave = true; }
            // Names of moved root secure files are recorded one by one, so a failure midway
            // restores exactly those files.
            foreach (string file in SecureFiles(gameRoot)) { string name = Path.GetFileName(file); File.Move(file, Path.Combine(previous, name)); movedRoot.Add(name); }
            Directory.Move(Path.Combine(staging, "save"), current); promoted = true;
            foreach (string file in SecureFiles(staging)) { string name = Path.GetFileName(file); File.Move(file, Path.Combine(gameRoot, name)); movedStaged.Add(name); }
            // Non-recursive delete throws if anything is left in staging, which sends the import
            // through the rollback below.
            Directory.Delete(staging, false);
            // The returned backup folder keeps the previous save and secure files.
            return previous;
        }
        catch (Exception ex)
        {
            // Rollback reverses the steps in opposite order: staged secure files back to staging,
            // the promoted save back to staging, the old save back, then the old secure files.
            try
            {
                foreach (string name in movedStaged) File.Move(Path.Combine(gameRoot, name), Path.Combine(staging, name));
                if (promoted) Directory.Move(current, Path.Combine(staging, "save"));
                if (hadSave) Directory.Move(Path.Combine(previous, "save"), current);
                foreach (string name in movedRoot) File.Move(Path.Combine(previous, name), Path.Combine(gameRoot, name));
            }
            catch (Exception restore)
            { throw new IOException("Import interrupted; recover your previous Diary from " + previous + " or staged files from " + staging + ". " + restore.Message, ex); }
            // After a full rollback the staging and backup folders still remain on disk.
            throw new IOException("Import failed; the previous Diary was restored. " + ex.Message, ex);
        }
    }
}


internal static class LauncherMaintenance
{
    static string Stamp() { return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); }
    internal static string ArchiveCaches(string profile)
    {
        // Returns null and creates nothing when neither cache folder exists.
        profile = Path.GetFullPath(profile);
        string[] names = new[] { "cache", "upscaled" };
        string[] existing = names.Where(delegate(string n) { return Directory.Exists(Path.Combine(profile, n)); }).ToArray();
        if (existing.Length == 0) return null;
        // Every candidate is checked before any move, so one redirected folder aborts with nothing
        // moved.
        foreach (string n in existing) { if ((File.GetAttributes(Path.Combine(profile, n)) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to move a redirected cache folder."); }
        string archive = Path.Combine(profile, "cache-backups", "before-reset-" + Stamp());
        Directory.CreateDirectory(archive);
        var moved = new List<string>();
        // On a failed move, folders already moved are moved back and the original exception is
        // rethrown; the archive folder itself stays.
        try { foreach (string n in existing) { Directory.Move(Path.Combine(profile, n), Path.Combine(archive, n)); moved.Add(n); } }
        catch { foreach (string n in moved) Directory.Move(Path.Combine(archive, n), Path.Combine(profile, n)); throw; }
        return archive;
    }
    internal static string ExportLogs(string root, string destination)
    {
        string logs = Path.Combine(root, "logs");
        if (!Directory.Exists(logs)) throw new IOException("No log files yet.");
        // Only top-level .txt, .log and .csv files in any case, skipping reparse points; copies
        // are not hash-verified.
        string[] files = Directory.GetFiles(logs).Where(delegate(string f) { return new[] { ".txt", ".log", ".csv" }.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase) && (File.GetAttributes(f) & FileAttributes.ReparsePoint) == 0; }).ToArray();
        // A folder with no matching files gives the same message as a missing logs folder.
        if (files.Length == 0) throw new IOException("No log files yet.");
        string box = Path.Combine(destination, "YW2-logs-" + Stamp());
        Directory.CreateDirectory(box);
        foreach (string f in files) File.Copy(f, Path.Combine(box, Path.GetFileName(f)), false);
        return box;
    }
    internal static string CreateDiagnostic(string root, string profile, string exe)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine("Yo-kai Watch 2 Recompiled diagnostic"); b.AppendLine("Launcher: " + LauncherCore.Version);
        b.AppendLine("OS: " + Environment.OSVersion.VersionString); b.AppendLine("64-bit process: " + Environment.Is64BitProcess);
        b.AppendLine("Logical CPU cores: " + Environment.ProcessorCount);
        // The executable hash and manifest fields are reported only when an existing executable
        // path is given.
        if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
        {
            b.AppendLine("Native executable SHA256: " + LauncherUpdater.HashFile(exe));
            string m = Path.Combine(Path.GetDirectoryName(exe), "build-manifest.json");
            if (File.Exists(m))
            {
                // Only the listed keys present in the manifest are written; unreadable JSON adds
                // one line instead of aborting the report.
                try { var j = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(m)); foreach (var k in new[]{"version","configuration","sanitizer","title_id","code_sha256","rom_sha256"}) if (j.ContainsKey(k)) b.AppendLine(k + ": " + Convert.ToString(j[k])); }
                catch (Exception) { b.AppendLine("Build manifest could not be parsed."); }
            }
        } else b.AppendLine("No verified native installation.");
        b.AppendLine(); b.AppendLine("[Graphics and gameplay settings]");
        var s = LauncherCore.ReadSettings(Path.Combine(profile, "settings.ini"));
        // Settings appear in this fixed order, and keys absent from settings.ini are skipped.
        foreach (string key in new[]{"language","gpu_renderer","prefer_integrated_gpu","frame_limit","frame_interpolation","resolution","aspect_mode","aspect_num","aspect_den","window_width","window_height","window_mode","filter","vsync","single_screen","dual_layout","detached_screen","picture_in_picture","performance_profile","texture_cache_mib","prewarm_pipelines","texture_sampling","hd_textures","audio_latency","stick_deadzone","stick_sensitivity"}) if (s.ContainsKey(key)) b.AppendLine(key + "=" + s[key]);
        string latest = Path.Combine(root, "logs", "game-latest.txt");
        // Keeps lines starting with these exact, case-sensitive prefixes and only the last 24 of
        // them; with 30 matches Skip drops 6, and Math.Max keeps the count at zero when fewer
        // exist.
        if (File.Exists(latest)) { b.AppendLine(); b.AppendLine("[Recent renderer measurements]"); var lines = File.ReadLines(latest).Where(delegate(string x) { return x.StartsWith("gpu: renderer active (", StringComparison.Ordinal) || x.StartsWith("gpu: prewarmed ", StringComparison.Ordinal) || x.StartsWith("display: selected aspect ", StringComparison.Ordinal) || x.StartsWith("fps: ", StringComparison.Ordinal) || x.StartsWith("interpolation: ", StringComparison.Ordinal); }).ToList(); foreach (string x in lines.Skip(Math.Max(0, lines.Count - 24))) b.AppendLine(x); }
        return b.ToString();
    }
}
internal static class ControlProfileManager
{
    /// <summary>
    /// Starts with a letter or digit, followed by up to 47 letters, digits, spaces, underscores or
    /// hyphens, giving 1 to 48 characters.
    /// </summary>
    static readonly Regex ProfileName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 _-]{0,47}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The Trim comparison also rejects trailing spaces, which the pattern would otherwise allow
    /// after the first character.
    /// </summary>
    internal static bool ValidName(string name) { return !String.IsNullOrEmpty(name) && ProfileName.IsMatch(name) && name == name.Trim(); }
    static string PathFor(string directory, string name)
    {
        if (!ValidName(name)) throw new IOException("Use 1–48 letters, numbers, spaces, underscores or hyphens.");
        // Because valid names hold no dots or separators, the resulting path stays directly inside
        // directory.
        return Path.Combine(directory, name + ".ini");
    }
    internal static string[] List(string directory)
    {
        // Lists non-reparse .ini files whose names pass ValidName, sorted case-insensitively; a
        // missing directory yields an empty array.
        return !Directory.Exists(directory) ? new string[0] : Directory.GetFiles(directory, "*.ini").Where(delegate(string f){return (File.GetAttributes(f)&FileAttributes.ReparsePoint)==0;}).Select(Path.GetFileNameWithoutExtension).Where(ValidName).OrderBy(delegate(string n){return n;}, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// An invalid name throws here through PathFor instead of returning false.
    /// </summary>
    internal static bool Exists(string directory, string name) { return File.Exists(PathFor(directory, name)); }
    internal static void Save(string directory, string name, IDictionary<string,string> values, bool overwrite)
    {
        string file = PathFor(directory, name);
        // An existing file blocks saving unless overwrite is set, and a reparse point blocks it
        // even then, with the same message.
        if (File.Exists(file) && (!overwrite || (File.GetAttributes(file)&FileAttributes.ReparsePoint) != 0)) throw new IOException("A profile with that name already exists.");
        var clean = new Dictionary<string,string>();
        // Only allowed keys are copied, so any other entries in values are dropped before writing.
        foreach (string key in AllowedKeys()) { string v; if (values.TryGetValue(key, out v)) clean[key]=v; }
        LauncherCore.WriteSettings(file, clean);
    }
    internal static Dictionary<string,string> Load(string directory, string name)
    {
        string file = PathFor(directory, name);
        if (!File.Exists(file) || (File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0) throw new IOException("The control profile is missing.");
        var source = LauncherCore.ReadSettings(file); var result = new Dictionary<string,string>();
        foreach (string key in AllowedKeys()) { string v; if (source.TryGetValue(key,out v)) result[key]=v; }
        // A profile containing none of the allowed keys is rejected rather than returned empty.
        if (result.Count == 0) throw new IOException("No valid control settings in the profile.");
        return result;
    }
    /// <summary>
    /// Yields a key and a pad entry for each binding in ControlBindings.All, then the two stick
    /// settings; it is enumerated afresh on each call.
    /// </summary>
    static IEnumerable<string> AllowedKeys() { foreach (var b in ControlBindings.All) { yield return "binding_key_" + b.Id; yield return "binding_pad_" + b.Id; } yield return "stick_deadzone"; yield return "stick_sensitivity"; }
}
