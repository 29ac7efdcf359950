using System.Runtime.InteropServices;

namespace DesktopGroups.Interop;

/// <summary>
/// Builds the shell's own context menu for desktop items or a folder's background, and the
/// native menu calls <see cref="ShellMenuSession"/> makes on it.
/// </summary>
public static class ShellMenu
{
    private static readonly Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");

    /// <summary>The menu over one or more items, as Explorer shows it on right-click. Every item
    /// is asked for through the first one's parent folder.</summary>
    public static ShellMenuSession? ForItems(IntPtr owner, IReadOnlyList<string> paths)
    {
        var pidls = new List<IntPtr>();
        foreach (var path in paths)
        {
            // Files and shell objects ("::{CLSID}") alike; an item gone since the click is left out.
            SHParseDisplayName(path, IntPtr.Zero, out var pidl, 0, out _);
            if (pidl != IntPtr.Zero) pidls.Add(pidl);
        }
        if (pidls.Count == 0) return null;

        var iid = IID_IShellFolder;
        if (SHBindToParent(pidls[0], ref iid, out var parent, out _) != 0)
            return Abandon(pidls, IntPtr.Zero);
        // The child ids point into the absolute PIDLs, which the session keeps alive.
        var children = pidls.Select(ILFindLastID).ToArray();
        return Build(owner, pidls, parent, folder =>
        {
            var riid = typeof(IContextMenu).GUID;
            folder.GetUIObjectOf(owner, (uint)children.Length, children, ref riid, IntPtr.Zero, out var menu);
            return menu;
        });
    }

    /// <summary>The menu for a right-click on the empty background of a folder.</summary>
    public static ShellMenuSession? ForFolderBackground(IntPtr owner, string folder)
    {
        SHParseDisplayName(folder, IntPtr.Zero, out var pidl, 0, out _);
        if (pidl == IntPtr.Zero) return null;

        var iid = IID_IShellFolder;
        if (SHBindToObject(IntPtr.Zero, pidl, IntPtr.Zero, ref iid, out var shellFolder) != 0)
            return Abandon([pidl], IntPtr.Zero);
        return Build(owner, [pidl], shellFolder, f =>
        {
            var riid = typeof(IContextMenu).GUID;
            f.CreateViewObject(owner, ref riid, out var menu);
            return menu;
        });
    }

    /// <summary>Hands the PIDLs and the AddRef'd folder pointer to a new session, or frees them
    /// when the shell gives no menu.</summary>
    private static ShellMenuSession? Build(IntPtr owner, List<IntPtr> pidls, IntPtr folderPointer,
        Func<IShellFolder, object> createMenu)
    {
        object? menu = null;
        var folder = (IShellFolder)Marshal.GetObjectForIUnknown(folderPointer);
        try { menu = createMenu(folder); }
        catch { }
        finally { Marshal.ReleaseComObject(folder); }

        if (menu is not IContextMenu contextMenu) return Abandon(pidls, folderPointer);
        var session = new ShellMenuSession(owner);
        session.Initialize(contextMenu, pidls, folderPointer);
        return session;
    }

    private static ShellMenuSession? Abandon(IEnumerable<IntPtr> pidls, IntPtr folderPointer)
    {
        foreach (var p in pidls) Marshal.FreeCoTaskMem(p);
        if (folderPointer != IntPtr.Zero) Marshal.Release(folderPointer);
        return null;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl,
        uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr ppidlLast);

    [DllImport("shell32.dll")]
    private static extern int SHBindToObject(IntPtr psf, IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);

    [DllImport("shell32.dll")]
    private static extern IntPtr ILFindLastID(IntPtr pidl);

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellFolder
    {
        // Declared in vtable order; only CreateViewObject and GetUIObjectOf are called.
        void ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            IntPtr pchEaten, out IntPtr ppidl, IntPtr pdwAttributes);
        void EnumObjects(IntPtr hwnd, uint grfFlags, out IntPtr ppenumIDList);
        void BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        void BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        void CreateViewObject(IntPtr hwndOwner, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        void GetAttributesOf(uint cidl, IntPtr apidl, ref uint rgfInOut);
        void GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
            ref Guid riid, IntPtr rgfReserved, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        void GetDisplayNameOf(IntPtr pidl, uint uFlags, IntPtr pName);
        void SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out IntPtr ppidlOut);
    }

    // QueryContextMenu returns a count in a success HRESULT and GetCommandString fails for plain
    // commands, so both keep their HRESULTs.
    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved,
            [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] pszName, uint cchMax);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved,
            [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] pszName, uint cchMax);
        [PreserveSig] int HandleMenuMsg(int uMsg, IntPtr wParam, IntPtr lParam);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved,
            [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] pszName, uint cchMax);
        [PreserveSig] int HandleMenuMsg(int uMsg, IntPtr wParam, IntPtr lParam);
        [PreserveSig] int HandleMenuMsg2(int uMsg, IntPtr wParam, IntPtr lParam, out IntPtr plResult);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
    }

    [DllImport("user32.dll")]
    public static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenuW(IntPtr hMenu, uint uFlags, UIntPtr uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool InsertMenuW(IntPtr hMenu, uint uPosition, uint uFlags, UIntPtr uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(IntPtr hMenu);
}
