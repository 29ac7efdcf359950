/*
 * Shows a borderless, semi-transparent, topmost window with an icon and a caption under it, which
 * FollowCursor keeps centred on the mouse pointer. Once the native handle exists, extended styles
 * are added that keep it out of Alt+Tab, stop it from taking focus and let mouse input pass
 * through it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using DesktopGroups.Interop;

namespace DesktopGroups.Views;

public sealed class DragPreviewWindow : Window
{
    private readonly double _dpiScale;
    private readonly double _size;

    public DragPreviewWindow(BitmapSource icon, string caption, double iconBox, double dpiScale)
    {
        // A non-positive scale falls back to 1.0, so FollowCursor never divides by zero or flips
        // sign.
        _dpiScale = dpiScale > 0 ? dpiScale : 1.0;
        // The icon stays between 32 and 160 DIPs, so an iconBox of 200 gives 160.
        _size = Math.Clamp(iconBox, 32, 160);

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Opacity = 0.85;

        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        panel.Children.Add(new Image
        {
            Source = icon,
            Width = _size,
            Height = _size,
            Stretch = Stretch.Uniform,
            Effect = new DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 3, Opacity = 0.6, Color = Colors.Black
            }
        });
        panel.Children.Add(new TextBlock
        {
            Text = caption,
            Foreground = Brushes.White,
            FontSize = 12,
            MaxWidth = _size + 40,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
            Effect = new DropShadowEffect
            {
                BlurRadius = 4, ShadowDepth = 1, Opacity = 0.9, Color = Colors.Black
            }
        });
        Content = panel;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        // The new flags are OR-ed onto the existing styles rather than replacing them.
        exStyle |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT;
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(exStyle));
    }

    public void FollowCursor()
    {
        // If the cursor position can't be read, the window stays where it is.
        if (!Native.GetCursorPos(out var pt)) return;
        // Cursor coordinates are physical pixels, so dividing converts them to DIPs, and
        // subtracting half the icon size centres the icon; X 600 at scale 1.5 with size 64 gives
        // Left 368.
        Left = pt.X / _dpiScale - _size / 2;
        Top = pt.Y / _dpiScale - _size / 2;
    }
}
