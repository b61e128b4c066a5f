/*
 * Keeps a folder of mods where each ordinary subdirectory is one mod, its load order is kept in a
 * ".order" file in the root, and a file named "disabled" inside a mod switches it off. Ordered is
 * the single source of mod names and order, and most other methods start from it. Conflicts walks
 * the enabled mods in that order and reports files supplied by more than one of them. Profiles
 * snapshot the order, the enabled set and the regional flag into a settings file, and loading one
 * reapplies the markers and then rewrites the order. Symbolic links and junctions are skipped when
 * reading and refused when writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class ModManager
{
    /// <summary>
    /// Case-insensitive everywhere, so "Foo" and "foo" count as one mod, one order entry and one
    /// conflict key.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    private static readonly string[] Kinds = { "romfs", "include", "loose", "textures" };
    /// <summary>
    /// False for a missing path and for any reparse point, so linked folders are never treated as
    /// mods or walked.
    /// </summary>
    private static bool OrdinaryDirectory(string dir)
    {
        return Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0;
    }
    private static string OrderFile(string root)
    {
        return Path.Combine(root, ".order");
    }
    /// <summary>
    /// Yields lazily and recurses into subfolders, leaving out reparse-point files and folders; a
    /// missing root yields nothing.
    /// </summary>
    private static IEnumerable<string> Files(string root)
    {
        if (!OrdinaryDirectory(root)) yield break;
        foreach (var file in Directory.GetFiles(root))
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
        foreach (var dir in Directory.GetDirectories(root).Where(OrdinaryDirectory))
            foreach (var file in Files(dir)) yield return file;
    }
    /// <summary>
    /// Names from the order file come first in their listed order, then unlisted folders
    /// alphabetically. With folders A, B and C and a file reading "c", "x", "a", the result is C,
    /// A, B: "x" is dropped, and repeats are stopped by the taken set.
    /// </summary>
    internal static string[] Ordered(string root)
    {
        if (!OrdinaryDirectory(root)) return new string[0];
        var actual = Directory.GetDirectories(root).Where(OrdinaryDirectory).Select(Path.GetFileName)
            .OrderBy(n => n, Names).ToArray();
        var ordered = new List<string>();
        var taken = new HashSet<string>(Names);
        var order = OrderFile(root);
        if (File.Exists(order) && (File.GetAttributes(order) & FileAttributes.ReparsePoint) == 0)
            foreach (var name in File.ReadAllLines(order))
            {
                var match = actual.FirstOrDefault(n => Names.Equals(n, name));
                if (match != null && taken.Add(match)) ordered.Add(match);
            }
        foreach (var name in actual)
            if (taken.Add(name)) ordered.Add(name);
        return ordered.ToArray();
    }
    /// <summary>
    /// The requested names are filtered the same way, and missing mods are appended, so the file
    /// always lists each current mod once.
    /// </summary>
    private static void WriteOrder(string root, IEnumerable<string> requested)
    {
        var actual = Ordered(root);
        var ordered = new List<string>();
        var taken = new HashSet<string>(Names);
        foreach (var name in requested)
        {
            var match = actual.FirstOrDefault(x => Names.Equals(x, name));
            if (match != null && taken.Add(match)) ordered.Add(match);
        }
        foreach (var name in actual)
            if (taken.Add(name)) ordered.Add(name);
        Directory.CreateDirectory(root);
        var path = OrderFile(root);
        // Writing a uniquely named temporary file and then replacing or moving it swaps the order
        // file whole instead of rewriting it in place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The mod order file is redirected.");
        File.WriteAllLines(temporary, ordered, new System.Text.UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }
    /// <summary>
    /// Disabled when either a file or a folder named "disabled" is present; a missing or linked
    /// folder also counts as disabled.
    /// </summary>
    internal static bool Enabled(string directory)
    {
        return OrdinaryDirectory(directory) && !File.Exists(Path.Combine(directory, "disabled")) &&
            !Directory.Exists(Path.Combine(directory, "disabled"));
    }
    private static void SetEnabled(string directory, bool enabled)
    {
        if (!OrdinaryDirectory(directory)) return;
        var marker = Path.Combine(directory, "disabled");
        // File.Delete cannot remove a folder, so enabling would silently have no effect; the
        // method throws instead.
        if (Directory.Exists(marker)) throw new IOException("Unexpected directory named disabled in " + Path.GetFileName(directory));
        if (File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Redirected mod marker.");
        // Repeat calls change nothing: enabling without a marker, or disabling with one, leaves
        // the folder as it is.
        if (enabled) { if (File.Exists(marker)) File.Delete(marker); }
        else if (!File.Exists(marker)) File.Create(marker).Dispose();
    }
    internal static void Toggle(string root, string name)
    {
        var actual = Ordered(root).FirstOrDefault(n => Names.Equals(n, name));
        if (actual == null) throw new IOException("Mod not found.");
        var directory = Path.Combine(root, actual);
        SetEnabled(directory, !Enabled(directory));
    }
    internal static void SetRegional(string directory, bool enabled)
    {
        SetEnabled(directory, enabled);
    }
    /// <summary>
    /// Swaps the mod with the one delta places away rather than shifting it: in [A, B, C], moving A
    /// by 1 gives [B, A, C] and by 2 gives [C, B, A]. An unknown name or a target out of range
    /// writes nothing.
    /// </summary>
    internal static void Move(string root, string name, int delta)
    {
        var names = Ordered(root).ToList();
        int index = names.FindIndex(n => Names.Equals(n, name)), target = index + delta;
        if (index < 0 || target < 0 || target >= names.Count) return;
        string swap = names[target];
        names[target] = names[index];
        names[index] = swap;
        WriteOrder(root, names);
    }
    /// <summary>
    /// The owner map keeps the last entry to supply each key, so a third supplier is reported
    /// against the second. The regional folder is checked last under the label "EUR-specific".
    /// </summary>
    internal static string[] Conflicts(string root, string regional)
    {
        var owner = new Dictionary<string, string>(Names);
        var conflicts = new List<string>();
        var entries = Ordered(root).Where(n => Enabled(Path.Combine(root, n))).Select(n => new[] { n, Path.Combine(root, n) }).ToList();
        if (Enabled(regional)) entries.Add(new[] { "EUR-specific", regional });
        foreach (var entry in entries)
        {
            // The regional entry is scanned for romfs only.
            foreach (var kind in entry[0] == "EUR-specific" ? new[] { "romfs" } : Kinds)
            {
                var typeRoot = Path.Combine(entry[1], kind);
                foreach (var file in Files(typeRoot))
                {
                    // romfs and include files are keyed by their path under the kind folder, with
                    // forward slashes.
                    var relative = file.Substring(typeRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                    // Loose files collide by bare file name, whatever subfolder they sit in.
                    if (kind == "loose") relative = Path.GetFileName(file);
                    // Textures collide on their first 16 hex digits, ignoring case:
                    // "0123456789abcdefA.png" and "0123456789ABCDEF_b.dds" share a key.
                    if (kind == "textures") { var id = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(file), "^[0-9a-fA-F]{16}"); relative = id.Success ? id.Value : Path.GetFileName(file); }
                    var key = kind + ":" + relative;
                    // A key repeated within the same entry, such as two loose files of one name,
                    // is not reported.
                    if (owner.TryGetValue(key, out var previous) && !Names.Equals(previous, entry[0]))
                        conflicts.Add(relative + " (" + kind + "): " + previous + " → " + entry[0]);
                    owner[key] = entry[0];
                }
            }
            // Reported once per enabled entry that has such files, whether or not any file
            // conflicts.
            if (File.Exists(Path.Combine(entry[1], "code.bin")) || File.Exists(Path.Combine(entry[1], "code.ips")) || Directory.Exists(Path.Combine(entry[1], "exefs")))
                conflicts.Add(entry[0] + ": executable code patches are unsupported by the pinned native build.");
        }
        return conflicts.ToArray();
    }
    /// <summary>
    /// Only the markers change; the stored order is kept, so re-enabling restores the previous
    /// arrangement.
    /// </summary>
    internal static void RestoreOriginal(string root, string regional)
    {
        foreach (var name in Ordered(root)) SetEnabled(Path.Combine(root, name), false);
        SetEnabled(regional, false);
    }
    /// <summary>
    /// Throws IOException when ControlProfileManager.ValidName rejects the name.
    /// </summary>
    private static string ProfilePath(string directory, string name)
    {
        if (!ControlProfileManager.ValidName(name)) throw new IOException("Invalid profile name.");
        return Path.Combine(directory, name + ".ini");
    }
    internal static string[] Profiles(string directory)
    {
        return ControlProfileManager.List(directory);
    }
    internal static bool ProfileExists(string directory, string name)
    {
        return File.Exists(ProfilePath(directory, name));
    }
    internal static void SaveProfile(string root, string regional, string directory, string name, bool overwrite)
    {
        var path = ProfilePath(directory, name);
        // An existing profile blocks saving unless overwrite is set; a linked profile file is
        // always refused.
        if (File.Exists(path) && (!overwrite || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)) throw new IOException("Profile already exists.");
        var names = Ordered(root);
        // With order A, B, C and only A and C enabled, this writes order "A|B|C", enabled "A|C",
        // and regional "1" or "0".
        LauncherCore.WriteSettings(path, new Dictionary<string, string> {
            {"order", string.Join("|", names)},
            {"enabled", string.Join("|", names.Where(n => Enabled(Path.Combine(root, n))))},
            {"regional", Enabled(regional) ? "1" : "0"}
        });
    }
    internal static void LoadProfile(string root, string regional, string directory, string name)
    {
        var path = ProfilePath(directory, name);
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Missing mod profile.");
        var values = LauncherCore.ReadSettings(path);
        if (!values.ContainsKey("order") || !values.ContainsKey("enabled")) throw new IOException("Invalid mod profile.");
        // An empty "enabled" value splits into one empty name that matches no mod, so every mod
        // ends up disabled.
        var enabled = new HashSet<string>(values["enabled"].Split('|'), Names);
        var actual = Ordered(root);
        // Mods absent from the profile, including ones added after it was saved, are disabled.
        // Markers are set before the order is written, so a failure here leaves the old order file
        // in place.
        foreach (var mod in actual) SetEnabled(Path.Combine(root, mod), enabled.Contains(mod));
        SetRegional(regional, LauncherCore.Get(values, "regional", "0") == "1");
        // Profile names no longer on disk are dropped, and newer folders are appended by
        // WriteOrder.
        WriteOrder(root, values["order"].Split('|'));
    }
}
