/*
 * Loads a bundled SDL3 native library from a hash-checked copy on disk and calls it through
 * function pointers to read controller buttons, list audio playback devices and name scancodes.
 * The query methods call Load first, and the controller paths also go through Start, so the
 * library and the gamepad subsystem come up only when first needed. Snapshot polls connected
 * gamepads and keeps the shared devices map in step with what SDL reports. VerifyVirtualInput
 * attaches a virtual joystick, presses and releases inputs, and checks that Snapshot sees both
 * changes. Stop and Dispose undo that state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class SdlInput : IDisposable
{
    /// <summary>
    /// The delegates mirror SDL exports with the Cdecl convention; Release fits any call that takes
    /// one pointer and returns nothing, so SDL_free, SDL_CloseGamepad and SDL_CloseJoystick all
    /// share it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Release(IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetList(out int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetCode([MarshalAs(UnmanagedType.LPStr)] string name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetName(int code);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Open(int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Events([MarshalAs(UnmanagedType.I1)] bool enabled);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Update();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate short Axis(IntPtr device, int axis);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool Button(IntPtr device, int button);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool Hint(string name, string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool Init(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Quit(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AttachVirtual(IntPtr description);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool DetachVirtual(int instance);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool SetVirtualButton(IntPtr joystick, int button,
        [MarshalAs(UnmanagedType.I1)] bool down);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool SetVirtualAxis(IntPtr joystick, int axis, short position);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryEx(string name, IntPtr reserved, uint flags);

    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32")]
    private static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// Expected hash of the bundled library, compared with LauncherUpdater.HashFile output both for
    /// the copy on disk and for each fresh extraction.
    /// </summary>
    private const string AssetHash =
        "38cc44ceafb50ae3ff60e0bcb3397f6e6ecfb3a17e25b2bcd76d413d72f148ac";
    private const uint Gamepad = 0x00002000u, Audio = 0x00000010u;
    private IntPtr dll;
    private bool initialized;
    private readonly string root;
    /// <summary>
    /// Open gamepad handles keyed by SDL instance id; Snapshot adds and prunes entries, and Stop
    /// closes and clears them.
    /// </summary>
    private readonly Dictionary<int, IntPtr> devices = new Dictionary<int, IntPtr>();
    /// <summary>
    /// Delegate cache keyed by export name, so each lookup happens once per loaded module; Dispose
    /// clears it because the pointers go away with the module.
    /// </summary>
    private readonly Dictionary<string, object> functions = new Dictionary<string, object>();

    internal SdlInput(string root) { this.root = root; }
    internal int Connected { get { return devices.Count; } }

    /// <summary>
    /// Resolves an export on first request and reuses the cached delegate afterwards; a missing
    /// export throws EntryPointNotFoundException. The cache is keyed only by name, so a name must
    /// be requested with the same delegate type each time or the cast fails.
    /// </summary>
    private T Api<T>(string name) where T : class
    {
        object value;
        if (functions.TryGetValue(name, out value)) return (T)value;
        var address = GetProcAddress(dll, name);
        if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
        value = Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        functions.Add(name, value);
        return (T)value;
    }

    /// <summary>
    /// Returns at once when the module is already loaded. Otherwise it keeps the existing SDL3.dll
    /// only if its hash matches; if not, it copies the embedded resource to a uniquely named temp
    /// file in the same folder and checks that copy before it is moved to the final path.
    /// </summary>
    private void Load()
    {
        if (dll != IntPtr.Zero) return;
        // The folder carries the first 10 hash characters, for example input-runtime-38cc44ceaf,
        // so a different bundled build gets a separate folder.
        var dir = Path.Combine(root, "input-runtime-" + AssetHash.Substring(0, 10));
        var path = Path.Combine(dir, "SDL3.dll");
        if (!File.Exists(path) || LauncherUpdater.HashFile(path) != AssetHash)
        {
            Directory.CreateDirectory(dir);
            var temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
            // The finally removes the temp file whenever it was not moved, for example after a
            // hash mismatch or a failed copy.
            try
            {
                using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Controls.SDL3.dll"))
                using (var output = File.Create(temp)) input.CopyTo(output);
                if (LauncherUpdater.HashFile(temp) != AssetHash)
                    throw new InvalidDataException("Controller support could not be verified.");
                // Replace overwrites a stale file whose hash did not match; Move covers the first
                // extraction. Passing null skips a backup copy.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Loads the verified copy by full path; SetLastError on the import lets the Win32 error
        // code reach the Win32Exception.
        dll = LoadLibraryEx(path, IntPtr.Zero, 0x00000100u | 0x00000800u);
        if (dll == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not load controller support.");
    }

    /// <summary>
    /// Returns SDL's name for a scancode only when mapping that name back yields the same code; an
    /// empty name, or one that resolves to another scancode, gives null.
    /// </summary>
    internal string NameForScan(int code)
    {
        Load();
        var name = Marshal.PtrToStringAnsi(Api<GetName>("SDL_GetScancodeName")(code));
        var ok = !String.IsNullOrEmpty(name) && Api<GetCode>("SDL_GetScancodeFromName")(name) == code;
        return ok ? name : null;
    }

    /// <summary>
    /// Maps a gamepad button string such as "a" to SDL's numeric button; VerifyVirtualInput uses it
    /// to pick the virtual button to press.
    /// </summary>
    internal int ButtonCode(string id) { Load(); return Api<GetCode>("SDL_GetGamepadButtonFromString")(id); }

    /// <summary>
    /// Brings the audio subsystem up only for this call; the finally frees the id list and quits
    /// audio whether enumeration succeeds or throws.
    /// </summary>
    internal string[] PlaybackDevices()
    {
        Load();
        if (!Api<Init>("SDL_InitSubSystem")(Audio)) throw new InvalidOperationException("SDL could not enumerate playback devices.");
        var result = new List<string>();
        var list = IntPtr.Zero;
        try
        {
            int count;
            list = Api<GetList>("SDL_GetAudioPlaybackDevices")(out count);
            for (var i = 0; list != IntPtr.Zero && i < count; i++)
            {
                // The list holds 4-byte device ids, so entry i sits at offset i * 4.
                var name = Api<GetName>("SDL_GetAudioDeviceName")(Marshal.ReadInt32(list, i * 4));
                if (name == IntPtr.Zero) continue;
                // Names are read by hand and decoded as UTF-8 rather than through PtrToStringAnsi,
                // which would use the system ANSI code page.
                var length = 0;
                while (length < 4096 && Marshal.ReadByte(name, length) != 0) length++;
                // Empty names and names with no terminator within the first 4096 bytes are
                // dropped; duplicates are kept once, in first-seen order.
                if (length == 0 || length == 4096) continue;
                var bytes = new byte[length];
                Marshal.Copy(name, bytes, 0, length);
                var value = Encoding.UTF8.GetString(bytes);
                if (!result.Contains(value)) result.Add(value);
            }
            return result.ToArray();
        }
        finally
        {
            if (list != IntPtr.Zero) Api<Release>("SDL_free")(list);
            Api<Quit>("SDL_QuitSubSystem")(Audio);
        }
    }

    /// <summary>
    /// Repeated calls return right after Load because initialized is set; the background-events
    /// hint is set before the subsystem starts so it applies from the first poll.
    /// </summary>
    internal void Start()
    {
        Load();
        if (initialized) return;
        Api<Hint>("SDL_SetHint")("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        if (!Api<Init>("SDL_InitSubSystem")(Gamepad)) throw new InvalidOperationException("SDL could not start controller input.");
        initialized = true;
        // Gamepad events are turned off because Snapshot polls state after SDL_UpdateGamepads
        // instead of draining an event queue.
        Api<Events>("SDL_SetGamepadEventsEnabled")(false);
    }

    /// <summary>
    /// Returns the names of buttons held on any open gamepad, matched case-insensitively, after
    /// opening newly listed gamepads and closing ones SDL no longer lists.
    /// </summary>
    internal HashSet<string> Snapshot()
    {
        Start();
        Api<Update>("SDL_UpdateGamepads")();
        int count;
        var list = Api<GetList>("SDL_GetGamepads")(out count);
        var seen = new HashSet<int>();
        try
        {
            for (var i = 0; list != IntPtr.Zero && i < count; i++)
            {
                var id = Marshal.ReadInt32(list, i * 4);
                seen.Add(id);
                // A gamepad that fails to open is not stored, so the next Snapshot tries it again.
                if (!devices.ContainsKey(id))
                {
                    var device = Api<Open>("SDL_OpenGamepad")(id);
                    if (device != IntPtr.Zero) devices.Add(id, device);
                }
            }
        }
        finally { if (list != IntPtr.Zero) Api<Release>("SDL_free")(list); }
        // Keys are copied to a list first because entries are removed from devices inside the
        // loop.
        foreach (var id in new List<int>(devices.Keys)) if (!seen.Contains(id))
        {
            Api<Release>("SDL_CloseGamepad")(devices[id]);
            devices.Remove(id);
        }
        var text = Api<GetName>("SDL_GetGamepadStringForButton");
        var down = Api<Button>("SDL_GetGamepadButton");
        var axis = Api<Axis>("SDL_GetGamepadAxis");
        var pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices.Values)
        {
            // Buttons 0 to 25 are checked; each pressed one is named through
            // SDL_GetGamepadStringForButton, and buttons without a name are skipped.
            for (var button = 0; button < 26; button++) if (down(device, button))
            {
                var value = Marshal.PtrToStringAnsi(text(button));
                if (!String.IsNullOrEmpty(value)) pressed.Add(value);
            }
            // Triggers are read as axes, so axes 4 and 5 count as pressed above 16000, about half
            // of the 32767 maximum; VerifyVirtualInput drives axis 5 and expects "righttrigger".
            if (axis(device, 4) > 16000) pressed.Add("lefttrigger");
            if (axis(device, 5) > 16000) pressed.Add("righttrigger");
        }
        return pressed;
    }

    /// <summary>
    /// Does nothing unless Start succeeded; closes every open gamepad before quitting the subsystem
    /// and clears initialized so a later Start initializes again.
    /// </summary>
    internal void Stop()
    {
        if (!initialized) return;
        foreach (var device in devices.Values) Api<Release>("SDL_CloseGamepad")(device);
        devices.Clear();
        Api<Quit>("SDL_QuitSubSystem")(Gamepad);
        initialized = false;
    }

    /// <summary>
    /// Runs the whole read path end to end: press "a" and push axis 5 to its maximum, expect
    /// Snapshot to report "a" and "righttrigger", then release both and expect them gone.
    /// </summary>
    internal void VerifyVirtualInput()
    {
        Start();
        var definition = Marshal.AllocHGlobal(136);
        int slot;
        try
        {
            // The buffer is zeroed first so every field not written below is zero; the first int
            // is set to the buffer size, 136.
            Marshal.Copy(new byte[136], 0, definition, 136);
            Marshal.WriteInt32(definition, 0, 136);
            Marshal.WriteInt16(definition, 4, 1);
            Marshal.WriteInt16(definition, 12, 6);
            Marshal.WriteInt16(definition, 14, 26);
            // The descriptor memory is freed right after this call returns, whatever it returns.
            slot = Api<AttachVirtual>("SDL_AttachVirtualJoystick")(definition);
        }
        finally { Marshal.FreeHGlobal(definition); }
        // A returned id of 0 means the attach failed, so the method throws before any open or
        // detach.
        if (slot == 0) throw new InvalidOperationException("SDL could not attach the virtual controller.");
        var joystick = IntPtr.Zero;
        try
        {
            joystick = Api<Open>("SDL_OpenJoystick")(slot);
            // This first Snapshot opens the new virtual device before any input is set, so the
            // next Snapshot can read its changed state.
            Snapshot();
            if (joystick == IntPtr.Zero ||
                !Api<SetVirtualButton>("SDL_SetJoystickVirtualButton")(joystick, ButtonCode("a"), true) ||
                !Api<SetVirtualAxis>("SDL_SetJoystickVirtualAxis")(joystick, 5, Int16.MaxValue))
                throw new InvalidOperationException("SDL could not send test inputs.");
            var pressed = Snapshot();
            if (!pressed.Contains("a") || !pressed.Contains("righttrigger"))
                throw new InvalidOperationException("The controller reader missed the virtual face button or trigger." +
                    " Connected: " + Connected + "; pressed: " + String.Join(", ", pressed));
            // Releasing sets the axis to Int16.MinValue, far below the 16000 threshold, so the
            // trigger should drop out.
            if (!Api<SetVirtualButton>("SDL_SetJoystickVirtualButton")(joystick, ButtonCode("a"), false) ||
                !Api<SetVirtualAxis>("SDL_SetJoystickVirtualAxis")(joystick, 5, Int16.MinValue))
                throw new InvalidOperationException("SDL could not release the test inputs.");
            pressed = Snapshot();
            if (pressed.Contains("a") || pressed.Contains("righttrigger"))
                throw new InvalidOperationException("The controller reader did not release the virtual inputs.");
        }
        finally
        {
            // The joystick handle is closed before detaching, and Stop then closes the gamepad
            // handle Snapshot opened for the virtual device.
            if (joystick != IntPtr.Zero) Api<Release>("SDL_CloseJoystick")(joystick);
            Api<DetachVirtual>("SDL_DetachVirtualJoystick")(slot);
            Stop();
        }
    }

    /// <summary>
    /// Stops input, then unloads the module; functions is cleared because cached delegates would
    /// point into the freed module, and resetting dll lets a later Load bring the library back.
    /// </summary>
    public void Dispose()
    {
        Stop();
        if (dll != IntPtr.Zero)
        {
            functions.Clear();
            FreeLibrary(dll);
            dll = IntPtr.Zero;
        }
    }
}
