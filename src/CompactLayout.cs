/*
 * Moves a flat builder installation under a root folder into a "tools" subfolder, but only when
 * the marker file exists and the root has no ".git" folder. Each listed entry that exists is moved
 * into a uniquely named staging folder under the root. The staging folder is then renamed to
 * "tools" in a single move. If any step fails, the entries already moved are put back and the
 * exception is rethrown.
 */
using System;
using System.IO;

internal static class CompactLayout {
    internal const string Marker = "launcher/compact-layout.flag";

    internal static void Migrate(string root) {
        if (!File.Exists(Path.Combine(root, Marker)) || Directory.Exists(Path.Combine(root, ".git"))) { return; }
        var tools = Path.Combine(root, "tools");
        // Already migrated: "tools" passes HasBuilder, so running Migrate again does nothing.
        if (LauncherCore.HasBuilder(tools)) { return; }
        if (Directory.Exists(tools) || File.Exists(tools)) { throw new IOException("The tools folder already exists. Move that unrelated folder aside before reopening the launcher."); }
        // The root must itself pass HasBuilder, so the moved tree will pass the same check once it
        // sits under "tools".
        if (!LauncherCore.HasBuilder(root)) { throw new IOException("The builder update is incomplete."); }

        // Staging inside the root keeps every Directory.Move and File.Move on one volume.
        var temporary = Path.Combine(root, "tools-migration-" + Guid.NewGuid().ToString("N"));
        var moved = new System.Collections.Generic.List<string>();
        var entries = new[] {
            "source", "scripts", "launcher", "tests", "licenses", "VERSION", "README.md", "BUILD_INSTRUCTIONS.md", "CHANGELOG.md",
            "LICENSE", "build.ps1", "build.cmd", "build.sh",
            "YoKaiWatch2Builder", ".gitignore", "COMPATIBILITY.md", "KNOWN_ISSUES.md", "ORIGINAL_TIMING_ANALYSIS.md",
            "PERFORMANCE.md", "PROGRESS.md", "RECOMPILATION_STATUS.md", "build/p", "third_party", "generated", "extracted"
        };
        Directory.CreateDirectory(temporary);
        try {
            foreach (var relative in entries) {
                var source = Path.Combine(root, relative);
                var destination = Path.Combine(temporary, relative);
                if (!Directory.Exists(source) && !File.Exists(source)) { continue; }
                // Nested entries such as "build/p" need their parent folder inside the staging
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (Directory.Exists(source)) { Directory.Move(source, destination); }
                else { File.Move(source, destination); }
                moved.Add(relative);
            }
            var launcher = Path.Combine(root, "Launcher.exe");
            var current = Path.Combine(root, "dist", "Launcher.exe");
            // An existing root Launcher.exe is never overwritten; the copy comes from dist only
            // when the root has none.
            if (!File.Exists(launcher) && File.Exists(current)) { File.Copy(current, launcher); }
            Directory.Move(temporary, tools);
        } catch {
            // Entries are restored in reverse order of moving, and only the ones recorded in
            // moved.
            for (var i = moved.Count - 1; i >= 0; --i) {
                var source = Path.Combine(temporary, moved[i]);
                var destination = Path.Combine(root, moved[i]);
                if (Directory.Exists(source)) { Directory.Move(source, destination); }
                else if (File.Exists(source)) { File.Move(source, destination); }
            }
            throw;
        }
    }
}
