/*
 * Declares the Win32 calls the overlay uses to inspect windows and processes, read DPI, place a
 * topmost window and paint it as a layered window, plus three helpers built on them. The structs
 * use sequential layout so their fields reach native code in the order written. ProcessInfo
 * identifies a process by image path plus creation time, which OverlayRules.OwnerMatches compares,
 * so a reused pid is not mistaken for the same process. DpiAt always yields a usable DPI, falling
 * back to 96. DpiAware ignores its result, so a failed call leaves the process's earlier awareness
 * in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class OverlayNative {
    /// <summary>
    /// MONITOR_DEFAULTTONEAREST is a MonitorFromPoint flag; the SWP_ values are SetWindowPos flags
    /// and combine with bitwise OR, e.g. SWP_NOSIZE | SWP_NOMOVE touches only z-order and
    /// visibility.
    /// </summary>
    internal const uint MONITOR_DEFAULTTONEAREST = 2, SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040, SWP_HIDEWINDOW = 0x0080;
    /// <summary>
    /// HWND_TOPMOST, passed as the after argument of SetWindowPos to keep the window above
    /// non-topmost windows.
    /// </summary>
    internal static readonly IntPtr Topmost = new IntPtr(-1);
    [StructLayout(LayoutKind.Sequential)] internal struct Rect { internal int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] internal struct Point { internal int X, Y; }
    [StructLayout(LayoutKind.Sequential)] internal struct Size { internal int Width, Height; }
    /// <summary>
    /// Pack = 1 keeps this at exactly four bytes, the BLENDFUNCTION layout UpdateLayeredWindow
    /// reads through its ref argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct Blend { internal byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

    [DllImport("kernel32", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    /// <summary>
    /// size is in and out: capacity in characters on entry, characters written on success.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32", SetLastError = true)] private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32")] internal static extern bool IsHungAppWindow(IntPtr window);
    [DllImport("user32")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32", CharSet = CharSet.Unicode)] internal static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
    [DllImport("user32", CharSet = CharSet.Unicode)] internal static extern int GetClassName(IntPtr window, StringBuilder text, int max);
    [DllImport("user32")] internal static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32")] internal static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32")] internal static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32")] internal static extern bool IsIconic(IntPtr window);
    [DllImport("user32")] internal static extern IntPtr MonitorFromPoint(Point point, uint flags);
    [DllImport("user32", SetLastError = true)] internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    /// <summary>
    /// Returns 0 for an invalid window, the case DpiAt falls back from.
    /// </summary>
    [DllImport("user32")] private static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    /// <summary>
    /// Each GetDC result must go back through ReleaseDC with the same window.
    /// </summary>
    [DllImport("user32")] internal static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32")] internal static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32", SetLastError = true)] internal static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screen, ref Point at, ref Size size, IntPtr source, ref Point from, int key, ref Blend blend, uint flags);
    /// <summary>
    /// A DC from CreateCompatibleDC is freed with DeleteDC, not ReleaseDC.
    /// </summary>
    [DllImport("gdi32")] internal static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32")] internal static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
    [DllImport("gdi32")] internal static extern bool DeleteObject(IntPtr item);
    [DllImport("gdi32")] internal static extern bool DeleteDC(IntPtr dc);
    /// <summary>
    /// Returns an HRESULT; DpiAt treats any non-zero result as no DPI.
    /// </summary>
    [DllImport("shcore")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
    /// <summary>
    /// Returns an HRESULT; size is the byte size of value, 4 for an int.
    /// </summary>
    [DllImport("dwmapi")] internal static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    /// <summary>
    /// Opens the process with PROCESS_QUERY_LIMITED_INFORMATION only, which also works for
    /// elevated processes, and reads its full image path and creation time as a FILETIME.
    /// </summary>
    internal static bool ProcessInfo(int pid, out string path, out long creationFileTime){
        // Outputs are set before anything can fail, so every false return leaves an empty path and
        // 0.
        path=""; creationFileTime=0; IntPtr process=OpenProcess(0x1000,false,pid); if(process==IntPtr.Zero) return false;
        try {
            StringBuilder name=new StringBuilder(1024); int size=name.Capacity; long exit, kernel, user;
            // Short-circuit order means the times are read only after the name succeeded.
            if(!QueryFullProcessImageName(process,0,name,ref size) || !GetProcessTimes(process,out creationFileTime,out exit,out kernel,out user)) return false;
            // Trimming to the returned size drops the unused buffer capacity.
            path=name.ToString(0,size); return true;
        } finally { CloseHandle(process); }
    }
    /// <summary>
    /// The window's own DPI once it sits on that monitor; the monitor's effective DPI (0 is
    /// MDT_EFFECTIVE_DPI) when the window reports none.
    /// </summary>
    internal static uint DpiAt(IntPtr window, IntPtr monitor){ uint dpi=GetDpiForWindow(window), y; if(dpi==0 && GetDpiForMonitor(monitor,0,out dpi,out y)!=0) dpi=0; return dpi==0?96:dpi; }
    /// <summary>
    /// -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, so every monitor reports its own DPI.
    /// </summary>
    internal static void DpiAware(){ SetProcessDpiAwarenessContext(new IntPtr(-4)); }
}
