using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Belritra;

/// <summary>Window and monitor rectangles in physical pixels: the settings window's frame, the
/// panel's screen.</summary>
static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int Size;
        public RECT Monitor, Work;
        public uint Flags;
    }

    public const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    /// <summary>The whole monitor and its work area, in the calling thread's DPI awareness.</summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}

/// <summary>Keeps the program's windows out of screenshots, recordings and screen sharing: the
/// other side of the call never sees the panel.</summary>
static class HiddenFromCapture
{
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    public static void Hide(Window window)
    {
        if (!SetWindowDisplayAffinity(new WindowInteropHelper(window).EnsureHandle(), WDA_EXCLUDEFROMCAPTURE))
            ErrorLog.Record("hide from capture: error " + Marshal.GetLastPInvokeError());
    }
}

/// <summary>What Explorer does with links, files and folders.</summary>
static class Shell
{
    /// <summary>A web page, mailto: or ms-settings: link, file or folder, in the program Windows
    /// opens it with.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception e) { ErrorLog.Record("open " + target.Split('?')[0] + ": " + e.Message); }
    }

    /// <summary>An Explorer window on the file's folder with the file selected.</summary>
    public static void Reveal(string path) => Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();

    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400, FOF_WANTNUKEWARNING = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    /// <summary>Sends a folder to the Recycle Bin; throws when Windows didn't.</summary>
    public static void Trash(string folder)
    {
        // The list of paths ends with an empty one: two NULs.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE, pFrom = Path.GetFullPath(folder) + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
        };
        var result = SHFileOperation(ref operation);
        if (result != 0 || operation.fAnyOperationsAborted || Directory.Exists(folder))
            throw new IOException($"Windows couldn’t move the folder to the Recycle Bin (error 0x{result:X}) — close the files that are open from it and try again.");
    }
}

/// <summary>Whether the panel has a button on the taskbar: always without Pro; on Pro as
/// Settings → Taskbar icon says, on until turned off.</summary>
static class TaskbarIcons
{
    public static bool Shown
    {
        get => Defaults.GetBoolOrNull("taskbarIcon") ?? true;
        set => Defaults.Set("taskbarIcon", value);
    }

    public static void Apply(Window panel) => panel.ShowInTaskbar = !ProAccount.IsPro || Shown;
}

/// <summary>System-wide shortcuts: RegisterHotKey on a hidden message window, so a chord works
/// whichever app has the keyboard; the action runs on the UI thread that made this.</summary>
sealed class HotKeys : IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // A message-only window (parent HWND_MESSAGE): never shown, only receives.
    readonly HwndSource window = new(new HwndSourceParameters("Belritra shortcuts") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
    readonly Dictionary<int, Action> actions = [];
    int lastID;

    public HotKeys() => window.AddHook(Hook);

    /// <summary>The registration's id; null when another app holds the chord. Shortcut's
    /// modifier bits are RegisterHotKey's own.</summary>
    public int? Register(Shortcut shortcut, Action action)
    {
        var id = ++lastID;
        if (!RegisterHotKey(window.Handle, id, (uint)shortcut.Modifiers | MOD_NOREPEAT, (uint)shortcut.KeyCode)) return null;
        actions[id] = action;
        return id;
    }

    public void UnregisterAll()
    {
        foreach (var id in actions.Keys) UnregisterHotKey(window.Handle, id);
        actions.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        window.RemoveHook(Hook);
        window.Dispose();
    }

    IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }
}

/// <summary>A JPEG of the screen the panel is on, sized for the model. The program's own windows
/// are not in it: they are hidden from capture.</summary>
static class ScreenCapture
{
    public sealed class TimedOut() : Exception("The screenshot took too long");

    const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
    static readonly IntPtr PerMonitorAware = new(-4);

    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);
    [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dc, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr gdiObject);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);

    public static async Task<byte[]> Capture(int seconds)
    {
        var app = System.Windows.Application.Current;
        var panel = app.Dispatcher.Invoke(() => new WindowInteropHelper(app.MainWindow).Handle);
        var shot = Task.Run(() => Shoot(panel));
        if (await Task.WhenAny(shot, Task.Delay(TimeSpan.FromSeconds(seconds))) != shot) throw new TimedOut();
        return await shot;
    }

    static byte[] Shoot(IntPtr panel)
    {
        // Physical pixels on every monitor, whatever DPI mode the program runs in.
        var previous = SetThreadDpiAwarenessContext(PerMonitorAware);
        try
        {
            var monitor = Native.MonitorFromWindow(panel, Native.MONITOR_DEFAULTTONEAREST);
            var info = new Native.MONITORINFO { Size = Marshal.SizeOf<Native.MONITORINFO>() };
            if (!Native.GetMonitorInfo(monitor, ref info)) throw new Win32Exception();
            var scale = GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
            var r = info.Monitor;
            int width = r.Right - r.Left, height = r.Bottom - r.Top;
            var (w, h) = ScreenShot.PixelSize(width / scale, height / scale, scale);
            return DocumentPlatform.Current.Jpeg(Grab(r.Left, r.Top, width, height), Math.Max(w, h), 80)
                ?? throw new InvalidOperationException("the screenshot couldn’t be encoded");
        }
        finally { SetThreadDpiAwarenessContext(previous); }
    }

    /// <summary>The screen's pixels in that rectangle, as a PNG without transparency.</summary>
    static byte[] Grab(int left, int top, int width, int height)
    {
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, screen, left, top, SRCCOPY | CAPTUREBLT)) throw new Win32Exception();
            SelectObject(memory, old);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using var png = new MemoryStream();
            encoder.Save(png);
            return png.ToArray();
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }
}
