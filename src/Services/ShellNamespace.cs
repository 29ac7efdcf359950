/*
 * Exposes the desktop's virtual shell folders by CLSID. VisibleIcons filters the fixed Known list
 * through the per-user hide settings in the registry, then resolves each entry's display name
 * through a parsed PIDL. Open hands a parsing name to Explorer. The Recycle Bin is read and
 * restored through late-bound Shell.Application COM calls, and emptied and queried through shell32
 * P/Invokes. Most failures are swallowed and come back as null, false, or an empty or partial
 * list.
 */
using System.Runtime.InteropServices;

namespace DesktopGroups.Services;

public static class ShellNamespace
{
    public const string RecycleBinClsid = "{645FF040-5081-101B-9F08-00AA002F954E}";

    private const uint SHGFI_DISPLAYNAME = 0x200;
    private const uint SHGFI_PIDL = 0x8;

    /// <summary>
    /// VisibleIcons returns entries in this order, and when the registry has no value the Recycle
    /// Bin entry is the only one shown.
    /// </summary>
    private static readonly string[] Known =
    [
        RecycleBinClsid,
        "{20D04FE0-3AEA-1069-A2D8-08002B30309D}",
        "{59031a47-3f72-44a7-89c5-5595fe6b30ee}",
        "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}",
        "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}",
    ];

    /// <summary>
    /// Builds the shell parsing form, two colons before the braced CLSID, which IsShellObject
    /// recognises by that prefix.
    /// </summary>
    public static string ParsingName(string clsid) => "::" + clsid;

    public static string RecycleBinPath => ParsingName(RecycleBinClsid);

    /// <summary>
    /// Entries whose display name cannot be resolved are dropped along with hidden ones, so the
    /// result can be empty.
    /// </summary>
    public static List<(string ParsingName, string DisplayName)> VisibleIcons()
    {
        var list = new List<(string, string)>();
        foreach (var clsid in Known)
        {
            if (IsHidden(clsid))
                continue;
            var parsing = ParsingName(clsid);
            var name = DisplayName(parsing);
            if (!string.IsNullOrEmpty(name))
                list.Add((parsing, name!));
        }
        return list;
    }

    // Ненулевое значение в NewStartPanel прячет значок; без значения показан только значок корзины.
    private static bool IsHidden(string clsid)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel");
            var v = key?.GetValue(clsid);
            // Only DWORD values count; a missing key, another value type or a registry exception
            // falls through to the default below.
            if (v is int i)
                return i != 0;
        }
        catch
        {
        }
        // The comparison ignores case, so the Recycle Bin CLSID stays visible by default in any
        // casing.
        return !clsid.Equals(RecycleBinClsid, StringComparison.OrdinalIgnoreCase);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;

        /// <summary>
        /// Fixed-size inline buffers match the native struct layout: 260 characters for the name
        /// and 80 for the type.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    // Имя показываем как Проводник: "Корзина", "Этот компьютер", ...
    public static string? DisplayName(string parsingName)
    {
        nint pidl = nint.Zero;
        try
        {
            // The returned PIDL is shell-allocated and must be released with FreeCoTaskMem, which
            // the finally block does on every path.
            Interop.ShellMenu.SHParseDisplayName(parsingName, nint.Zero, out pidl, 0, out _);
            if (pidl == nint.Zero) return null;

            var info = new SHFILEINFO();
            var ok = SHGetFileInfo(pidl, 0, ref info,
                (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_PIDL | SHGFI_DISPLAYNAME);
            // SHGetFileInfo returns zero on failure. SHGFI_PIDL makes it read the first argument
            // as a PIDL rather than a path.
            return ok == nint.Zero ? null : info.szDisplayName;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (pidl != nint.Zero) Marshal.FreeCoTaskMem(pidl);
        }
    }

    public static bool IsShellObject(string path) => path.StartsWith("::", StringComparison.Ordinal);

    public static void Open(string parsingName)
    {
        try
        {
            // For a parsing name like ::{CLSID} the argument becomes shell:::{CLSID}, and launch
            // errors are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
            {
                Arguments = "shell:" + parsingName,
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    // Содержимое корзины - через Shell.Application, без COM type library.
    public static List<RecycleBinEntry> ReadRecycleBin()
    {
        var list = new List<RecycleBinEntry>();
        try
        {
            // Late binding through dynamic needs no interop assembly. An exception partway through
            // the loop still returns the entries read so far.
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t is null) return list;
            dynamic? shell = Activator.CreateInstance(t);
            if (shell is null) return list;
            dynamic bin = shell.NameSpace(10); // CSIDL_BITBUCKET
            if (bin is null) return list;

            foreach (var item in bin.Items())
            {
                // The item's own type string; the bin's detail columns start with the original location.
                string name = item.Name, path = item.Path, type = item.Type;
                list.Add(new RecycleBinEntry(name, path, type, item.IsFolder));
            }
        }
        catch
        {
        }
        return list;
    }

    // Глагол из контекстного меню по пути в Recycle Bin; на английской Windows тоже "Restore".
    public static bool Restore(string pathInBin)
    {
        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t is null) return false;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic bin = shell.NameSpace(10);
            foreach (var item in bin.Items())
            {
                // Items are matched by their Path, the same value ReadRecycleBin puts into
                // RecycleBinEntry, ignoring case.
                if (!string.Equals((string)item.Path, pathInBin, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var verb in item.Verbs())
                {
                    // Ampersands mark menu accelerator keys and are stripped before matching. The
                    // first verb containing either fragment runs and ends the search.
                    var vname = ((string)verb.Name).Replace("&", string.Empty);
                    if (vname.Contains("осстанов", StringComparison.OrdinalIgnoreCase)
                        || vname.Contains("estore", StringComparison.OrdinalIgnoreCase))
                    {
                        verb.DoIt();
                        return true;
                    }
                }
            }
        }
        catch
        {
        }
        return false;
    }

    public static void EmptyRecycleBin(nint owner)
    {
        // Без запроса подтверждения.
        SHEmptyRecycleBin(owner, null, 0x0001);
    }

    public static bool IsRecycleBinEmpty()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A nonzero HRESULT from the query is treated the same as zero items, so a failed query
        // reports the bin as empty.
        return SHQueryRecycleBin(null, ref info) != 0 || info.i64NumItems == 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(nint pidl, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        /// <summary>
        /// cbSize must hold the struct size before the call, as IsRecycleBinEmpty sets it.
        /// </summary>
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
}
