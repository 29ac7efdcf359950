using System.Runtime.InteropServices;

namespace DesktopGroups.Interop;

/// <summary>
/// Keeps the icon layer in the desktop layer: just above Explorer's desktop window (Progman, or
/// the WorkerW that holds the desktop view) and below every other window.
/// </summary>
public static class DesktopHost
{
    private const int GWLP_HWNDPARENT = -8;
    private const uint GW_HWNDNEXT = 2, GW_OWNER = 4;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002;
    private static readonly IntPtr HWND_BOTTOM = new(1);
    private const int SW_HIDE = 0, SW_SHOWNA = 8;

    public static void SendToDesktopLayer(IntPtr hwnd)
    {
        var desktop = FindDesktop(out _);
        if (desktop == IntPtr.Zero) return;
        // An owned window always stays above its owner, so sending it to the bottom leaves it
        // right above the desktop.
        Native.SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, desktop);
        Native.SetWindowPos(hwnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>False once the desktop has changed (Explorer restarted) or a window came between.</summary>
    public static bool IsInDesktopLayer(IntPtr hwnd)
    {
        var desktop = FindDesktop(out _);
        return desktop != IntPtr.Zero && GetWindow(hwnd, GW_OWNER) == desktop && GetWindow(hwnd, GW_HWNDNEXT) == desktop;
    }

    /// <summary>Hides or shows Explorer's own desktop icons, which this layer replaces.</summary>
    public static void SetShellIconsVisible(bool visible)
    {
        FindDesktop(out var defView);
        var list = defView == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
        if (list != IntPtr.Zero) ShowWindow(list, visible ? SW_SHOWNA : SW_HIDE);
    }

    /// <summary>The window holding SHELLDLL_DefView: Progman, or a WorkerW once Explorer has split
    /// the wallpaper from the icons.</summary>
    private static IntPtr FindDesktop(out IntPtr defView)
    {
        var progman = FindWindow("Progman", null);
        defView = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
        if (defView != IntPtr.Zero) return progman;
        var worker = IntPtr.Zero;
        while ((worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero)
        {
            defView = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (defView != IntPtr.Zero) return worker;
        }
        return progman;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
