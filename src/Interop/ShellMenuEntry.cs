using System.Windows.Media.Imaging;

namespace DesktopGroups.Interop;

/// <summary>One row of a menu: read from the native shell menu, or built by the glass menu itself.</summary>
public sealed class ShellMenuEntry
{
    public string Text { get; set; } = string.Empty;
    public string Shortcut { get; set; } = string.Empty;
    public string Glyph { get; set; } = string.Empty;
    /// <summary>The shell's canonical verb ("copy", "properties", …); empty when it has none.</summary>
    public string Verb { get; set; } = string.Empty;
    public BitmapSource? Icon { get; set; }
    public uint CommandId { get; set; }
    public IntPtr SubMenu { get; set; }
    public bool HasSubMenu => SubMenu != IntPtr.Zero;
    public bool IsSeparator { get; set; }
    // Rows the program builds itself are clickable unless they say otherwise.
    public bool IsEnabled { get; set; } = true;
    public bool IsChecked { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>One of the program's own commands rather than the shell's.</summary>
    public bool IsCustom { get; set; }
}
