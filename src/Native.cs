/*
 * The Windows functions, structures and constants that MainForm calls: low-level keyboard and mouse
 * hooks, raw mouse input, the cursor and monitor, the foreground window and a process's image path.
 * Layouts and values are Windows' own.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Declares Windows functions and structures with sequential layouts, so each one marshals field by
/// field to its native counterpart. A HookProc given to SetWindowsHookEx receives an lParam that
/// points at a KBDLLHOOKSTRUCT or an MSLLHOOKSTRUCT, depending on the hook kind. GetRawInputData
/// fills a buffer that starts with a RAWINPUTHEADER, and for mouse input the RAWMOUSE data follows
/// it. A handle from OpenProcess is released with CloseHandle.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Windows calls back through this delegate, so it must stay referenced while the hook is
    /// installed; if it is garbage-collected, the callback dangles.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int WM_INPUT = 0x00FF;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_MOUSEMOVE = 0x0200;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONDOWN = 0x0204;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_MBUTTONDOWN = 0x0207;
    public const int WM_MBUTTONUP = 0x0208;
    public const int WM_MOUSEWHEEL = 0x020A;
    public const int WM_XBUTTONDOWN = 0x020B;
    public const int WM_XBUTTONUP = 0x020C;
    /// <summary>
    /// This command makes GetRawInputData return the whole RAWINPUT record rather than only the
    /// header.
    /// </summary>
    public const uint RID_INPUT = 0x10000003;
    public const uint RIM_TYPEMOUSE = 0;
    /// <summary>
    /// This is a bit in RAWMOUSE.Flags; when it is clear, LastX and LastY are relative motion
    /// deltas rather than absolute coordinates.
    /// </summary>
    public const int MOUSE_MOVE_ABSOLUTE = 0x01;
    /// <summary>
    /// With this flag, WM_INPUT still reaches the registered window when it is not in the
    /// foreground, but Target must then be a real window handle.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int L, T, R, B; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// This must be set to the structure's marshalled size before GetMonitorInfo is called, or
        /// the call fails.
        /// </summary>
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr wParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWMOUSE
    {
        public ushort Flags;
        /// <summary>
        /// This field covers the native union of button flags in the low word and wheel data in the
        /// high word; sequential layout puts it at offset 4, after the two-byte Flags, as in the
        /// native structure.
        /// </summary>
        public uint Buttons;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        /// <summary>
        /// For WM_MOUSEWHEEL the high word holds the signed wheel delta, and for the XBUTTON
        /// messages it tells which extra button was used.
        /// </summary>
        public uint mouseData;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    /// <summary>
    /// This sets the system timer resolution to the given number of milliseconds, which shortens
    /// sleeps and timer waits; a zero return means success.
    /// </summary>
    [DllImport("winmm.dll")]
    public static extern uint timeBeginPeriod(uint period);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    /// <summary>
    /// With data as IntPtr.Zero, the call only writes the needed size into size; a second call then
    /// fills a buffer of that size, and headerSize is the marshalled size of RAWINPUTHEADER.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    /// <summary>
    /// Low-level hooks are system-wide, so threadId is zero; a zero return means failure, and
    /// SetLastError keeps the error code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// The return value is the thread id, and the owning process id comes back through pid.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    /// <summary>
    /// On entry, size is the capacity of name in characters; on return, it is the length written
    /// without the terminator.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr handle);
}
