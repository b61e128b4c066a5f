/*
 * Runs a WPF launcher window. It wires named elements in the window's markup to handlers, guides
 * the user from choosing a cartridge dump to building a native installation with a PowerShell
 * script, and then starts the built game with its output captured to a log. Settings move in one
 * direction: LoadOptions fills the controls from the installation's settings.ini, falling back to
 * the launcher preferences and then to defaults. Any change then passes through SettingsChanged to
 * SavePreferences, which writes the preferences file and, when the game is idle, copies a fixed
 * set of keys back into settings.ini. The shared flags `initializing`, `busy`, `game` and the
 * update state gate saving, building, launching and editing. A controls editor loaded from an
 * embedded XAML resource captures keys through a window message hook and controller buttons
 * through a polling timer, and stores them as preference entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Markup;
using Microsoft.Win32;

/// <summary>
/// Works on a window that is already loaded and reaches its elements by name, so every name passed
/// to Find, Click, Set or Visible must exist in that window's markup; otherwise the lookup returns
/// null and the next member access throws.
/// </summary>
internal sealed class Launcher
{
    /// <summary>
    /// Page indices. ShowPage treats 1 to 3 as wizard pages and anything from Graphics upward as
    /// the settings shell, so the wizard pages must stay consecutive and come before Graphics.
    /// WizardBack also steps back by subtracting one.
    /// </summary>
    private const int Home = 0, Rom = 1, Options = 2, Compile = 3,
                      Graphics = 4, Controls = 5, Audio = 6, Mods = 7,
                      Maintenance = 8, Journal = 9, Display = 10, Performance = 11;
    private readonly Window window;
    private readonly LauncherCore core;
    /// <summary>
    /// When preview is set, nothing is saved and no update check runs. When selfTest is set,
    /// ShowError throws instead of showing a dialog, and the Verify* entry points are allowed to
    /// run.
    /// </summary>
    private readonly bool preview, selfTest;
    private Dictionary<string, string> prefs;
    private string rom, exe;
    /// <summary>
    /// settingsReturn is the non-settings page that SettingsBack returns to; OpenSettings records
    /// it.
    /// </summary>
    private int page, settingsReturn;
    /// <summary>
    /// When busy is true a build is running, and it blocks closing, a second build, a launch and
    /// ROM drops. When initializing is true, SettingsChanged and SavePreferences do nothing. This
    /// is needed because setting SelectedIndex, Value or Text from code raises the same change
    /// events the user's edits raise.
    /// </summary>
    private bool busy, initializing;
    /// <summary>
    /// game is non-null from a launch until the Exited handler disposes and clears it; the guards
    /// throughout the class test both non-null and not exited.
    /// </summary>
    private Process game;
    /// <summary>
    /// Serializes log appends, because the stdout and stderr callbacks of the build and game
    /// processes arrive on worker threads and can run at the same time.
    /// </summary>
    private readonly object logLock = new object();
    /// <summary>
    /// languages and languageIds are parallel arrays: the combo index i is stored as
    /// languageIds[i]. For example, "Dutch" at index 5 is saved as "8", and on load an id that is
    /// not listed falls back to index 0.
    /// </summary>
    private readonly string[] languages = {
        "English", "French", "German", "Italian", "Spanish", "Dutch", "Russian"
    };
    private readonly string[] languageIds = {
        "1", "2", "3", "4", "5", "8", "10"
    };
    /// <summary>
    /// Matches the first eight ScaleBox items. Index 8 ("Custom multiplier") lies past the end of
    /// this array, and that is how SavePreferences knows to read the CustomScale text box instead.
    /// </summary>
    private readonly int[] scalePresets = { 1, 2, 3, 4, 5, 6, 8, 10 };
    /// <summary>
    /// windowWidths and windowHeights match WindowResolution items 0 to 6, with 0×0 meaning
    /// Automatic. Item 7 (custom) is past the end, so its size comes from the WindowWidth and
    /// WindowHeight boxes.
    /// </summary>
    private readonly int[] windowWidths = { 0, 1280, 1920, 2560, 3840, 2560, 3440 };
    private readonly int[] windowHeights = { 0, 720, 1080, 1440, 2160, 1080, 1440 };
    private bool updateChecking;
    /// <summary>
    /// When this exceeds the running launcher's version, UpdateBlocked turns true and the update
    /// shell replaces every other page.
    /// </summary>
    private Version requiredVersion;
    /// <summary>
    /// Starts at MinValue so the first Play always counts as overdue for an update check, unless
    /// preview or selfTest suppress it.
    /// </summary>
    private DateTime lastUpdateCheck = DateTime.MinValue;
    private string updateMessage = "Checking GitHub for updates…";
    /// <summary>
    /// Root of the controls editor loaded from an embedded resource; it stays null until
    /// InitializeControls runs, and CancelCapture returns early until then.
    /// </summary>
    private Grid controlsRoot;
    private SdlInput inputReader;
    private System.Windows.Threading.DispatcherTimer inputTimer;
    /// <summary>
    /// editingPad picks which binding set the editor shows and writes: controller when true,
    /// keyboard when false. fillingPadChoice mutes the PadChoice handler while code resets that
    /// combo.
    /// </summary>
    private bool editingPad, fillingPadChoice;
    /// <summary>
    /// Id of the binding currently waiting for input; null when no capture is active.
    /// </summary>
    private string captureId;
    /// <summary>
    /// previousPadCount and previousPresses hold the baseline for press detection in
    /// PollController. Setting them to -1 and null makes the next tick record a new baseline
    /// instead of reading a press.
    /// </summary>
    private int previousPadCount;
    private HashSet<string> previousPresses;
    private string controlMessage;
    /// <summary>
    /// Bindings read from the linked installation's settings.ini. BindingValue uses them as the
    /// middle fallback, after preferences and before built-in defaults.
    /// </summary>
    private IDictionary<string, string> gameBindings =
        new Dictionary<string, string>();
    /// <summary>
    /// bindingTiles, diagramButtons and bindingLabels are keyed by binding id; RefreshBindings
    /// reads them on every refresh.
    /// </summary>
    private readonly Dictionary<string, Button> bindingTiles =
        new Dictionary<string, Button>();
    private readonly Dictionary<string, Button> diagramButtons =
        new Dictionary<string, Button>();
    private readonly Dictionary<string, TextBlock> bindingLabels =
        new Dictionary<string, TextBlock>();

    /// <summary>
    /// The order of steps matters here. Preferences are read first so Pref works. ResolveGame may
    /// replace the ROM with the one recorded in the installation's manifest. LoadOptions fills the
    /// controls while initializing is still set. The controls editor and update state must exist
    /// before the first ShowPage, because ShowPage ends by calling RefreshUpdateUi.
    /// </summary>
    internal Launcher(Window w, LauncherCore c, bool preview, bool testing = false)
    {
        window = w; core = c; this.preview = preview; selfTest = testing;
        initializing = true;
        prefs = LauncherCore.ReadSettings(core.Preferences);
        rom = Pref("rom", core.FindRom());
        // One decoded frame is used as the window icon and for four Image elements. OnLoad reads
        // the whole stream before the using block disposes it, and Freeze makes the frame
        // immutable so it can be shared.
        using (Stream icon = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("LauncherIcon.png"))
        {
            BitmapFrame frame = BitmapFrame.Create(icon, BitmapCreateOptions.None,
                                                  BitmapCacheOption.OnLoad);
            frame.Freeze();
            window.Icon = frame;
            foreach (string imageName in new[] {
                "TitleIcon", "WelcomeIcon", "RebuildIcon", "UpdateIcon"
            })
                Find<Image>(imageName).Source = frame;
        }
        // Applied once the native window exists. A zero caption height removes the system title
        // bar, so dragging is handled by the custom TitleBar below; the 5-pixel border keeps the
        // window resizable.
        window.SourceInitialized += (s, e) => WindowChrome.SetWindowChrome(
            window, new WindowChrome {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(5),
                CornerRadius = new CornerRadius(13),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });
        Find<Border>("TitleBar").MouseLeftButtonDown += (s, e) =>
        {
            // Dragging is limited to the Normal state.
            if (e.ChangedButton == MouseButton.Left && window.WindowState == WindowState.Normal)
                window.DragMove();
        };
        Click("MinButton", () => window.WindowState = WindowState.Minimized);
        Click("CloseButton", window.Close);
        Click("SetupButton", () => ShowPage(Rom));
        Click("NewBuildButton", () => ShowPage(Rom));
        Click("RebuildButton", () => ShowPage(Rom));
        Click("LinkGameButton", LocateBuild);
        Click("BrowseButton", PickRom);
        // Next goes from Rom to Options only when the chosen ROM file exists, and from Options to
        // Compile. On Compile it does nothing, and ShowPage hides the button there.
        Click("WizardNext", () => { if (page == Rom && File.Exists(rom)) ShowPage(Options); else if (page == Options) ShowPage(Compile); });
        // Back subtracts one page, so Compile returns to Options and Options to Rom, while Rom
        // returns to Home.
        Click("WizardBack", () => ShowPage(page == Rom ? Home : page - 1));
        // Wired directly instead of through Click because Build is awaited. An exception from the
        // awaited task is caught here, where Click's wrapper would not see it.
        Find<Button>("BuildButton").Click += async (s, e) =>
        { try { await Build(false); } catch (Exception ex) { ShowError(ex.Message); } };
        Click("SettingsButton", () => OpenSettings(Graphics));
        Click("PlaySettingsButton", () => OpenSettings(Graphics));
        Click("SettingsBack", () => ShowPage(settingsReturn));
        // Each side-navigation button opens its own settings page through OpenSettings, which
        // keeps the page to return to.
        foreach (KeyValuePair<string, int> nav in new[] {
            new KeyValuePair<string, int>("GraphicsNav", Graphics),
            new KeyValuePair<string, int>("DisplayNav", Display),
            new KeyValuePair<string, int>("PerformanceNav", Performance),
            new KeyValuePair<string, int>("ControlsNav", Controls),
            new KeyValuePair<string, int>("AudioNav", Audio),
            new KeyValuePair<string, int>("ModsNav", Mods),
            new KeyValuePair<string, int>("MaintenanceNav", Maintenance),
            new KeyValuePair<string, int>("LogNav", Journal)
        })
        {
            int target = nav.Value;
            Click(nav.Key, () => OpenSettings(target));
        }
        Click("CompileLogButton", () => OpenSettings(Journal));
        Click("PlayButton", Play);
        Click("SavesButton", () => OpenFolder(SaveRoot()));
        Click("InstallFolderButton", () => OpenFolder(exe == null ? core.Dist
            : Path.GetDirectoryName(exe)));
        Click("OpenFolderButton", () => OpenFolder(core.Root));
        Click("CopyLogButton", () => Clipboard.SetText(
            Find<TextBox>("JournalText").Text));
        Click("OpenModsButton", () => OpenFolder(ModsFolder()));
        Click("ToggleModButton", ToggleMod);
        Click("ModUp", () => MoveMod(-1));
        Click("ModDown", () => MoveMod(1));
        Click("ModConflict", CheckModConflicts);
        Click("ModOriginal", RestoreOriginalMods);
        Click("ModProfileSave", SaveModProfile);
        Click("ModProfileLoad", LoadModProfile);
        // Toggles the regional replacement folder through ModManager, reading the box's new
        // checked state, and then rebuilds the list. Nothing changes while the game runs or in
        // preview.
        Find<CheckBox>("RegionalModCheck").Click += (s, e) =>
        {
            if (!CanEditMods()) return;
            try { ModManager.SetRegional(RegionalModsFolder(),
                      Find<CheckBox>("RegionalModCheck").IsChecked == true); RefreshMods(); }
            catch (Exception ex) { ShowError(ex.Message); }
        };
        Find<Button>("VerifyButton").Click += async (s, e) =>
        { try { await Build(true); } catch (Exception ex) { ShowError(ex.Message); } };
        Click("RepairButton", () => ShowPage(Rom));
        Click("BackupButton", BackupSave);
        Click("ExportSaveButton", ExportSave);
        Click("ImportSaveButton", ImportSave);
        Click("ResetButton", ResetSettings);
        Click("CacheResetButton", ResetGraphicsCaches);
        Click("ExportLogsButton", ExportLogs);
        Click("DiagnosticButton", ExportDiagnostic);
        Click("SaveControlProfile", SaveNamedControls);
        Click("LoadControlProfile", LoadNamedControls);
        // The order of the items in each Fill call is part of the settings format, because
        // LoadOptions and SavePreferences store combo indices as numbers. Inserting or reordering
        // items changes what saved values mean.
        Fill("LanguageBox", languages);
        Fill("SettingsLanguage", languages);
        Fill("BackendBox", new[] { "Vulkan GPU", "Software fallback" });
        Fill("GpuBox", new[] { "Automatic (high power)", "Prefer integrated GPU" });
        Fill("FpsBox", new[] { "Original timing", "30 FPS", "60 FPS (interpolation)" });
        Fill("ScaleBox", new[] { "1× · Native", "2×", "3×", "4×", "5×", "6×", "8×", "10×",
            "Custom multiplier" });
        Fill("AspectBox", new[] { "Original (5:3)", "16:9", "16:10", "21:9",
            "32:9 (experimental)", "Custom aspect" });
        Fill("WindowResolution", new[] { "Automatic", "1280 × 720", "1920 × 1080",
            "2560 × 1440", "3840 × 2160", "2560 × 1080 (Ultrawide)",
            "3440 × 1440 (Ultrawide)", "Custom dimensions" });
        Fill("WindowModeBox", new[] { "Windowed", "Borderless fullscreen",
            "Exclusive fullscreen" });
        Fill("LayoutBox", new[] { "Stacked (both screens)", "Side by side · top left",
            "Side by side · top right", "Top priority · left", "Top priority · right",
            "Custom two-screen layout", "Separate windows / monitors",
            "Adaptive one-screen", "Top only", "Picture-in-picture" });
        // One entry per attached monitor as reported by Windows Forms, with at least one entry so
        // the display combos are never empty.
        string[] displayNames = Enumerable.Range(1,
            Math.Max(1, System.Windows.Forms.Screen.AllScreens.Length)).Select(i => "Display " + i).ToArray();
        Fill("MainDisplayBox", displayNames);
        Fill("DetachedDisplayBox", displayNames);
        Fill("TextureBox", new[] { "Sharp", "Smooth", "Nearest" });
        Fill("LatencyBox", new[] { "Low", "Normal", "High" });
        Fill("SamplingBox", new[] { "Original", "Nearest", "Linear",
            "Anisotropic ×2", "Anisotropic ×4", "Anisotropic ×8", "Anisotropic ×16" });
        Fill("ProfileBox", new[] { "Economy", "Balanced", "Performance", "Maximum" });
        // Every combo, check box, slider and text box that affects the game routes changes to
        // SettingsChanged. Those calls are ignored while initializing is set.
        foreach (string n in new[] {
            "LanguageBox", "SettingsLanguage", "BackendBox", "GpuBox", "FpsBox",
            "ScaleBox", "AspectBox", "LayoutBox", "WindowResolution",
            "WindowModeBox", "MainDisplayBox", "DetachedDisplayBox", "TextureBox",
            "LatencyBox", "SamplingBox", "ProfileBox" })
            Find<ComboBox>(n).SelectionChanged += (s, e) => SettingsChanged(n);
        foreach (string n in new[] { "VsyncCheck", "MonoCheck", "MuteCheck",
            "DetachedFullCheck", "PrewarmCheck", "StatsCheck", "FxaaCheck" })
            Find<CheckBox>(n).Click += (s, e) => SettingsChanged(n);
        foreach (string n in new[] { "HudSlider", "ZoomSlider", "VolumeSlider",
            "DeadzoneSlider", "SensitivitySlider", "TopSize", "BottomSize", "ScreenGap",
            "PipSize", "PipX", "PipY", "PipOpacity", "SharpnessSlider" })
            Find<Slider>(n).ValueChanged += (s, e) => SettingsChanged(n);
        Find<ComboBox>("AudioDevice").SelectionChanged += (s, e) => SettingsChanged("AudioDevice");
        foreach (string n in new[] { "CustomScale", "AspectNumerator",
            "AspectDenominator", "WindowWidth", "WindowHeight",
            "CustomTopX", "CustomTopY", "CustomBottomX", "CustomBottomY",
            "BackgroundRgb" })
            Find<TextBox>(n).TextChanged += (s, e) => SettingsChanged(n);
        // A drag shows the copy cursor only on the ROM page, when no build is running, and when
        // Dropped accepts the data.
        window.DragOver += (s, e) =>
        { e.Effects = page == Rom && !busy && Dropped(e.Data) != null
              ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        window.Drop += (s, e) =>
        {
            string dropped = Dropped(e.Data);
            if (page == Rom && !busy && dropped != null) { rom = dropped; ShowPage(Rom); }
            e.Handled = true;
        };
        // Closing is refused during a build. Otherwise preferences are saved on the way out unless
        // in preview.
        window.Closing += (s, e) =>
        {
            if (busy) { e.Cancel = true; MessageBox.Show(window, "Wait for the build to finish."); }
            else if (!preview) SavePreferences();
        };
        ResolveGame();
        LoadOptions();
        InitializeControls();
        InitializeUpdates();
        initializing = false;
        ShowPage(Home);
    }

    private T Find<T>(string name) where T : class { return (T)window.FindName(name); }
    /// <summary>
    /// Wraps each handler so that an exception becomes a message box instead of escaping the click
    /// event.
    /// </summary>
    private void Click(string name, Action action)
    {
        Find<Button>(name).Click += (s, e) =>
        {
            try { action(); } catch (Exception ex) { ShowError(ex.Message); }
        };
    }
    private void Text(string name, string value) { Find<TextBlock>(name).Text = value; }
    private string Pref(string n, string fallback) { return LauncherCore.Get(prefs, n, fallback); }
    private void Fill(string n, string[] values)
    {
        foreach (string v in values) Find<ComboBox>(n).Items.Add(v);
    }
    /// <summary>
    /// Treats "no selection" (-1) as the first item, so callers can index arrays with the result
    /// directly.
    /// </summary>
    private int Selected(string n) { return Math.Max(0, Find<ComboBox>(n).SelectedIndex); }
    private void Set(string n, int i) { Find<ComboBox>(n).SelectedIndex = i; }
    private void Check(string n, bool v) { Find<CheckBox>(n).IsChecked = v; }
    /// <summary>
    /// An indeterminate (null) check state counts as unchecked.
    /// </summary>
    private string Bool(string n) { return Find<CheckBox>(n).IsChecked == true ? "1" : "0"; }
    /// <summary>
    /// Non-numeric or empty text returns the fallback; for example "abc" with fallback 18 gives 18.
    /// </summary>
    private int Num(string s, int fallback) { int n; return int.TryParse(s, out n) ? n : fallback; }
    /// <summary>
    /// Uses the installation's own profile when one is linked; otherwise it uses the data folder
    /// under the default output directory.
    /// </summary>
    private string CurrentProfile()
    {
        return exe == null ? Path.Combine(core.Dist, "data") : core.Profile(exe);
    }
    /// <summary>
    /// Also used for some success notices such as a finished backup. In self-test runs any call
    /// throws, which turns a shown message into a test failure.
    /// </summary>
    private void ShowError(string s)
    {
        if (selfTest) throw new InvalidOperationException(s);
        MessageBox.Show(window, s, window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    /// <summary>
    /// Tries the linked output directory, or the default one when none is stored. On success, exe
    /// is set and the ROM path becomes the one recorded by the installation. On failure, exe
    /// becomes null and the current ROM path is kept.
    /// </summary>
    private void ResolveGame()
    {
        string reason, manifestRom;
        string linked = Pref("linked_dist", core.Dist);
        if (core.TryInstall(linked, out exe, out manifestRom, out reason)) rom = manifestRom;
        else exe = null;
    }

    /// <summary>
    /// Each value is looked up in the installation's settings.ini, then in the preferences, then in
    /// the literal default. For example, if settings.ini has no "volume" but the preferences hold
    /// "70", the slider gets 70. The method sets initializing itself so the filled controls do not
    /// trigger saves.
    /// </summary>
    private void LoadOptions()
    {
        initializing = true;
        var state = LauncherCore.ReadSettings(Path.Combine(CurrentProfile(), "settings.ini"));
        Func<string, string, string> value = (k, d) => LauncherCore.Get(state, k, Pref(k, d));
        int language = Array.IndexOf(languageIds, value("language", "1"));
        if (language < 0) language = 0;
        Set("LanguageBox", language);
        Set("SettingsLanguage", language);
        Set("BackendBox", value("gpu_renderer", "1") == "1" ? 0 : 1);
        Set("GpuBox", value("prefer_integrated_gpu", "0") == "1" ? 1 : 0);
        // Decodes the FPS choice: interpolation on gives index 2, otherwise a frame limit of "30"
        // gives index 1, and anything else gives 0. SavePreferences writes the reverse mapping.
        Set("FpsBox", value("frame_interpolation", "0") == "1" ? 2 :
            (value("frame_limit", "0") == "30" ? 1 : 0));
        // The scale is clamped to 1 to 10 before it is matched to a preset. A stored 7 is not a
        // preset, so the combo shows Custom (index 8) and the box shows "7"; a stored 12 becomes
        // 10, which is preset index 7.
        int scale = Math.Min(10, Math.Max(1, Num(value("resolution", "1"), 1)));
        int preset = Array.IndexOf(scalePresets, scale);
        Set("ScaleBox", preset >= 0 ? preset : 8);
        Find<TextBox>("CustomScale").Text = scale.ToString();
        // Uses the older widescreen key when aspect_mode is absent, clamped to the six aspect
        // items.
        Set("AspectBox", Math.Min(5, Math.Max(0,
            Num(value("aspect_mode", value("widescreen", "0")), 0))));
        Find<TextBox>("AspectNumerator").Text = value("aspect_num", "16");
        Find<TextBox>("AspectDenominator").Text = value("aspect_den", "9");
        Set("TextureBox", Math.Min(2, Math.Max(0, Num(value("filter", "0"), 0))));
        // Starts at the custom item (7) and takes the first preset whose width and height both
        // match. For example, 2560×1080 gives index 5, and 0×0 gives Automatic.
        int width = Num(value("window_width", "0"), 0),
            height = Num(value("window_height", "0"), 0), resolution = 7;
        for (int i = 0; i < windowWidths.Length; i++)
            if (width == windowWidths[i] && height == windowHeights[i]) { resolution = i; break; }
        Set("WindowResolution", resolution);
        // The custom size boxes show the stored size only when it is at least 320×240; otherwise
        // they show 1920×1080 as a starting value.
        Find<TextBox>("WindowWidth").Text = (width >= 320 ? width : 1920).ToString();
        Find<TextBox>("WindowHeight").Text = (height >= 240 ? height : 1080).ToString();
        Set("WindowModeBox", Math.Min(2, Math.Max(0,
            Num(value("window_mode", value("fullscreen", "0")), 0))));
        // Decodes the layout flags into a single combo index: detached gives 6; not single-screen
        // gives the dual layout clamped to 0–5; single-screen with smart layout gives 7; then
        // picture-in-picture gives 9; otherwise 8. This must stay the inverse of the encoding in
        // SavePreferences.
        Set("LayoutBox", value("detached_screen", "0") == "1" ? 6
            : value("single_screen", "0") != "1"
                ? Math.Min(5, Math.Max(0, Num(value("dual_layout", "0"), 0)))
                : value("smart_layout", "1") == "1" ? 7
                : value("picture_in_picture", "1") == "1" ? 9 : 8);
        // Stored display indices are clamped to the number of monitors found now, so a saved
        // second monitor that is no longer attached maps to the last listed display.
        Set("MainDisplayBox", Math.Min(Find<ComboBox>("MainDisplayBox").Items.Count - 1,
            Math.Max(0, Num(value("main_display", "0"), 0))));
        Set("DetachedDisplayBox", Math.Min(Find<ComboBox>("DetachedDisplayBox").Items.Count - 1,
            Math.Max(0, Num(value("detached_display", "1"), 1))));
        Check("DetachedFullCheck", value("detached_fullscreen", "0") == "1");
        Find<Slider>("TopSize").Value = Num(value("top_size", "100"), 100);
        Find<Slider>("BottomSize").Value = Num(value("bottom_size", "100"), 100);
        Find<Slider>("ScreenGap").Value = Num(value("screen_gap", "0"), 0);
        Find<Slider>("PipSize").Value = Num(value("pip_size", "35"), 35);
        Find<Slider>("PipX").Value = Num(value("pip_x", "100"), 100);
        Find<Slider>("PipY").Value = Num(value("pip_y", "100"), 100);
        Find<Slider>("PipOpacity").Value = Num(value("pip_opacity", "100"), 100);
        Find<TextBox>("CustomTopX").Text = value("custom_top_x", "0");
        Find<TextBox>("CustomTopY").Text = value("custom_top_y", "0");
        Find<TextBox>("CustomBottomX").Text = value("custom_bottom_x", "404");
        Find<TextBox>("CustomBottomY").Text = value("custom_bottom_y", "0");
        Find<TextBox>("BackgroundRgb").Text = value("background_rgb", "000000");
        Check("VsyncCheck", value("vsync", "1") == "1");
        Set("SamplingBox", Math.Min(6, Math.Max(0, Num(
            value("texture_sampling", "0"), 0))));
        Check("FxaaCheck", value("fxaa", "0") == "1");
        Find<Slider>("SharpnessSlider").Value = Num(value("sharpening", "0"), 0);
        Set("ProfileBox", Math.Min(3, Math.Max(0, Num(
            value("performance_profile", "1"), 1))));
        Check("PrewarmCheck", value("prewarm_pipelines", "1") == "1");
        Check("StatsCheck", value("show_stats", "0") == "1");
        Find<Slider>("HudSlider").Value = Num(value("hud_size", "80"), 80);
        Find<Slider>("ZoomSlider").Value = Num(value("camera_zoom", "90"), 90);
        Find<Slider>("VolumeSlider").Value = Num(value("volume", "100"), 100);
        Set("LatencyBox", Math.Min(2, Math.Max(0, Num(value("audio_latency", "1"), 1))));
        // At load the device list holds only "System default" plus the stored device. The real
        // device list is fetched when the Audio page opens.
        SetAudioDeviceList(value("audio_device", ""), new string[0]);
        Check("MonoCheck", value("mono", "0") == "1");
        Check("MuteCheck", value("mute_in_background", "0") == "1");
        Find<Slider>("DeadzoneSlider").Value = Num(value("stick_deadzone", "18"), 18);
        Find<Slider>("SensitivitySlider").Value = Num(value("stick_sensitivity", "100"), 100);
        UpdateDisplayRows();
        initializing = false;
    }

    /// <summary>
    /// Sets initializing while it adjusts other combos, so those Set calls do not re-enter this
    /// method. After the adjustments it saves once. The two language combos mirror each other.
    /// Choosing the software backend (index 1) resets a 60 FPS interpolation choice to original
    /// timing.
    /// </summary>
    private void SettingsChanged(string name)
    {
        if (initializing) return;
        initializing = true;
        if (name == "LanguageBox") Set("SettingsLanguage", Selected("LanguageBox"));
        else if (name == "SettingsLanguage") Set("LanguageBox", Selected("SettingsLanguage"));
        if (Selected("BackendBox") == 1 && Selected("FpsBox") == 2)
            Set("FpsBox", 0);
        // The software renderer's internal surface supports 1x-4x. Reduce
        // larger presets back to native when selecting that backend.
        if (Selected("BackendBox") == 1 && Selected("ScaleBox") > 3)
            Set("ScaleBox", 0);
        UpdateDisplayRows();
        initializing = false;
        SavePreferences();
    }

    /// <summary>
    /// Each custom sub-panel is visible only when its combo is on the matching "Custom" item. The
    /// screen size and gap sliders apply only to the two-screen layouts 0 to 5.
    /// </summary>
    private void UpdateDisplayRows()
    {
        int layout = Selected("LayoutBox");
        Visible("CustomScaleRow", Selected("ScaleBox") == 8);
        Visible("CustomAspectRow", Selected("AspectBox") == 5);
        Visible("CustomWindowRow", Selected("WindowResolution") == 7);
        Visible("CustomLayoutOptions", layout == 5);
        Visible("DetachedOptions", layout == 6);
        Visible("PipOptions", layout == 9);
        foreach (string n in new[] { "TopSize", "BottomSize", "ScreenGap" })
            Find<Slider>(n).IsEnabled = layout <= 5;
    }

    /// <summary>
    /// Writes every editor value into the preferences dictionary and saves it. When a linked
    /// installation exists and the game is not running, it then copies a fixed key set into that
    /// installation's settings.ini. Numeric text fields are clamped here, so the files never hold
    /// values outside the ranges below.
    /// </summary>
    private void SavePreferences()
    {
        if (preview || initializing) return;
        prefs["rom"] = rom ?? "";
        prefs["language"] = languageIds[Selected("SettingsLanguage")];
        prefs["gpu_renderer"] = Selected("BackendBox") == 0 ? "1" : "0";
        prefs["prefer_integrated_gpu"] = Selected("GpuBox") == 1 ? "1" : "0";
        // FpsBox index 0, 1 and 2 map to a frame limit of "0", "30" and "60".
        prefs["frame_limit"] = new[] { "0", "30", "60" }[Selected("FpsBox")];
        prefs["frame_interpolation"] = Selected("FpsBox") == 2 ? "1" : "0";
        // Uses a preset when the combo is on one of the first eight items; otherwise it uses the
        // custom text clamped to 1–10. For example, "15" is saved as 10 and "abc" as 1.
        int customScale = Selected("ScaleBox") < scalePresets.Length
            ? scalePresets[Selected("ScaleBox")]
            : Math.Min(10, Math.Max(1, Num(Find<TextBox>("CustomScale").Text, 1)));
        prefs["resolution"] = customScale.ToString();
        prefs["aspect_mode"] = Selected("AspectBox").ToString();
        // The older widescreen flag is still written alongside aspect_mode: it is "1" for any
        // aspect other than Original.
        prefs["widescreen"] = Selected("AspectBox") == 0 ? "0" : "1";
        prefs["aspect_num"] = Math.Min(1000, Math.Max(1, Num(
            Find<TextBox>("AspectNumerator").Text, 16))).ToString();
        prefs["aspect_den"] = Math.Min(1000, Math.Max(1, Num(
            Find<TextBox>("AspectDenominator").Text, 9))).ToString();
        prefs["filter"] = Selected("TextureBox").ToString();
        // This local window shadows the Window field, so within the rest of this method "window"
        // is the resolution combo index.
        int window = Selected("WindowResolution");
        // The custom width is clamped to 320–8192 and the custom height to 240–4320; unparsable
        // text becomes 1920 or 1080.
        prefs["window_width"] = (window < windowWidths.Length ? windowWidths[window]
            : Math.Min(8192, Math.Max(320, Num(Find<TextBox>("WindowWidth").Text, 1920)))).ToString();
        prefs["window_height"] = (window < windowHeights.Length ? windowHeights[window]
            : Math.Min(4320, Math.Max(240, Num(Find<TextBox>("WindowHeight").Text, 1080)))).ToString();
        prefs["window_mode"] = Selected("WindowModeBox").ToString();
        int layout = Selected("LayoutBox");
        // Encodes the layout index into flags. 0–5 are two-screen layouts stored in dual_layout, 6
        // is detached, 7 is adaptive (single, smart and picture-in-picture), 8 is top only
        // (single) and 9 is picture-in-picture (single and picture-in-picture). For example, index
        // 9 gives single_screen 1, dual_layout 0, detached 0, smart 0 and picture_in_picture 1.
        prefs["single_screen"] = layout >= 7 ? "1" : "0";
        prefs["dual_layout"] = layout <= 5 ? layout.ToString() : "0";
        prefs["detached_screen"] = layout == 6 ? "1" : "0";
        prefs["smart_layout"] = layout == 7 ? "1" : "0";
        prefs["picture_in_picture"] = (layout == 7 || layout == 9) ? "1" : "0";
        prefs["main_display"] = Selected("MainDisplayBox").ToString();
        prefs["detached_display"] = Selected("DetachedDisplayBox").ToString();
        prefs["detached_fullscreen"] = Bool("DetachedFullCheck");
        foreach (KeyValuePair<string, string> pair in new[] {
            new KeyValuePair<string, string>("top_size", "TopSize"),
            new KeyValuePair<string, string>("bottom_size", "BottomSize"),
            new KeyValuePair<string, string>("screen_gap", "ScreenGap"),
            new KeyValuePair<string, string>("pip_size", "PipSize"),
            new KeyValuePair<string, string>("pip_x", "PipX"),
            new KeyValuePair<string, string>("pip_y", "PipY"),
            new KeyValuePair<string, string>("pip_opacity", "PipOpacity")
        }) prefs[pair.Key] = ((int)Find<Slider>(pair.Value).Value).ToString();
        // Custom screen offsets are clamped to 0–2000, with unparsable text saved as 0.
        foreach (KeyValuePair<string, string> pair in new[] {
            new KeyValuePair<string, string>("custom_top_x", "CustomTopX"),
            new KeyValuePair<string, string>("custom_top_y", "CustomTopY"),
            new KeyValuePair<string, string>("custom_bottom_x", "CustomBottomX"),
            new KeyValuePair<string, string>("custom_bottom_y", "CustomBottomY")
        })
            prefs[pair.Key] = Math.Min(2000, Math.Max(0,
                Num(Find<TextBox>(pair.Value).Text, 0))).ToString();
        // Parses the colour as hex after stripping leading '#' characters, masks it to 24 bits and
        // writes six uppercase digits. For example, "#ff8800" becomes "FF8800" and "1FF8800" also
        // becomes "FF8800". Unparsable text keeps the previously stored colour, or black if there
        // was none.
        uint background;
        if (uint.TryParse(Find<TextBox>("BackgroundRgb").Text.TrimStart('#'),
                          System.Globalization.NumberStyles.HexNumber,
                          System.Globalization.CultureInfo.InvariantCulture, out background))
            prefs["background_rgb"] = (background & 0xFFFFFFu).ToString("X6");
        else if (!prefs.ContainsKey("background_rgb")) prefs["background_rgb"] = "000000";
        prefs["fullscreen"] = Selected("WindowModeBox") == 0 ? "0" : "1";
        prefs["vsync"] = Bool("VsyncCheck");
        prefs["hud_size"] = ((int)Find<Slider>("HudSlider").Value).ToString();
        prefs["camera_zoom"] = ((int)Find<Slider>("ZoomSlider").Value).ToString();
        prefs["texture_sampling"] = Selected("SamplingBox").ToString();
        // hd_textures has no editor and is fixed at "0". texture_cache_mib is also not editable
        // and is carried over with a default of 128, so both keys exist for the copy loop below.
        prefs["hd_textures"] = "0";
        prefs["performance_profile"] = Selected("ProfileBox").ToString();
        prefs["texture_cache_mib"] = Pref("texture_cache_mib", "128");
        prefs["prewarm_pipelines"] = Bool("PrewarmCheck");
        prefs["show_stats"] = Bool("StatsCheck");
        prefs["fxaa"] = Bool("FxaaCheck");
        prefs["sharpening"] = ((int)Find<Slider>("SharpnessSlider").Value).ToString();
        prefs["volume"] = ((int)Find<Slider>("VolumeSlider").Value).ToString();
        prefs["audio_latency"] = Selected("LatencyBox").ToString();
        prefs["audio_device"] = AudioDeviceValue();
        prefs["mono"] = Bool("MonoCheck");
        prefs["mute_in_background"] = Bool("MuteCheck");
        prefs["stick_deadzone"] = ((int)Find<Slider>("DeadzoneSlider").Value).ToString();
        prefs["stick_sensitivity"] = ((int)Find<Slider>("SensitivitySlider").Value).ToString();
        // The preferences file is written first. The copy into the installation is skipped without
        // a build or while the game runs, so its settings.ini is not rewritten during play.
        LauncherCore.WriteSettings(core.Preferences, prefs);
        if (exe == null || game != null && !game.HasExited) return;
        string settings = Path.Combine(CurrentProfile(), "settings.ini");
        var live = LauncherCore.ReadSettings(settings);
        // Every key in this list must already be in prefs, because the dictionary indexer throws
        // for a missing key. A key added to this list needs a matching assignment above.
        foreach (string key in new[] { "language", "gpu_renderer", "prefer_integrated_gpu",
            "frame_limit", "frame_interpolation", "resolution", "widescreen",
            "aspect_mode", "aspect_num", "aspect_den",
            "window_width", "window_height", "window_mode",
            "filter", "single_screen", "dual_layout", "detached_screen",
            "main_display", "detached_display", "detached_fullscreen", "top_size",
            "bottom_size", "screen_gap", "pip_size", "pip_x", "pip_y", "pip_opacity",
            "custom_top_x", "custom_top_y", "custom_bottom_x", "custom_bottom_y",
            "background_rgb", "smart_layout",
            "picture_in_picture", "fullscreen", "vsync", "hud_size", "camera_zoom",
            "volume", "audio_latency", "audio_device", "mono", "mute_in_background",
            "stick_deadzone", "stick_sensitivity", "texture_sampling", "hd_textures",
            "performance_profile", "texture_cache_mib", "prewarm_pipelines",
            "show_stats" })
            live[key] = prefs[key];
        live["fxaa"] = prefs["fxaa"];
        live["sharpening"] = prefs["sharpening"];
        // Besides the user's choices, the installation's file always gets the launcher and update
        // flags turned off, the current ROM path and that ROM's folder.
        live["show_launcher"] = "0";
        live["check_updates"] = "0";
        live["game_path"] = rom;
        live["dump_folder"] = Path.GetDirectoryName(rom);
        // Adds the binding overrides from preferences before the file is written.
        ApplyControlPreferences(live);
        LauncherCore.WriteSettings(settings, live);
    }

    private void Visible(string name, bool state)
    {
        Find<FrameworkElement>(name).Visibility = state
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Leaving the Controls page cancels any capture in progress, which stops controller polling.
    /// The method then recomputes the visibility of every page and wizard element from the new
    /// index. It must end with RefreshUpdateUi, which overrides the home panes and hides everything
    /// while an update blocks.
    /// </summary>
    private void ShowPage(int next)
    {
        if (controlsRoot != null && page == Controls && next != Controls) CancelCapture(null);
        page = next;
        Visible("HomePage", next == Home);
        Visible("WizardShell", next >= Rom && next <= Compile);
        Visible("SettingsShell", next >= Graphics);
        Visible("Steps", next >= Rom && next <= Compile);
        Visible("RomPage", next == Rom);
        Visible("OptionsPage", next == Options);
        Visible("CompilePage", next == Compile);
        Visible("GraphicsPage", next == Graphics);
        Visible("DisplayPage", next == Display);
        Visible("PerformancePage", next == Performance);
        Visible("ControlsPage", next == Controls);
        Visible("AudioPage", next == Audio);
        Visible("ModsPage", next == Mods);
        Visible("MaintenancePage", next == Maintenance);
        Visible("LogPage", next == Journal);
        Visible("WizardNext", next == Rom || next == Options);
        Visible("BuildButton", next == Compile);
        Find<Border>("RomStep").Tag = next == Rom ? "active" : null;
        Find<Border>("OptionsStep").Tag = next == Options ? "active" : null;
        Find<Border>("CompileStep").Tag = next == Compile ? "active" : null;
        Visible("WelcomePane", exe == null);
        Visible("ReadyPane", exe != null);
        Visible("RebuildPane", false);
        Visible("UpdateShell", false);
        // On the ROM page, Next is enabled only for an existing file; the other pages leave it
        // enabled.
        Find<Button>("WizardNext").IsEnabled = next != Rom || File.Exists(rom);
        Text("RomPathText", string.IsNullOrEmpty(rom) ? "No ROM selected" : rom);
        Text("RomHelp", File.Exists(rom) ? "Selected. The build checks the cartridge ID and code fingerprint."
                                         : "Drop your decrypted European ROM or browse.");
        Text("WizardNote", next == Compile ? "This generates native code locally; your ROM stays unchanged."
                                           : (next == Options ? "The language can be changed later."
                                              : "Choose a compatible file to continue."));
        // Summarizes the build as the ROM file name plus the language chosen in the wizard's
        // combo.
        Text("BuildSelection", Path.GetFileName(rom) + " · " + languages[Selected("LanguageBox")]);
        Text("InstallDetail", "Local installation · Windows x64 · " + LauncherCore.Version);
        Text("UpdateCheckNote", "60 FPS uses frame interpolation. Original gameplay timing is unchanged; development build.");
        // Pages with live content reload it each time they are shown: control bindings, the mod
        // list, the build log and audio devices.
        if (next == Controls) OpenControls();
        if (next == Mods) RefreshMods();
        if (next == Journal) RefreshLog();
        if (next == Audio) RefreshAudioDevices();
        RefreshUpdateUi();
    }

    /// <summary>
    /// Index 0 is the "System default" entry and is stored as an empty string; any other entry is
    /// stored by its name.
    /// </summary>
    private string AudioDeviceValue()
    {
        ComboBox box = Find<ComboBox>("AudioDevice");
        return box.SelectedIndex <= 0 ? "" : (box.SelectedItem as string ?? "");
    }
    /// <summary>
    /// Rebuilds the list with "System default" first, skips empty names and collapses duplicates. A
    /// stored device that is not currently present is appended so it stays selected. For example, a
    /// saved "Headset" that is not found becomes the last item and stays the selection.
    /// </summary>
    private void SetAudioDeviceList(string selected, IEnumerable<string> devices)
    {
        ComboBox box = Find<ComboBox>("AudioDevice");
        var names = new List<string> { "System default" };
        names.AddRange(devices.Where(n => !string.IsNullOrEmpty(n)).Distinct());
        if (!string.IsNullOrEmpty(selected) && !names.Contains(selected)) names.Add(selected);
        box.ItemsSource = names;
        box.SelectedIndex = string.IsNullOrEmpty(selected) ? 0 : Math.Max(0, names.IndexOf(selected));
    }
    /// <summary>
    /// Replacing ItemsSource raises SelectionChanged, so initializing is forced on and then
    /// restored to its earlier value, because this can run while another fill is already in
    /// progress. A separate short-lived input object is used for the query and disposed right
    /// after. If listing fails, the current list stays and only the note changes.
    /// </summary>
    private void RefreshAudioDevices()
    {
        string selected = AudioDeviceValue();
        bool priorInitializing = initializing;
        initializing = true;
        try
        {
            using (SdlInput input = new SdlInput(core.Root))
            {
                string[] found = input.PlaybackDevices();
                SetAudioDeviceList(selected, found);
                Text("AudioDeviceNote", !string.IsNullOrEmpty(selected)
                    && !found.Contains(selected)
                    ? "Selected device is unavailable; the game will use the system default if necessary."
                    : "Playback device selection applies at the next launch.");
            }
        }
        catch
        {
            Text("AudioDeviceNote", "Could not list playback devices. The system default remains available.");
        }
        finally { initializing = priorInitializing; }
    }
    /// <summary>
    /// The return page is recorded only when coming from outside the settings shell, so moving
    /// between settings pages still returns to where settings were opened.
    /// </summary>
    private void OpenSettings(int target)
    { if (page < Graphics) settingsReturn = page; ShowPage(target); }

    private void PickRom()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Choose your decrypted European Psychic Specters cartridge",
            Filter = "Nintendo 3DS dumps|*.3ds;*.cci;*.cxi;*.cia|All files|*.*"
        };
        // After a choice, the page is redrawn first so the new path shows, and then the path is
        // saved.
        if (dialog.ShowDialog(window) == true) { rom = dialog.FileName; ShowPage(Rom); SavePreferences(); }
    }

    /// <summary>
    /// Accepts a drop only when it is exactly one existing file whose extension, compared in lower
    /// case, is one of the four dump types; anything else returns null.
    /// </summary>
    private static string Dropped(IDataObject d)
    {
        if (!d.GetDataPresent(DataFormats.FileDrop)) return null;
        string[] files = d.GetData(DataFormats.FileDrop) as string[];
        if (files == null || files.Length != 1 || !File.Exists(files[0])) return null;
        string extension = Path.GetExtension(files[0]).ToLowerInvariant();
        return new[] { ".3ds", ".cci", ".cxi", ".cia" }.Contains(extension) ? files[0] : null;
    }

    /// <summary>
    /// Links a different build through its manifest. On success, the stored link, executable and
    /// ROM change together, and the options are reloaded from that build's profile before saving,
    /// so its settings are not overwritten with the previous profile's values.
    /// </summary>
    private void LocateBuild()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Select a compatible build manifest",
            Filter = "Build manifest|build-manifest.json"
        };
        if (dialog.ShowDialog(window) != true) return;
        string dist = Path.GetDirectoryName(dialog.FileName), found, reason, linkedRom;
        if (!core.TryInstall(dist, out found, out linkedRom, out reason))
        { ShowError(reason); return; }
        prefs["linked_dist"] = dist; exe = found; rom = linkedRom; LoadOptions(); SavePreferences(); ShowPage(Home);
    }

    /// <summary>
    /// Creates the folder first so Explorer opens a real location even before anything was written
    /// there.
    /// </summary>
    private void OpenFolder(string dir)
    {
        Directory.CreateDirectory(dir);
        Process.Start("explorer.exe", "\"" + dir + "\"");
    }

    /// <summary>
    /// Opens the log with ReadWrite sharing so it can be read while a build is still appending to
    /// it.
    /// </summary>
    private void RefreshLog()
    {
        if (!File.Exists(core.Log)) { Find<TextBox>("JournalText").Text = "No build log yet."; return; }
        using (FileStream fileStream = new FileStream(core.Log, FileMode.Open,
                   FileAccess.Read, FileShare.ReadWrite))
        using (StreamReader reader = new StreamReader(fileStream))
            Find<TextBox>("JournalText").Text = reader.ReadToEnd();
    }

    /// <summary>
    /// Refuses to run during an update, another build or a running game, and also when the ROM, the
    /// build script or a matching VERSION file is missing. With validateOnly set, the script only
    /// verifies the cartridge, the page is not changed and no installation is linked. A full build
    /// ends by linking the default output directory and returning Home.
    /// </summary>
    private async Task Build(bool validateOnly)
    {
        if (UpdateBlocked || busy || game != null && !game.HasExited) return;
        if (!File.Exists(rom)) { ShowPage(Rom); return; }
        if (!File.Exists(Path.Combine(core.BuilderRoot, "build.ps1"))) { ShowError("The builder source files are missing. Extract the complete builder folder."); return; }
        if (!File.Exists(Path.Combine(core.BuilderRoot, "VERSION")) || File.ReadAllText(Path.Combine(core.BuilderRoot, "VERSION")).Trim() != LauncherCore.Version)
        { ShowError("The source version does not match this launcher. Install the complete latest builder."); return; }
        // A full build always goes to the default output directory. If another build was linked,
        // its profile is copied there when the destination has none. If both exist and the old one
        // has saves, the build is refused so those saves are not left behind.
        if (!validateOnly && exe != null && !string.Equals(Path.GetDirectoryName(exe),
                core.Dist, StringComparison.OrdinalIgnoreCase))
        {
            string oldProfile = CurrentProfile();
            string newProfile = Path.Combine(core.Dist, "data");
            if (Directory.Exists(oldProfile) && !Directory.Exists(newProfile))
                LauncherCore.CopyTree(oldProfile, newProfile);
            else if (Directory.Exists(Path.Combine(oldProfile, "games"))
                     && Directory.Exists(newProfile))
            { ShowError("The linked installation has its own saves. Export its Diary before rebuilding, then import it in the new local installation."); return; }
        }
        // Settings are saved before busy is set, so the installation files reflect the current
        // editor state. busy then blocks closing and a second build until the finally block clears
        // it.
        SavePreferences(); busy = true;
        if (!validateOnly) ShowPage(Compile);
        Find<Button>("BuildButton").IsEnabled = false;
        Find<Button>("WizardBack").IsEnabled = false;
        Find<ProgressBar>("Progress").IsIndeterminate = true;
        Text("BuildStatus", validateOnly ? "Verifying cartridge…" : "Preparing the native build…");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(core.Log));
            // Truncates the log for this run and writes it as UTF-8 without a byte-order mark.
            File.WriteAllText(core.Log, "", new UTF8Encoding(false));
            string powerShellHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                          "WindowsPowerShell", "v1.0");
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(powerShellHome, "powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -File \"" +
                Path.Combine(core.BuilderRoot, "build.ps1") + "\" -Cartridge \"" +
                rom + "\" -OutputDirectory \"" + core.Dist + "\" -SkipLauncher" +
                (validateOnly ? " -ValidateOnly" : ""))
            { WorkingDirectory = core.BuilderRoot, UseShellExecute = false,
              CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true };
            // Windows PowerShell 7 propagates inherited PSModulePath to 5.1,
            // causing unrelated PowerShell 7 modules to shadow DISM.
            psi.EnvironmentVariables["PSModulePath"] = Path.Combine(powerShellHome, "Modules");
            // Runs the process on the thread pool so WaitForExit blocks a worker thread instead of
            // the UI thread.
            int exitCode = await Task.Run(() =>
            {
                using (Process process = new Process { StartInfo = psi })
                {
                    DataReceivedEventHandler sink = (senderProcess, eventArgs) =>
                    {
                        if (eventArgs.Data == null) return;
                        lock (logLock) File.AppendAllText(core.Log, eventArgs.Data + Environment.NewLine);
                        // Lines starting with "Build stage:" update the status text. Substring(13)
                        // drops the 12-character prefix plus one separator, so "Build stage:
                        // Linking" shows "Linking". The update is posted to the dispatcher because
                        // this callback runs on a worker thread.
                        if (eventArgs.Data.StartsWith("Build stage:"))
                            window.Dispatcher.BeginInvoke((Action)(() => Text("BuildStatus", eventArgs.Data.Substring(13).Trim())));
                    };
                    process.OutputDataReceived += sink; process.ErrorDataReceived += sink;
                    process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
            // A nonzero exit code becomes an exception, which the catch below shows and follows by
            // opening the log page.
            if (exitCode != 0) throw new Exception("Build failed. See the build log for details (exit " + exitCode + ").");
            if (validateOnly) ShowError("Cartridge identity and code SHA-256 verified successfully.");
            else
            {
                // Re-resolves from the default output directory; a build that does not produce a
                // valid installation there counts as a failure.
                prefs["linked_dist"] = core.Dist; ResolveGame();
                if (exe == null) throw new Exception("The build finished without a verified installation.");
                SavePreferences(); ShowPage(Home);
            }
        }
        catch (Exception e) { Text("BuildStatus", e.Message); ShowError(e.Message); OpenSettings(Journal); }
        finally
        { busy = false; Find<Button>("BuildButton").IsEnabled = true; Find<Button>("WizardBack").IsEnabled = true; Find<ProgressBar>("Progress").IsIndeterminate = false; }
    }

    /// <summary>
    /// Before launching it may run an update check, but only when the last one is more than two
    /// minutes old, and it stops if that check now blocks. It also stops on an unbuilt or outdated
    /// installation. SavePreferences runs while no game is running, so the installation's
    /// settings.ini is current at launch. Output from both streams goes to logs/game-latest.txt,
    /// which is cleared first.
    /// </summary>
    private async void Play()
    {
        if (UpdateBlocked || busy || game != null && !game.HasExited) return;
        if (!preview && !selfTest && DateTime.UtcNow - lastUpdateCheck > TimeSpan.FromMinutes(2))
            await CheckForUpdates();
        if (UpdateBlocked) return;
        ResolveGame(); if (exe == null) { ShowPage(Home); ShowError("Build a compatible game first."); return; }
        if (RebuildRequired) { ShowPage(Home); return; }
        SavePreferences();
        Directory.CreateDirectory(Path.Combine(core.Root, "logs"));
        string log = Path.Combine(core.Root, "logs", "game-latest.txt");
        File.WriteAllText(log, "");
        ProcessStartInfo psi = new ProcessStartInfo(exe, "--play \"" + rom + "\"")
        {
            WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Points the game's data and state directories at the same profile the launcher reads and
        // writes.
        psi.EnvironmentVariables["YW2_DATA_DIR"] = CurrentProfile();
        psi.EnvironmentVariables["YW2_STATE_DIR"] = CurrentProfile();
        game = new Process { StartInfo = psi, EnableRaisingEvents = true };
        DataReceivedEventHandler sink = (senderProcess, eventArgs) =>
        { if (eventArgs.Data != null) lock (logLock) File.AppendAllText(log, eventArgs.Data + Environment.NewLine); };
        game.OutputDataReceived += sink; game.ErrorDataReceived += sink;
        // Exited fires on a worker thread, so cleanup runs on the dispatcher. The exit code is
        // read before Dispose, then the editor is reloaded from the profile file, and the launcher
        // is restored and brought to the front.
        game.Exited += (s, e) => window.Dispatcher.BeginInvoke((Action)(() =>
        {
            int code = game.ExitCode; game.Dispose(); game = null; LoadOptions();
            window.WindowState = WindowState.Normal; window.Activate();
            if (code != 0) ShowError("The game closed with exit code " + code + ". See logs/game-latest.txt.");
        }));
        // A game that cannot start is cleared so the running-game guards do not query it.
        try { game.Start(); }
        catch (Exception e) { game.Dispose(); game = null; ShowError("The game could not start: " + e.Message); return; }
        game.BeginOutputReadLine(); game.BeginErrorReadLine();
        // Minimized only after the process started and its output readers began.
        window.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The general mods folder and the regional replacement folder both live inside the current
    /// profile; mod profiles live under the launcher's root and are shared across installations.
    /// </summary>
    private string ModsFolder()
    { return Path.Combine(CurrentProfile(), "mods", "yw2"); }
    private string RegionalModsFolder()
    { return Path.Combine(CurrentProfile(), "mods", "00040000001b2900"); }
    private string ModProfilesDirectory()
    { return Path.Combine(core.Root, "launcher-data", "mod-profiles"); }
    /// <summary>
    /// Refuses edits with a message while the game runs; in preview mode it returns false with no
    /// message.
    /// </summary>
    private bool CanEditMods()
    {
        if (game != null && !game.HasExited)
        { ShowError("Close the game before editing mods."); return false; }
        // Preview mode refuses edits silently.
        return !preview;
    }
    private string SelectedMod()
    {
        ListBoxItem item = Find<ListBox>("ModList").SelectedItem as ListBoxItem;
        return item == null ? null : (string)item.Tag;
    }
    /// <summary>
    /// Rebuilds the list, selecting the given directory or the previous one, with the first entry
    /// as a fallback. Each item's Tag holds the bare directory name, which the toggle and move
    /// actions use. The profile combo keeps its selection when that profile still exists.
    /// </summary>
    private void RefreshMods(string selected = null)
    {
        ListBox list = Find<ListBox>("ModList");
        string previous = selected ?? SelectedMod();
        list.Items.Clear();
        foreach (string directory in ModManager.Ordered(ModsFolder()))
        {
            ListBoxItem item = new ListBoxItem
            {
                Content = (ModManager.Enabled(Path.Combine(ModsFolder(), directory)) ? "Enabled · " : "Disabled · ") + directory,
                Tag = directory
            };
            list.Items.Add(item);
            if (directory == previous) list.SelectedItem = item;
        }
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        CheckBox regional = Find<CheckBox>("RegionalModCheck");
        regional.IsEnabled = Directory.Exists(RegionalModsFolder());
        regional.IsChecked = ModManager.Enabled(RegionalModsFolder());
        ComboBox profiles = Find<ComboBox>("ModProfileBox");
        string selectedProfile = profiles.SelectedItem as string;
        profiles.ItemsSource = ModManager.Profiles(ModProfilesDirectory());
        profiles.SelectedItem = selectedProfile;
        if (profiles.SelectedIndex < 0 && profiles.Items.Count > 0) profiles.SelectedIndex = 0;
        Find<Button>("ModProfileLoad").IsEnabled = profiles.Items.Count > 0;
    }
    private void ToggleMod()
    {
        if (!CanEditMods()) return;
        string selected = SelectedMod();
        if (selected == null) return;
        try { ModManager.Toggle(ModsFolder(), selected); RefreshMods(selected); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void MoveMod(int offset)
    {
        if (!CanEditMods()) return;
        string selected = SelectedMod();
        if (selected == null) return;
        try { ModManager.Move(ModsFolder(), selected, offset); RefreshMods(selected); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void CheckModConflicts()
    {
        try
        {
            string[] conflicts = ModManager.Conflicts(ModsFolder(), RegionalModsFolder());
            // Lists at most 30 overlaps, with an ellipsis line when there are more.
            MessageBox.Show(window, conflicts.Length == 0
                ? "No direct file overlaps detected. This does not guarantee mod compatibility."
                : "Potential conflicts (later mods win):\n\n" +
                  string.Join("\n", conflicts.Take(30)) + (conflicts.Length > 30 ? "\n…" : ""),
                window.Title);
        }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void RestoreOriginalMods()
    {
        if (!CanEditMods()) return;
        if (MessageBox.Show(window,
            "Disable all local mods and EUR-specific replacements? No mod files will be removed.",
            window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try { ModManager.RestoreOriginal(ModsFolder(), RegionalModsFolder()); RefreshMods(); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void SaveModProfile()
    {
        if (!CanEditMods()) return;
        string name = Find<TextBox>("ModProfileName").Text.Trim();
        // Mod profile names are checked with the same rule as control profile names.
        if (!ControlProfileManager.ValidName(name)) { ShowError("Enter a valid profile name."); return; }
        try
        {
            // An existing profile is replaced only after confirmation, and the replace flag is
            // passed on so the manager knows overwriting was approved.
            bool replace = ModManager.ProfileExists(ModProfilesDirectory(), name);
            if (replace && MessageBox.Show(window, "Replace the profile " + name + "?",
                window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            ModManager.SaveProfile(ModsFolder(), RegionalModsFolder(), ModProfilesDirectory(), name, replace);
            RefreshMods(); Find<ComboBox>("ModProfileBox").SelectedItem = name;
        }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void LoadModProfile()
    {
        if (!CanEditMods()) return;
        string name = Find<ComboBox>("ModProfileBox").SelectedItem as string;
        if (name == null) return;
        if (MessageBox.Show(window, "Apply profile " + name + "? Mods not included in the profile will be disabled.",
            window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try { ModManager.LoadProfile(ModsFolder(), RegionalModsFolder(), ModProfilesDirectory(), name); RefreshMods(); }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// <summary>
    /// Copies the save folder and the files at the top level of the save root into a new folder
    /// stamped down to the millisecond, so backups made in quick succession do not share a folder.
    /// </summary>
    private void BackupSave() {
        if (game != null && !game.HasExited) { ShowError("Close the game before backing up saves."); return; }
        string root = SaveRoot(), save = Path.Combine(root, "save");
        if (!Directory.Exists(save)) { ShowError("No save files yet."); return; }
        string target = Path.Combine(root, "manual-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        LauncherCore.CopyTree(save, Path.Combine(target, "save"));
        foreach (string file in Directory.GetFiles(root)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        ShowError("Save backup created.");
    }
    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled; the callers treat null as "do
    /// nothing".
    /// </summary>
    private string SelectFolder(string description)
    {
        using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
        { Description = description, ShowNewFolderButton = true })
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }
    private string SaveRoot() { return Path.Combine(CurrentProfile(), "games", "00040000001b2900"); }
    private void ExportSave()
    {
        if (game != null && !game.HasExited) { ShowError("Close the game before exporting saves."); return; }
        string destination = SelectFolder("Choose where to export your Diary");
        if (destination == null) return;
        try { string result = SaveManager.Export(SaveRoot(), destination); MessageBox.Show(window, "Diary exported to:\n" + result, window.Title); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void ImportSave()
    {
        if (game != null && !game.HasExited) { ShowError("Close the game before importing saves."); return; }
        // Importing needs a linked build, because the save root sits inside that build's profile.
        if (exe == null) { ShowError("Build or link the game before importing a Diary."); return; }
        string source = SelectFolder("Choose a decrypted Psychic Specters Europe save folder or exported Diary");
        if (source == null) return;
        if (MessageBox.Show(window,
            "Import this Diary? Current save files will be moved to a recovery backup. The original imported files will not be modified.",
            window.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { string backup = SaveManager.Import(SaveRoot(), source); MessageBox.Show(window, "Diary imported. Previous files are preserved in:\n" + backup, window.Title); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void ResetGraphicsCaches()
    {
        if (game != null && !game.HasExited) { ShowError("Close the game before resetting caches."); return; }
        if (MessageBox.Show(window,
            "Reset the graphics caches? They will be recreated on the next launch. Saves and mods will be kept, and the old caches will be archived.",
            window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // A null result means there were no caches to archive.
        try { string backup = LauncherMaintenance.ArchiveCaches(CurrentProfile()); MessageBox.Show(window, backup == null ? "No graphics caches yet." : "Graphics caches reset. Previous caches archived in:\n" + backup, window.Title); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void ExportLogs()
    {
        if (game != null && !game.HasExited) { ShowError("Close the game before exporting logs."); return; }
        // Export and diagnostic output can contain local paths, as the dialog text warns.
        string destination = SelectFolder("Choose where to export logs (these can contain local file paths)");
        if (destination == null) return;
        try { MessageBox.Show(window, "Logs exported to:\n" + LauncherMaintenance.ExportLogs(core.Root, destination), window.Title); }
        catch (Exception e) { ShowError(e.Message); }
    }
    private void ExportDiagnostic()
    {
        SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = "Diagnostic report|*.txt",
            FileName = "YW2-diagnostic.txt",
            Title = "Export diagnostic report"
        };
        if (dialog.ShowDialog(window) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName,
                LauncherMaintenance.CreateDiagnostic(core.Root, CurrentProfile(), exe),
                new UTF8Encoding(false));
            MessageBox.Show(window, "Diagnostic exported.", window.Title);
        }
        catch (Exception e) { ShowError(e.Message); }
    }
    private string ControlProfilesDirectory()
    { return Path.Combine(core.Root, "launcher-data", "control-profiles"); }
    /// <summary>
    /// Reloads the profile names while keeping the selection, or selects the given name. Load is
    /// disabled when no profile exists.
    /// </summary>
    private void RefreshControlProfiles(string selected = null)
    {
        ComboBox box = Find<ComboBox>("ControlProfileBox");
        string previous = selected ?? box.SelectedItem as string;
        box.ItemsSource = ControlProfileManager.List(ControlProfilesDirectory());
        box.SelectedItem = previous;
        if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
        Find<Button>("LoadControlProfile").IsEnabled = box.Items.Count > 0;
    }
    /// <summary>
    /// Saves the effective keyboard and controller binding for every input, using the same
    /// precedence as the editor (preferences, then the game's file, then the default), together
    /// with the two stick sliders. A profile therefore reproduces what is on screen even for
    /// bindings never edited.
    /// </summary>
    private void SaveNamedControls()
    {
        if (preview) return;
        string name = Find<TextBox>("ControlProfileName").Text.Trim();
        if (!ControlProfileManager.ValidName(name))
        { ShowError("Enter a profile name (1–48 letters, numbers, spaces, _ or -)."); return; }
        try
        {
            bool exists = ControlProfileManager.Exists(ControlProfilesDirectory(), name);
            if (exists && MessageBox.Show(window, "Replace the control profile " + name + "?",
                window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var values = new Dictionary<string, string>();
            foreach (ControlBindings.Binding input in ControlBindings.All)
                foreach (bool pad in new[] { false, true })
                    values[PreferenceKey(input.Id, pad)] = BindingValue(input, pad);
            values["stick_deadzone"] = ((int)Find<Slider>("DeadzoneSlider").Value).ToString();
            values["stick_sensitivity"] = ((int)Find<Slider>("SensitivitySlider").Value).ToString();
            ControlProfileManager.Save(ControlProfilesDirectory(), name, values, exists);
            RefreshControlProfiles(name);
        }
        catch (Exception e) { ShowError(e.Message); }
    }
    /// <summary>
    /// Copies every key in the profile into the preferences, not only bindings. The sliders are set
    /// under initializing so they do not each trigger a save, and one save follows. The final
    /// CancelCapture also refreshes the displayed bindings.
    /// </summary>
    private void LoadNamedControls()
    {
        string name = Find<ComboBox>("ControlProfileBox").SelectedItem as string;
        if (name == null) return;
        try
        {
            var loaded = ControlProfileManager.Load(ControlProfilesDirectory(), name);
            initializing = true;
            foreach (KeyValuePair<string, string> value in loaded) prefs[value.Key] = value.Value;
            Find<Slider>("DeadzoneSlider").Value = Num(LauncherCore.Get(
                loaded, "stick_deadzone", "18"), 18);
            Find<Slider>("SensitivitySlider").Value = Num(LauncherCore.Get(
                loaded, "stick_sensitivity", "100"), 100);
            initializing = false; SavePreferences();
            CancelCapture("Loaded control profile: " + name + ".");
        }
        catch (Exception e) { initializing = false; ShowError(e.Message); }
    }

    /// <summary>
    /// Clears all preferences except the linked build. The ROM path survives because
    /// SavePreferences writes it from the field. The installation's settings.ini is moved aside
    /// under a timestamped name, so LoadOptions then sees only defaults, and the save writes fresh
    /// files. OpenControls then rereads bindings from that new file.
    /// </summary>
    private void ResetSettings()
    {
        if (game != null && !game.HasExited) { ShowError("Close the game before resetting settings."); return; }
        if (MessageBox.Show(window, "Reset graphics, audio and control settings? Saves and mods will be kept.", window.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        string linked = Pref("linked_dist", core.Dist); prefs.Clear(); prefs["linked_dist"] = linked;
        string settings = Path.Combine(CurrentProfile(), "settings.ini");
        if (File.Exists(settings)) File.Move(settings, settings + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        LoadOptions(); SavePreferences(); OpenControls();
    }

    /// <summary>
    /// Maps a page name from the preview command to a page; unknown names show Home.
    /// </summary>
    internal void PreviewPage(string name)
    {
        if (name == "settings") ShowPage(Graphics); else if (name == "display") ShowPage(Display);
        else if (name == "performance") ShowPage(Performance);
        else if (name == "controls") ShowPage(Controls);
        else if (name == "rom") ShowPage(Rom); else if (name == "mods") ShowPage(Mods);
        else if (name == "audio") ShowPage(Audio); else if (name == "maintenance") ShowPage(Maintenance);
        else ShowPage(Home);
    }
    /// <summary>
    /// Test-only flow that goes through the wizard pages in order, runs a full build, and checks
    /// that the UI returned Home with an installation that passes the same install check again.
    /// </summary>
    internal async Task VerifyBuildFlow(string cartridge)
    {
        if (!selfTest) throw new InvalidOperationException("Not a test run.");
        rom = Path.GetFullPath(cartridge);
        if (!File.Exists(rom)) throw new FileNotFoundException("Test cartridge missing.");
        ShowPage(Rom); ShowPage(Options); ShowPage(Compile);
        await Build(false);
        if (page != Home || exe == null) throw new InvalidOperationException("The build flow did not return to Ready to play.");
        string found, foundRom, reason;
        if (!core.TryInstall(core.Dist, out found, out foundRom, out reason)) throw new InvalidOperationException(reason);
    }
    internal void VerifyControlsFlow()
    {
        if (!selfTest) throw new InvalidOperationException("Not a test run.");
        ShowPage(Controls);
        VerifyControlsEditor();
    }
    // Exercises saved settings through real editor state using only an
    // already-verified local installation supplied by the automated harness.
    internal void VerifySettingsFlow()
    {
        // Every editor change below is made under initializing and followed by one explicit save,
        // so the expected values come only from the SavePreferences encoding. For example,
        // ScaleBox 8 with "7" gives resolution 7, FpsBox 2 gives frame_limit 60 and interpolation
        // 1, and LayoutBox 9 gives single_screen 1 and picture_in_picture 1.
        if (!selfTest || exe == null)
            throw new InvalidOperationException(
                "A separate compatible test installation must be provided.");
        ShowPage(Graphics);
        initializing = true;
        Set("BackendBox", 0); Set("FpsBox", 2); Set("ScaleBox", 8);
        Find<TextBox>("CustomScale").Text = "7"; Check("FxaaCheck", true);
        Find<Slider>("SharpnessSlider").Value = 65;
        Set("AspectBox", 5);
        Find<TextBox>("AspectNumerator").Text = "16";
        Find<TextBox>("AspectDenominator").Text = "10";
        Set("WindowResolution", 7);
        Find<TextBox>("WindowWidth").Text = "1536"; Find<TextBox>("WindowHeight").Text = "864";
        Set("LayoutBox", 9);
        Find<Slider>("PipSize").Value = 45; Find<Slider>("PipOpacity").Value = 80;
        initializing = false; SavePreferences();
        ShowPage(Audio);
        string expectedDevice = "";
        ComboBox device = Find<ComboBox>("AudioDevice");
        // Picks the first real playback device when one is listed; otherwise the expected stored
        // value stays empty, which means system default.
        if (device.Items.Count > 1) { device.SelectedIndex = 1; expectedDevice = AudioDeviceValue(); }
        Find<Slider>("VolumeSlider").Value = 75; SavePreferences();
        var required = new Dictionary<string, string>
        {
            { "frame_limit", "60" }, { "frame_interpolation", "1" }, { "resolution", "7" },
            { "aspect_num", "16" }, { "aspect_den", "10" },
            { "window_width", "1536" }, { "window_height", "864" },
            { "single_screen", "1" }, { "picture_in_picture", "1" },
            { "pip_size", "45" }, { "pip_opacity", "80" }, { "fxaa", "1" },
            { "sharpening", "65" }, { "hd_textures", "0" }, { "volume", "75" },
            { "audio_device", expectedDevice }
        };
        // The same expected values are checked in both the launcher preferences and the
        // installation's settings.ini.
        foreach (string path in new[] { core.Preferences, Path.Combine(
                    CurrentProfile(), "settings.ini") })
        {
            var stored = LauncherCore.ReadSettings(path);
            foreach (var r in required)
            {
                if (LauncherCore.Get(stored, r.Key, "missing") != r.Value)
                    throw new InvalidOperationException("Incorrect saved setting: " + r.Key);
            }
        }
        // Reopen the screen/editor instead of asserting only raw files.
        LoadOptions();
        if (Selected("ScaleBox") != 8 || Selected("LayoutBox") != 9
            || !Find<CheckBox>("FxaaCheck").IsChecked.GetValueOrDefault()
            || Find<Slider>("SharpnessSlider").Value != 65 || AudioDeviceValue() != expectedDevice)
            throw new InvalidOperationException("Reloaded settings did not match the selection.");
    }

    /// <summary>
    /// LauncherRequired is true when a stored required version is newer than the running launcher;
    /// RebuildRequired is true when the linked build was not produced by the current version.
    /// </summary>
    private bool LauncherRequired
    { get { return requiredVersion != null && requiredVersion > LauncherUpdater.Current; } }
    private bool RebuildRequired
    { get { return exe != null && !core.BuiltWithCurrent(Path.GetDirectoryName(exe)); } }
    private bool UpdateBlocked
    { get { return updateChecking || LauncherRequired; } }

    /// <summary>
    /// Loads any previously recorded required version. It schedules one update check after the
    /// window's first render, and the local flag stops later ContentRendered events from repeating
    /// it. Preview and self-test runs skip the automatic check.
    /// </summary>
    private void InitializeUpdates()
    {
        requiredVersion = LauncherUpdater.Required(core);
        Text("HeaderVersion", "V" + LauncherCore.Version);
        Find<Button>("UpdateRetryButton").Click += async (s, e) => await CheckForUpdates();
        if (!preview && !selfTest)
        {
            bool started = false;
            window.ContentRendered += async (s, e) =>
            {
                if (started) return;
                started = true;
                await CheckForUpdates();
            };
        }
    }

    /// <summary>
    /// Recomputes the home panes and the Play button from the update and rebuild state. While
    /// blocked, it hides all three shells so only the update screen is visible. Retry appears only
    /// when a required version is known and no check is running.
    /// </summary>
    private void RefreshUpdateUi()
    {
        bool blocked = UpdateBlocked;
        Visible("WelcomePane", exe == null && !blocked);
        Visible("ReadyPane", exe != null && !RebuildRequired && !blocked);
        Visible("RebuildPane", RebuildRequired && !blocked);
        Find<Button>("PlayButton").IsEnabled = !blocked && !RebuildRequired;
        if (blocked)
        {
            Visible("HomePage", false); Visible("WizardShell", false);
            Visible("SettingsShell", false);
        }
        Visible("UpdateShell", blocked);
        Visible("UpdateProgress", updateChecking);
        Visible("UpdateRetryButton", LauncherRequired && !updateChecking);
        Text("UpdateHeading", LauncherRequired
            ? "Launcher update required" : "Checking for updates");
        Text("UpdateMessage", updateMessage);
        if (RebuildRequired)
            Text("RebuildDetail", "Rebuild from your original ROM to apply version V"
                + LauncherCore.Version + ". Your saves and settings will be kept.");
    }

    /// <summary>
    /// Returns at once during a check, a build, a running game, preview or self-test. If the latest
    /// release is newer than this launcher and not older than any recorded requirement, it records
    /// that version as required, downloads it, stages the restart and closes the window. For
    /// example, with 1.2 running, no requirement and 1.3 found, it installs 1.3. With 1.5 required
    /// and only 1.4 found, nothing installs and the required-release message is shown.
    /// </summary>
    private async Task CheckForUpdates()
    {
        if (updateChecking || busy || (game != null && !game.HasExited) || preview || selfTest) return;
        updateChecking = true;
        updateMessage = "Checking GitHub for the latest release…";
        RefreshUpdateUi();
        try
        {
            LauncherUpdater.Candidate latest = await Task.Run(
                new Func<LauncherUpdater.Candidate>(LauncherUpdater.Check));
            lastUpdateCheck = DateTime.UtcNow;
            if (latest != null && latest.Version > LauncherUpdater.Current
                && (requiredVersion == null || latest.Version >= requiredVersion))
            {
                LauncherUpdater.Require(core, latest.Version); requiredVersion = latest.Version;
                updateMessage = "Downloading and verifying V" + LauncherUpdater.Display(latest.Version) + "…";
                RefreshUpdateUi();
                await Task.Run(() => LauncherUpdater.StageAndRestart(core, latest));
                updateChecking = false;
                window.Close();
                return;
            }
            else if (LauncherRequired)
                updateMessage = "The required release is not available yet. Try again when connected to GitHub.";
        }
        catch (Exception e)
        {
            // The check time is recorded on failure too, so Play does not retry within the next
            // two minutes. Full details go to logs/launcher-update.txt; if that write fails, it is
            // ignored.
            lastUpdateCheck = DateTime.UtcNow;
            updateMessage = "Could not install the update: " + e.Message;
            try
            {
                Directory.CreateDirectory(Path.Combine(core.Root, "logs"));
                File.WriteAllText(Path.Combine(core.Root, "logs", "launcher-update.txt"), e.ToString());
            }
            catch { }
        }
        finally { updateChecking = false; }
        // Reached whenever no restart occurred, so the UI is redrawn with the final update state.
        ShowPage(Home);
    }

    /// <summary>
    /// Looks names up in the controls editor's own namescope, which is separate from the window's,
    /// so editor elements must be found with this and not with Find.
    /// </summary>
    private T Part<T>(string name) where T : class { return (T)controlsRoot.FindName(name); }
    /// <summary>
    /// Loads the editor from an embedded resource into ControlHost and creates one shared input
    /// reader with a 28 ms polling timer. It installs the keyboard hook once a native window handle
    /// exists. It then builds the binding tiles and links each diagram hotspot to BeginBinding.
    /// </summary>
    private void InitializeControls()
    {
        using (Stream xaml = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("ControlsWorkbench.xaml"))
            controlsRoot = (Grid)XamlReader.Load(xaml);
        Find<ContentControl>("ControlHost").Content = controlsRoot;
        inputReader = new SdlInput(core.Root);
        inputTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(28) };
        inputTimer.Tick += (s, e) => PollController();
        window.SourceInitialized += (s, e) =>
        {
            HwndSource source = PresentationSource.FromVisual(window) as HwndSource;
            if (source != null) source.AddHook(ReadControlKey);
        };
        // On close, the timer stops before the reader is disposed, so no tick polls a disposed
        // reader.
        window.Closed += (s, e) => { inputTimer.Stop(); inputReader.Dispose(); };

        foreach (string id in ControlBindings.Left)
            Part<StackPanel>("LeftBindings").Children.Add(CreateBindingTile(id, ""));
        foreach (string id in ControlBindings.Right)
            Part<StackPanel>("RightBindings").Children.Add(CreateBindingTile(id, ""));
        // Arrow symbols are assigned to the Circle entries by position, so that list can have at
        // most four entries.
        string[] symbols = { "↑", "↓", "←", "→" };
        for (int i = 0; i < ControlBindings.Circle.Length; i++)
            Part<System.Windows.Controls.Primitives.UniformGrid>("CircleBindings").Children.Add(
                CreateBindingTile(ControlBindings.Circle[i], symbols[i]));
        // Each non-circle binding needs a hotspot named "Hit" plus its id with a capital first
        // letter; zl and zr are fully upper-cased. For example, "start" maps to HitStart and "zl"
        // to HitZL. A missing hotspot stops start-up with an exception.
        foreach (ControlBindings.Binding input in
            ControlBindings.All.Where(x => !x.Id.StartsWith("circle_", StringComparison.Ordinal)))
        {
            string id = input.Id;
            string name = id == "zl" || id == "zr" ? id.ToUpperInvariant()
                : char.ToUpperInvariant(id[0]) + id.Substring(1);
            Button button = Part<Button>("Hit" + name);
            if (button == null) throw new InvalidDataException("Missing 3DS button: " + name);
            button.ToolTip = "Remap " + input.Label;
            AutomationProperties.SetName(button, "Remap " + input.Label);
            button.Click += (s, e) => BeginBinding(id);
            diagramButtons.Add(id, button);
        }

        Part<Button>("KeyboardMode").Click += (s, e) => SwitchInputMode(false);
        Part<Button>("ControllerMode").Click += (s, e) => SwitchInputMode(true);
        Part<Button>("ResetBindings").Click += (s, e) =>
        {
            if (MessageBox.Show(window, editingPad
                ? "Restore the default controller bindings?"
                : "Restore the default keyboard bindings?", "Reset controls",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                ResetControlMode();
        };
        Part<Button>("Unbind").Click += (s, e) => AssignControl("");
        Part<Button>("CancelCapture").Click += (s, e) => CancelCapture("Binding unchanged.");

        // The first entry is a placeholder with a null tag; selecting it never assigns anything.
        ComboBox choice = Part<ComboBox>("PadChoice");
        choice.Items.Add(new ComboBoxItem { Content = "Choose button…", Tag = null });
        foreach (KeyValuePair<string, string> input in ControlBindings.ControllerButtons())
            choice.Items.Add(new ComboBoxItem
            { Content = input.Value, Tag = input.Key });
        choice.SelectedIndex = 0;
        choice.SelectionChanged += (s, e) =>
        {
            ComboBoxItem item
                = choice.SelectedItem as ComboBoxItem;
            // A selection assigns only during a controller capture and when code is not resetting
            // the combo.
            if (!fillingPadChoice && captureId != null && editingPad && item != null && item.Tag is string)
                AssignControl((string)item.Tag);
        };
        RefreshBindings();
    }

    /// <summary>
    /// Builds a tile with a label and a badge for the current assignment. Named tiles give the
    /// label the free width, while arrow tiles keep the symbol narrow and give the badge the space.
    /// The tile and badge text are registered by id, and a duplicate id throws on Add.
    /// </summary>
    private Button CreateBindingTile(string id, string symbol)
    {
        ControlBindings.Binding input = ControlBindings.Find(id);
        Button tile = new Button { Style = (Style)controlsRoot.Resources["BindingTile"] };
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        { Width = symbol == "" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        { Width = symbol == "" ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        TextBlock label = new TextBlock
        {
            Text = symbol == "" ? input.Label : symbol,
            FontSize = symbol == "" ? 12 : 11,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock assigned = new TextBlock
        {
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        };
        Border badge = new Border
        {
            CornerRadius = new CornerRadius(4), Background = Brush("#39445B"),
            Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0),
            MaxWidth = symbol == "" ? 100 : 63, Child = assigned
        };
        Grid.SetColumn(badge, 1);
        grid.Children.Add(label); grid.Children.Add(badge);
        tile.Content = grid;
        if (symbol != "")
        {
            tile.Margin = new Thickness(2, 0, 2, 0); tile.Padding = new Thickness(4, 4, 4, 4);
            badge.Margin = new Thickness(3, 0, 0, 0); badge.Padding = new Thickness(2, 1, 2, 1);
        }
        tile.Click += (s, e) => BeginBinding(id);
        bindingTiles.Add(id, tile); bindingLabels.Add(id, assigned);
        return tile;
    }

    private static Brush Brush(string color)
    {
        return (Brush)new BrushConverter().ConvertFromString(color);
    }
    /// <summary>
    /// For example, id "b" with pad true gives "pad_b" in the game's file and "binding_pad_b" in
    /// the preferences.
    /// </summary>
    private static string BindingKey(string id, bool pad) { return (pad ? "pad_" : "key_") + id; }
    private static string PreferenceKey(string id, bool pad) { return "binding_" + BindingKey(id, pad); }
    /// <summary>
    /// Precedence: the launcher's override, then the value in the game's settings.ini, then the
    /// built-in default for the current mode.
    /// </summary>
    private string BindingValue(ControlBindings.Binding input, bool pad)
    {
        string key = BindingKey(input.Id, pad);
        return Pref("binding_" + key, LauncherCore.Get(gameBindings, key, pad ? input.Pad : input.Key));
    }
    private void OpenControls()
    {
        // Rereads the game's own bindings every time the page opens; without a linked build, only
        // overrides and defaults apply.
        gameBindings = exe == null ? new Dictionary<string, string>()
            : LauncherCore.ReadSettings(Path.Combine(core.Profile(exe), "settings.ini"));
        RefreshBindings(); RefreshControlProfiles();
    }
    /// <summary>
    /// Redraws every tile, badge and hotspot for the current mode. The binding being captured shows
    /// "…" and a selected tag. Capture buttons and the controller picker appear only during a
    /// capture, and the status shows the last message or the default hint.
    /// </summary>
    private void RefreshBindings()
    {
        Part<Button>("KeyboardMode").Tag = editingPad ? null : "selected";
        Part<Button>("ControllerMode").Tag = editingPad ? "selected" : null;
        foreach (ControlBindings.Binding input in ControlBindings.All)
        {
            string id = input.Id; TextBlock label = bindingLabels[id];
            string value = BindingValue(input, editingPad); bool listening = captureId == id;
            string text = ControlBindings.Display(value, editingPad);
            bool stick = id.StartsWith("circle_", StringComparison.Ordinal);
            // In controller mode an unbound circle entry reads "Stick", because the left stick
            // drives it without a button binding.
            label.Text = listening ? "…"
                : (editingPad && string.IsNullOrEmpty(value) && stick ? "Stick" : text);
            // Unbound entries are drawn dimmer, except the one being captured.
            label.Foreground = Brush(string.IsNullOrEmpty(value) && !listening ? "#A6AFC1" : "#F2F5FF");
            Button tile = bindingTiles[id]; tile.Tag = listening ? "selected" : null;
            tile.ToolTip = input.Label + " · " + text;
            AutomationProperties.SetName(tile, "Remap " + input.Label + ", " + text);
            Button hit;
            if (diagramButtons.TryGetValue(id, out hit)) hit.Tag = listening ? "selected" : null;
        }
        Part<FrameworkElement>("CaptureActions").Visibility = captureId == null
            ? Visibility.Collapsed : Visibility.Visible;
        Part<ComboBox>("PadChoice").Visibility = captureId != null && editingPad
            ? Visibility.Visible : Visibility.Collapsed;
        Part<TextBlock>("CaptureStatus").Text = controlMessage
            ?? "Click a mapping or a button on the 3DS to change it. Changes apply on the next launch.";
        Part<TextBlock>("ModeHint").Text = editingPad
            ? "Left stick moves the Circle Pad. R3 swaps the main screen; optional buttons can supplement the stick."
            : "Keys use physical QWERTY labels. Mouse clicks control the touchscreen. Tab and the display hotkeys are fixed.";
    }
    /// <summary>
    /// Switching modes cancels any capture first, so a capture never finishes in the other mode.
    /// </summary>
    private void SwitchInputMode(bool pad)
    { if (editingPad == pad) return; CancelCapture(null); editingPad = pad; RefreshBindings(); }
    /// <summary>
    /// Ignored off the Controls page or for an unknown id. Any earlier capture is cancelled first.
    /// In controller mode the picker is reset under fillingPadChoice so the placeholder does not
    /// assign, the press baseline is cleared and polling starts. In keyboard mode the window hook
    /// handles the next key.
    /// </summary>
    private void BeginBinding(string id)
    {
        if (page != Controls || ControlBindings.Find(id) == null) return;
        CancelCapture(null); captureId = id; string label = ControlBindings.Find(id).Label;
        if (editingPad)
        {
            fillingPadChoice = true; Part<ComboBox>("PadChoice").SelectedIndex = 0;
            fillingPadChoice = false; previousPresses = null; previousPadCount = -1;
            controlMessage = "Press a controller button for " + label + ", or choose one.";
            inputTimer.Start();
        }
        else controlMessage = "Press a key for " + label + ". Esc cancels.";
        RefreshBindings();
    }
    /// <summary>
    /// Detects new presses only. The first tick, and any tick where the number of controllers
    /// changed, just records a baseline and updates the status. Later ticks take the first button
    /// held now that was not held before; for example, a baseline of {a} and a snapshot of {a, x}
    /// assigns "x". While the window is inactive the baseline is dropped, so buttons held on return
    /// are not read as presses.
    /// </summary>
    private void PollController()
    {
        if (captureId == null || !editingPad || page != Controls) return;
        if (!window.IsActive) { previousPresses = null; return; }
        try
        {
            var presses = inputReader.Snapshot();
            int count = inputReader.Connected;
            if (previousPresses == null || previousPadCount != count)
            {
                previousPresses = presses; previousPadCount = count;
                controlMessage = count == 0 ? "No controller detected. Connect one or choose a button."
                    : "Press a controller button for " + ControlBindings.Find(captureId).Label + ".";
                Part<TextBlock>("CaptureStatus").Text = controlMessage; return;
            }
            string pressed = presses.FirstOrDefault(x => !previousPresses.Contains(x));
            previousPresses = presses;
            // The right stick button is refused and the capture continues.
            if (pressed == "rightstick") Part<TextBlock>("CaptureStatus").Text
                = "R3 is reserved for the touchscreen inset.";
            else if (pressed != null) AssignControl(pressed);
        }
        catch (Exception)
        {
            // Any polling failure stops the timer and the reader, and the capture stays open so a
            // button can still be chosen from the picker.
            inputTimer.Stop(); inputReader.Stop();
            Part<TextBlock>("CaptureStatus").Text = "Controller capture is unavailable. Choose a button instead.";
        }
    }
    /// <summary>
    /// Handles key-down and system-key-down messages only while a capture runs on the Controls
    /// page. In controller mode only Escape is taken, to cancel. Marking the message handled keeps
    /// the key from reaching focused controls. Auto-repeats, where bit 30 of lParam shows the key
    /// was already down, are ignored.
    /// </summary>
    private IntPtr ReadControlKey(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
        if (captureId == null || page != Controls || (message != WmKeyDown && message != WmSysKeyDown))
            return IntPtr.Zero;
        long value = lParam.ToInt64();
        if (editingPad && wParam.ToInt64() != 0x1B) return IntPtr.Zero;
        handled = true;
        if ((value & 0x40000000L) != 0) return IntPtr.Zero;
        if (wParam.ToInt64() == 0x1B) { CancelCapture("Binding unchanged."); return IntPtr.Zero; }
        // Bits 16–24 of lParam hold the hardware scan code and the extended-key flag, so the mask
        // keeps both; for example, lParam 34 << 16 gives 34.
        int scan = ControlBindings.ScanCode((int)((value >> 16) & 0x1FF));
        if (ControlBindings.ReservedScan(scan))
        { Part<TextBlock>("CaptureStatus").Text = "That key is reserved by the game. Try another key."; return IntPtr.Zero; }
        // A scan code with no name, or a zero result from the mapping, is rejected with a message
        // and the capture stays open.
        string name = null;
        try { if (scan != 0) name = inputReader.NameForScan(scan); }
        catch (Exception)
        { Part<TextBlock>("CaptureStatus").Text = "Keyboard capture could not start."; return IntPtr.Zero; }
        if (name != null) AssignControl(name);
        else Part<TextBlock>("CaptureStatus").Text = "That key cannot be saved by the game. Try another key.";
        return IntPtr.Zero;
    }
    /// <summary>
    /// Stores the value for the captured binding in the current mode and saves at once. Another
    /// binding in the same mode holding the same value, compared case-insensitively, is reported
    /// but left unchanged. An empty value unbinds and is never reported as a conflict.
    /// </summary>
    private void AssignControl(string value)
    {
        if (captureId == null) return;
        ControlBindings.Binding binding = ControlBindings.Find(captureId);
        ControlBindings.Binding conflict = ControlBindings.All.FirstOrDefault(x => x.Id != binding.Id
            && value != "" && string.Equals(value, BindingValue(x, editingPad), StringComparison.OrdinalIgnoreCase));
        prefs[PreferenceKey(binding.Id, editingPad)] = value;
        SavePreferences();
        string note = binding.Label + " → " + ControlBindings.Display(value, editingPad) + ".";
        if (conflict != null) note += " Also assigned to " + conflict.Label + ".";
        CancelCapture(note);
    }
    /// <summary>
    /// Stops polling and the reader, ends any capture, and shows the note, or the default hint when
    /// the note is null.
    /// </summary>
    private void CancelCapture(string note)
    {
        if (controlsRoot == null) return;
        inputTimer.Stop(); inputReader.Stop(); previousPresses = null;
        captureId = null; controlMessage = note; RefreshBindings();
    }
    /// <summary>
    /// Writes the built-in defaults as explicit overrides for every binding in the current mode
    /// only; the other mode is untouched.
    /// </summary>
    private void ResetControlMode()
    {
        foreach (ControlBindings.Binding input in ControlBindings.All)
            prefs[PreferenceKey(input.Id, editingPad)] = editingPad ? input.Pad : input.Key;
        SavePreferences();
        CancelCapture(editingPad ? "Controller defaults restored." : "Keyboard defaults restored.");
    }
    /// <summary>
    /// Copies only the bindings that have an override in the preferences; other binding keys
    /// already in the game's file are kept.
    /// </summary>
    private void ApplyControlPreferences(IDictionary<string, string> settings)
    {
        foreach (ControlBindings.Binding input in ControlBindings.All)
            foreach (bool pad in new[] { false, true })
            {
                string value;
                if (prefs.TryGetValue(PreferenceKey(input.Id, pad), out value))
                    settings[BindingKey(input.Id, pad)] = value;
            }
    }
    /// <summary>
    /// Test-only check of the editor. Tab (key 9, scan 15) must be swallowed while the capture on
    /// "b" stays open, and G (key 0x47, scan 34) must be stored as "G" and end the capture. In
    /// controller mode, picking the right trigger from the picker must set the pad binding while
    /// keeping the keyboard one. Both must still be present after the preferences file is read
    /// back. The triggers are left out of the button-code check.
    /// </summary>
    private void VerifyControlsEditor()
    {
        SwitchInputMode(false); ResetControlMode();
        diagramButtons["b"].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (captureId != "b") throw new InvalidOperationException("The 3DS B hotspot did not begin capture.");
        bool handled = false;
        ReadControlKey(IntPtr.Zero, 0x0100, (IntPtr)9, (IntPtr)(15 << 16), ref handled);
        if (!handled || captureId != "b") throw new InvalidOperationException("The editor accepted Tab as a remap.");
        handled = false;
        ReadControlKey(IntPtr.Zero, 0x0100, (IntPtr)0x47, (IntPtr)(34 << 16), ref handled);
        if (!handled || captureId != null || Pref("binding_key_b", "") != "G")
            throw new InvalidOperationException("The editor failed to capture or store the G key.");
        SwitchInputMode(true); ResetControlMode(); inputReader.VerifyVirtualInput();
        foreach (KeyValuePair<string, string> button in ControlBindings.ControllerButtons())
            if (button.Key != "lefttrigger" && button.Key != "righttrigger" && inputReader.ButtonCode(button.Key) < 0)
                throw new InvalidOperationException("Unrecognized SDL controller button: " + button.Key);
        diagramButtons["b"].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        ComboBox choice = Part<ComboBox>("PadChoice");
        choice.SelectedItem = choice.Items.OfType<ComboBoxItem>()
            .Single(x => Equals(x.Tag, "righttrigger"));
        if (captureId != null || Pref("binding_pad_b", "") != "righttrigger" || Pref("binding_key_b", "") != "G")
            throw new InvalidOperationException("Controller setup did not preserve the separate keyboard binding.");
        var reloaded = LauncherCore.ReadSettings(core.Preferences);
        if (LauncherCore.Get(reloaded, "binding_key_b", "") != "G"
            || LauncherCore.Get(reloaded, "binding_pad_b", "") != "righttrigger")
            throw new InvalidOperationException("Remaps did not survive a settings reload.");
    }
}
