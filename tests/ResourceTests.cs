/*
 * Checks the launcher's embedded resources against its code. One test writes the embedded
 * controller runtime to disk and compares its hash with a private constant in SdlInput. The other
 * scans Launcher.cs with regular expressions for every element name the code looks up, then checks
 * that each name appears exactly once in the right XAML view with the expected element type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class ResourceTests : TempFolder
{
    static readonly Assembly Launcher = typeof(LauncherCore).Assembly;
    /// <summary>
    /// Namespace of the x:Name, x:Key and x:Class attributes read below.
    /// </summary>
    static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    static XDocument View(string name)
    {
        using (var stream = Launcher.GetManifestResourceStream(name)) return XDocument.Load(stream);
    }

    /// <summary>A source file of the launcher, embedded in the test assembly.</summary>
    internal static string Source(string file)
    {
        // Reads from the test assembly rather than the launcher's, so launcher sources must be
        // embedded there under their bare file names.
        using (var reader = new StreamReader(typeof(ResourceTests).Assembly.GetManifestResourceStream(file))) return reader.ReadToEnd();
    }

    [Fact]
    public void EmbeddedControllerRuntimeMatchesItsHash()
    {
        // AssetHash is read by reflection as a non-public static field, so renaming it breaks this
        // test.
        var expected = (string)typeof(SdlInput).GetField("AssetHash", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Written out and hashed as SdlInput does before it loads the runtime.
        var dll = PathOf("SDL3.dll");
        using (var stream = Launcher.GetManifestResourceStream("Controls.SDL3.dll")) using (var file = File.Create(dll)) stream.CopyTo(file);
        Assert.Equal(expected, LauncherUpdater.HashFile(dll));
    }

    [Fact]
    public void ViewsHoldEveryNameTheCodeLooksUpWithItsType()
    {
        XDocument window = View("Launcher.xaml"), workbench = View("ControlsWorkbench.xaml");
        Assert.Equal("Window", window.Root.Name.LocalName);
        Assert.Equal("Grid", workbench.Root.Name.LocalName);
        // The window must have no x:Class and must accept drops. The workbench must define a
        // resource keyed BindingTile.
        Assert.Null(window.Root.Attribute(Xaml + "Class"));
        Assert.Equal("True", (string)window.Root.Attribute("AllowDrop"));
        Assert.Contains(workbench.Root.Descendants(), e => (string)e.Attribute(Xaml + "Key") == "BindingTile");

        // Name and the type that the code casts it to; FrameworkElement takes any element.
        var wanted = new List<Tuple<XDocument, string, string>>();
        // Only the last dotted segment of a cast type is kept, because XAML element names carry no
        // namespace.
        Action<XDocument, string, string> want = (view, name, type) => wanted.Add(Tuple.Create(view, name, type.Split('.').Last()));
        var code = Source("Launcher.cs");
        // Find looks up names in the window and Part in the workbench.
        foreach (Match m in Regex.Matches(code, @"\b(Find|Part)<([\w.]+)>\(""(\w+)""\)"))
            want(m.Groups[1].Value == "Part" ? workbench : window, m.Groups[3].Value, m.Groups[2].Value);
        // A name passed as the first argument of these helpers implies an element type; Visible
        // accepts any element.
        foreach (var call in new Dictionary<string, string> { { "Click", "Button" }, { "Text", "TextBlock" }, { "Fill", "ComboBox" }, { "Set", "ComboBox" },
                     { "Selected", "ComboBox" }, { "Check", "CheckBox" }, { "Bool", "CheckBox" }, { "Visible", "FrameworkElement" } })
            foreach (Match m in Regex.Matches(code, @"\b" + call.Key + @"\(""(\w+)"""))
                want(window, m.Groups[1].Value, call.Value);
        // Catches names looked up through a loop over a string array, which the direct Find
        // pattern misses because the argument is a variable.
        foreach (Match m in Regex.Matches(code, @"foreach \(string (\w+) in new\[\] \{([^}]*)\}\)\s*Find<([\w.]+)>\(\1\)"))
            foreach (Match n in Regex.Matches(m.Groups[2].Value, @"""(\w+)"""))
                want(window, n.Groups[1].Value, m.Groups[3].Value);
        foreach (Match m in Regex.Matches(code, @"KeyValuePair<string, int>\(""(\w+)"""))
            want(window, m.Groups[1].Value, "Button");
        // The workbench hit buttons are listed by hand as "Hit" plus each control label.
        foreach (var hit in "L ZL R ZR Up Down Left Right A B X Y Select Start".Split(' '))
            want(workbench, "Hit" + hit, "Button");
        // Fails if the patterns stop matching most lookups after the code changes.
        Assert.True(wanted.Count > 200);

        foreach (var name in wanted)
        {
            var found = name.Item1.Root.DescendantsAndSelf().Where(e => (string)e.Attribute(Xaml + "Name") == name.Item2).ToList();
            // Each name must appear exactly once in its view, and its element must match the cast
            // type unless only FrameworkElement is required.
            Assert.True(found.Count == 1, name.Item2 + " appears " + found.Count + " times");
            Assert.True(name.Item3 == "FrameworkElement" || found[0].Name.LocalName == name.Item3, name.Item2 + " is a " + found[0].Name.LocalName + ", not a " + name.Item3);
        }
    }
}
