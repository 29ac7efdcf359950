using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DesktopGroups.Interop;

/// <summary>The blurred glass behind the group cards and menus.</summary>
public static class Acrylic
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_TRANSIENTWINDOW = 3; // acrylic
    // The system backdrop attribute exists from Windows 11 22H2.
    private const int FirstBackdropBuild = 22621;

    /// <summary>Windows 11's own acrylic; false, with nothing changed, where the system lacks it.</summary>
    public static bool ApplySystemBackdrop(Window window, uint tint, bool dark)
    {
        if (Environment.OSVersion.Version.Build < FirstBackdropBuild) return false;
        var hwnd = new WindowInteropHelper(window).Handle;
        int backdrop = DWMSBT_TRANSIENTWINDOW;
        if (Native.DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) != 0) return false;

        int useDark = dark ? 1 : 0;
        Native.DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
        // The backdrop only shows where WPF draws nothing opaque: over the whole client area, with
        // the tint as a translucent fill.
        var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(hwnd, ref margins);
        ClearCompositionBackground(hwnd);
        window.Background = new SolidColorBrush(Color.FromArgb(
            (byte)(tint >> 24), (byte)(tint >> 16), (byte)(tint >> 8), (byte)tint));
        return true;
    }

    /// <summary>The older acrylic blur of Windows 10, through the undocumented accent policy.</summary>
    public static void Apply(Window window, uint tint)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        ClearCompositionBackground(hwnd);
        var accent = new ACCENT_POLICY
        {
            AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND,
            AccentFlags = 2,
            // The accent takes AABBGGRR, the tint comes as AARRGGBB: red and blue swap.
            GradientColor = (tint & 0xFF00FF00) | ((tint & 0xFF) << 16) | ((tint >> 16) & 0xFF),
        };
        var size = Marshal.SizeOf<ACCENT_POLICY>();
        var pointer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, pointer, false);
            var data = new WINDOWCOMPOSITIONATTRIBDATA { Attribute = WCA_ACCENT_POLICY, Data = pointer, SizeOfData = size };
            SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    private static void ClearCompositionBackground(IntPtr hwnd)
    {
        if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target) target.BackgroundColor = Colors.Transparent;
    }

    private const int WCA_ACCENT_POLICY = 19;
    private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct ACCENT_POLICY
    {
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWCOMPOSITIONATTRIBDATA
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);
}
