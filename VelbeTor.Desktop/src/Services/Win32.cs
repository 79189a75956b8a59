/*
 * Wraps a few user32 and shell32 calls for app identity, window activation, window ownership and
 * taskbar flashing. Each public method checks OperatingSystem.IsWindows before any native call,
 * and the native return values are ignored.
 */
using System.Runtime.InteropServices;

namespace VelbeTor.Desktop.Services;

/// <summary>窗口与任务栏的 user32/shell32 调用。只在 Windows 上执行，其他系统上什么也不做
/// （那里的窗口句柄不是 HWND）。</summary>
internal static partial class Win32
{
    /// <summary>
    /// These are the Win32 values SW_RESTORE, GWLP_HWNDPARENT, and FLASHW_STOP, FLASHW_TRAY and
    /// FLASHW_TIMERNOFG for FlashWindowEx.
    /// </summary>
    private const int SwRestore = 9;
    private const int GwlpHwndParent = -8;
    private const uint FlashwStop = 0;
    private const uint FlashwTray = 2;
    private const uint FlashwTimerNoForeground = 12;

    /// <summary>
    /// Sequential layout in the native FLASHWINFO field order. Count and Timeout stay 0 here, and a
    /// timeout of 0 means the default blink rate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string appId);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsIconic(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ShowWindow(nint hwnd, int command);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hwnd);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static partial nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FlashWindowEx(ref FlashInfo info);

    /// <summary>让通知与任务栏按钮归到同一个应用标识下。</summary>
    public static void SetAppUserModelId(string appId)
    {
        if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID(appId);
    }

    /// <summary>最小化时先还原，再带到前台。</summary>
    public static void RestoreAndActivate(nint hwnd)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
        SetForegroundWindow(hwnd);
    }

    /// <summary>把子窗口的所有者设回 owner，使两者一起最小化、还原并保持子窗口在上。</summary>
    public static void RestoreOwnerForActiveWindow(nint owner, nint child)
    {
        // On a top-level window, the GWLP_HWNDPARENT index sets the owner, not a child-window
        // parent.
        if (OperatingSystem.IsWindows()) SetWindowLongPtr(child, GwlpHwndParent, owner);
    }

    /// <summary>任务栏按钮闪烁，直到窗口回到前台。</summary>
    public static void FlashTaskbar(nint hwnd) => Flash(hwnd, FlashwTray | FlashwTimerNoForeground);

    /// <summary>
    /// FLASHW_STOP ends a flash that FlashTaskbar started.
    /// </summary>
    public static void StopFlash(nint hwnd) => Flash(hwnd, FlashwStop);

    private static void Flash(nint hwnd, uint flags)
    {
        if (!OperatingSystem.IsWindows()) return;
        // FlashWindowEx needs Size to hold the byte size of the struct itself.
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Hwnd = hwnd, Flags = flags };
        FlashWindowEx(ref info);
    }
}
