/*
 * Base for file tests: each instance gets a unique folder under the temp path, created in the
 * constructor and deleted recursively by Dispose, which xUnit calls after each test.
 */
using System;
using System.IO;

/// <summary>Gives each test a folder of its own, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    protected TempFolder() { Directory.CreateDirectory(Dir); }

    protected string PathOf(string relative) { return Path.Combine(Dir, relative); }

    protected string Write(string relative, string text)
    {
        var path = PathOf(relative);
        // Missing parent folders are created, so nested relative paths need one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() { Directory.Delete(Dir, true); }
}
