/*
 * Resolves the launcher's paths from a root folder and provides the checks and file helpers the
 * launcher relies on. BuilderRoot prefers the "tools" layout that CompactLayout.Migrate produces
 * and falls back to the root. Settings are stored as key=value lines, and WriteSettings skips any
 * entry that ReadSettings could not read back. TryInstall accepts a build folder only when its
 * manifest matches CodeHash and the expected title id, the game executable and cartridge exist,
 * and the executable's hash matches the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class LauncherCore {
    /// <summary>
    /// Compared case-insensitively with the manifest's "code_sha256" field in TryInstall.
    /// </summary>
    internal const string CodeHash = "b536dfce0a7138f2d5691532604d782b1ea3e20731120cc662baee118c370547";
    internal static readonly string Version = typeof(LauncherCore).Assembly.GetName().Version.ToString(3);
    internal readonly string Root;
    internal readonly string BuilderRoot, Preferences, Dist, Log;

    internal static bool HasBuilder(string root) {
        return File.Exists(Path.Combine(root, "build.ps1")) && File.Exists(Path.Combine(root, "VERSION"));
    }

    internal static bool HasInstallation(string root) {
        return HasBuilder(Path.Combine(root, "tools")) || HasBuilder(root);
    }

    internal LauncherCore(string root) {
        var value = Path.GetFullPath(root);
        // Trailing separators are trimmed except on a bare drive root: "C:\Games\" becomes
        // "C:\Games", while "C:\" stays as it is.
        Root = value.Length > Path.GetPathRoot(value).Length ? value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : value;
        BuilderRoot = HasBuilder(Path.Combine(Root, "tools")) ? Path.Combine(Root, "tools") : Root;
        Dist = Path.Combine(Root, "dist");
        Preferences = Path.Combine(Root, "launcher-data", "launcher.ini");
        Log = Path.Combine(Root, "logs", "launcher-build.txt");
    }

    internal string Profile(string exe) { return Path.Combine(Path.GetDirectoryName(exe), "data"); }
    /// <summary>
    /// A missing manifest, malformed JSON or a missing "version" key all return false.
    /// </summary>
    internal bool BuiltWithCurrent(string folder) {
        try {
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "build-manifest.json")));
            return Convert.ToString(m["version"]) == Version;
        } catch { return false; }
    }

    internal static string Get(IDictionary<string, string> settings, string key, string fallback) {
        string value; return settings.TryGetValue(key, out value) ? value : fallback;
    }

    internal static Dictionary<string, string> ReadSettings(string path) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) { return result; }
        foreach (var line in File.ReadAllLines(path)) {
            var split = line.IndexOf('=');
            // Lines with no '=' or a leading '=' are skipped. The split happens at the first '=',
            // so "a=b=c" stores "b=c" under "a". Keys ignore case, and a later duplicate line
            // overwrites an earlier one.
            if (split > 0) { result[line.Substring(0, split)] = line.Substring(split + 1); }
        }
        return result;
    }

    internal static void WriteSettings(string path, IDictionary<string, string> settings) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The temporary file sits beside the target, so File.Replace and File.Move stay on one
        // volume.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false))) {
                foreach (var entry in settings) {
                    // A key containing '=' would split at the wrong place when read back, and a
                    // line break would break the one-line-per-entry format.
                    if (entry.Key.IndexOfAny(new[] { '\r', '\n', '=' }) >= 0) { continue; }
                    if (entry.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0) { continue; }
                    writer.WriteLine(entry.Key + "=" + entry.Value);
                }
            }
            if (File.Exists(path)) { File.Replace(temporary, path, null); }
            else { File.Move(temporary, path); }
        } finally {
            // After a successful replace or move the temporary file is gone, so this deletes it
            // only after a failure.
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    internal bool TryInstall(string folder, out string exe, out string rom, out string why) {
        // This default reason is reported when the manifest file does not exist.
        exe = rom = null; why = "No compatible local build found.";
        try {
            var manifest = Path.Combine(folder, "build-manifest.json");
            if (!File.Exists(manifest)) { return false; }
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
            // A missing manifest key throws KeyNotFoundException, and its message becomes the
            // reason in the catch below.
            if (!string.Equals(Convert.ToString(m["code_sha256"]), CodeHash, StringComparison.OrdinalIgnoreCase) ||
                Convert.ToString(m["title_id"]) != "00040000001B2900") { why = "The build uses an unsupported cartridge revision."; return false; }
            var file = Path.Combine(folder, "YoKaiWatch2.exe");
            var cartridge = Convert.ToString(m["cartridge"]);
            if (!File.Exists(file) || !File.Exists(cartridge)) { why = "The game or original cartridge is missing."; return false; }
            if (!string.Equals(LauncherUpdater.HashFile(file), Convert.ToString(m["game_exe_sha256"]), StringComparison.OrdinalIgnoreCase)) {
                why = "The native executable failed its integrity check. Rebuild it."; return false;
            }
            // An empty reason marks success.
            exe = file; rom = cartridge; why = ""; return true;
        } catch (Exception ex) { why = ex.Message; return false; }
    }

    internal string FindRom() {
        // Only files directly in Root are searched, and the first match in GetFiles order is
        // returned. An empty string means none was found.
        foreach (var file in Directory.GetFiles(Root)) {
            switch (Path.GetExtension(file).ToLowerInvariant()) {
                case ".3ds": case ".cci": case ".cxi": case ".cia": return file;
            }
        }
        return "";
    }

    internal static void CopyTree(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) {
            // Overwrite is off, so an existing destination file makes the copy throw.
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), false);
        }
        foreach (var child in Directory.GetDirectories(from)) {
            // Directories that are reparse points are not entered, so links are not followed into
            // other trees or loops.
            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) { continue; }
            CopyTree(child, Path.Combine(to, Path.GetFileName(child)));
        }
    }
}
