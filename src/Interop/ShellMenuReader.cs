using System.Runtime.InteropServices;
using System.Text;
using DesktopGroups.Services;

namespace DesktopGroups.Interop;

/// <summary>Reads a native menu's items into managed rows, so the glass menu can draw them itself.</summary>
public static class ShellMenuReader
{
    private const uint MIIM_STATE = 0x1, MIIM_ID = 0x2, MIIM_SUBMENU = 0x4, MIIM_STRING = 0x40,
        MIIM_BITMAP = 0x80, MIIM_FTYPE = 0x100;
    private const uint MFT_SEPARATOR = 0x800;
    private const uint MFS_DISABLED = 0x3, MFS_CHECKED = 0x8, MFS_DEFAULT = 0x1000;
    // hbmpItem values up to 11 (and -1, HBMMENU_CALLBACK) name system bitmaps, not real ones.
    private const long LastSystemBitmap = 11;

    public static List<ShellMenuEntry> Read(IntPtr hMenu)
    {
        var entries = new List<ShellMenuEntry>();
        // -1 on an invalid handle, which reads as no items.
        int count = GetMenuItemCount(hMenu);
        for (uint i = 0; i < count; i++)
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MIIM_FTYPE | MIIM_STATE | MIIM_ID | MIIM_SUBMENU | MIIM_BITMAP | MIIM_STRING,
            };
            // With no buffer, the call reports the text's length in cch.
            if (!GetMenuItemInfoW(hMenu, i, true, ref info)) continue;
            if ((info.fType & MFT_SEPARATOR) != 0)
            {
                entries.Add(new ShellMenuEntry { IsSeparator = true });
                continue;
            }

            var text = StripAccelerators(ReadText(hMenu, i, info.cch));
            var shortcut = string.Empty;
            var tab = text.IndexOf('\t');
            if (tab >= 0) { shortcut = text[(tab + 1)..]; text = text[..tab]; }

            entries.Add(new ShellMenuEntry
            {
                Text = text,
                Shortcut = shortcut,
                CommandId = info.wID,
                SubMenu = info.hSubMenu,
                IsEnabled = (info.fState & MFS_DISABLED) == 0,
                IsChecked = (info.fState & MFS_CHECKED) != 0,
                IsDefault = (info.fState & MFS_DEFAULT) != 0,
                Icon = info.hbmpItem.ToInt64() > LastSystemBitmap ? ToImage(info.hbmpItem) : null,
            });
        }
        return entries;
    }

    private static string ReadText(IntPtr hMenu, uint index, uint length)
    {
        if (length == 0) return string.Empty;
        var buffer = Marshal.AllocHGlobal((int)(length + 1) * 2);
        try
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MIIM_STRING,
                dwTypeData = buffer,
                cch = length + 1,
            };
            return GetMenuItemInfoW(hMenu, index, true, ref info)
                ? Marshal.PtrToStringUni(buffer, (int)info.cch) : string.Empty;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>"&amp;Open" reads "Open"; a doubled "&amp;&amp;" is a real ampersand.</summary>
    private static string StripAccelerators(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '&')
            {
                if (i + 1 < text.Length && text[i + 1] == '&') { sb.Append('&'); i++; }
                continue;
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    private static System.Windows.Media.Imaging.BitmapSource? ToImage(IntPtr hbitmap)
    {
        // The menu owns the bitmap; it is only copied, never deleted here.
        try { return IconService.FromHBitmap(hbitmap); }
        catch { return null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MENUITEMINFO
    {
        public uint cbSize;
        public uint fMask;
        public uint fType;
        public uint fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public UIntPtr dwItemData;
        public IntPtr dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    [DllImport("user32.dll")]
    private static extern int GetMenuItemCount(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern bool GetMenuItemInfoW(IntPtr hMenu, uint item, bool fByPosition, ref MENUITEMINFO lpmii);
}
