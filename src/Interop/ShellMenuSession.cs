using System.Runtime.InteropServices;

namespace DesktopGroups.Interop;

/// <summary>
/// Session for a real shell (Explorer) context menu. It is the same menu, built
/// from the shell's default context menu, that the user gets when right-clicking
/// in Explorer. The session owns the PIDLs, the parent folder and the native menu
/// handle. <see cref="Dispose"/> releases all of them once the popup has closed.
/// </summary>
/// <remarks>
/// Every PIDL must stay alive for the whole lifetime of the context menu:
/// <c>InvokeCommand</c> and the verb lookups resolve the command ids back to
/// these PIDLs.
/// </remarks>
public sealed class ShellMenuSession : IDisposable
{
    // TrackPopupMenuEx returns 0 when the user dismisses without choosing, so a real
    // shell command id is always >= 1 (IdFirst).
    private const uint IdFirst = 1;
    private const uint IdLast = 0x6FFF; // 28671, upper end of the shell's command range
    /// <summary>
    /// This starts right after IdLast, so shell ids (1..0x6FFF) and custom ids (0x7000 and up)
    /// never overlap, and one comparison tells them apart.
    /// </summary>
    private const uint CustomIdBase = 0x7000; // 28672, custom items get ids from here

    private readonly IntPtr _owner;
    private ShellMenu.IContextMenu? _contextMenu;
    private ShellMenu.IContextMenu2? _contextMenu2;
    private ShellMenu.IContextMenu3? _contextMenu3;
    private IntPtr _hMenu;
    private IntPtr _parentFolder;
    private uint _shellItemCount;
    private readonly List<IntPtr> _pidls = new();
    /// <summary>
    /// Actions are only appended, never removed, because an action's index is its command id offset
    /// and the ids already in the menu must stay valid.
    /// </summary>
    private readonly List<Action> _customActions = new();
    private readonly List<IntPtr> _subMenus = new();

    public sealed class SubMenuBuilder
    {
        private readonly ShellMenuSession _session;
        private readonly IntPtr _hMenu;

        internal SubMenuBuilder(ShellMenuSession session, IntPtr hMenu)
        {
            _session = session;
            _hMenu = hMenu;
        }

        public void AddItem(string text, Action action, bool isChecked = false)
        {
            // The id is CustomIdBase plus the action's index in the shared list, so the third
            // custom action anywhere gets 0x7002. Submenu items and top-level items therefore
            // never share an id, and Invoke and Track find the action by subtracting CustomIdBase.
            uint commandId = (uint)(CustomIdBase + _session._customActions.Count);
            _session._customActions.Add(action);
            uint flags = 0;
            if (isChecked) flags |= 0x8; // MF_CHECKED
            ShellMenu.AppendMenuW(_hMenu, flags, (UIntPtr)commandId, text);
        }
    }

    internal ShellMenuSession(IntPtr owner) => _owner = owner;

    /// <summary>Number of real shell items (custom items are counted separately by the caller).</summary>
    public uint ShellItemCount => _shellItemCount;

    /// <summary>
    /// Reads every entry of the native shell menu and resolves each command's
    /// canonical verb string via <c>IContextMenu::GetCommandString(GCS_VERBW)</c>
    /// so the menu can show a glyph for well-known actions — see MenuGlyphs.
    /// </summary>
    public List<ShellMenuEntry> ReadEntries()
    {
        var entries = ShellMenuReader.Read(_hMenu);
        foreach (var e in entries)
        {
            if (e.IsSeparator) continue;
            // The range check alone marks an entry as custom; no other lookup is needed.
            e.IsCustom = e.CommandId >= CustomIdBase;
            e.Verb = GetVerb(e.CommandId);
            e.Glyph = MenuGlyphs.For(e.Verb, e.Text);
        }
        return entries;
    }

    /// <summary>
    /// Canonical verb string for a shell command id, e.g. "copy", "delete",
    /// "rename", "cut", "open", "properties", "paste". Empty for custom items,
    /// separators, or when the handler doesn't report one.
    /// </summary>
    private string GetVerb(uint commandId)
    {
        // Ids 0 and the custom range have no shell verb, so the handler is not asked.
        if (_contextMenu is null || commandId == 0 || commandId >= CustomIdBase)
            return string.Empty;
        try
        {
            // The buffer is zero-filled and larger than the reported size; the
            // result is decoded up to the first NUL.
            byte[] buf = new byte[260 * 2];
            // The shell expects the offset from idCmdFirst, not the menu id: menu id 5 becomes
            // offset 4.
            int hr = _contextMenu.GetCommandString((UIntPtr)(commandId - IdFirst), 4u /* GCS_VERBW */, IntPtr.Zero,
                                                   buf, 255u);
            // A non-zero HRESULT means the handler reports no verb for this command; that is
            // normal, not an error.
            if (hr != 0) return string.Empty;
            var s = System.Text.Encoding.Unicode.GetString(buf);
            int nul = s.IndexOf('\0');
            return nul >= 0 ? s[..nul] : s;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Expands the submenu of an entry returned by ReadEntries and returns the
    /// submenu's items in the same structure. <see cref="Invoke"/> works for
    /// these entries too.
    /// </summary>
    public List<ShellMenuEntry> ExpandSubMenu(ShellMenuEntry entry)
    {
        if (!entry.HasSubMenu) return new List<ShellMenuEntry>();
        // WM_INITMENUPOPUP lets the context-menu handlers fill the submenu
        // (Send to / Open with …) before it is read.
        HandleMenuMessage(0x0117 /* WM_INITMENUPOPUP */, entry.SubMenu, IntPtr.Zero, out _);
        return ShellMenuReader.Read(entry.SubMenu);
    }

    /// <summary>Invokes the shell or custom command behind a menu entry.</summary>
    public void Invoke(ShellMenuEntry entry)
    {
        // Separators and dismissed entries carry id 0 and do nothing.
        if (entry.CommandId == 0) return;
        if (entry.CommandId >= CustomIdBase)
        {
            int idx = (int)entry.CommandId - (int)CustomIdBase;
            // Ids past the registered actions are ignored, not treated as shell commands.
            if (idx >= 0 && idx < _customActions.Count) _customActions[idx]();
            return;
        }
        InvokeShellCommand(entry.CommandId);
    }

    /// <summary>
    /// Builds the session. <paramref name="menu"/> is expected to be a freshly
    /// created <c>IContextMenu</c>; it is queried for <c>IContextMenu2</c>/<c>IContextMenu3</c>
    /// (required for submenus) and its <c>QueryContextMenu</c> is run on a
    /// session-owned native popup.
    /// </summary>
    internal void Initialize(ShellMenu.IContextMenu menu, IEnumerable<IntPtr> pidls, IntPtr parentFolder)
    {
        _contextMenu = menu;
        // Either interface may be missing, and then HandleMenuMessage returns false.
        _contextMenu2 = menu as ShellMenu.IContextMenu2;
        _contextMenu3 = menu as ShellMenu.IContextMenu3;
        _pidls.AddRange(pidls);
        _parentFolder = parentFolder;

        _hMenu = ShellMenu.CreatePopupMenu();
        // Shell commands receive ids IdFirst..IdLast, and CMF_EXPLORE asks for the same items
        // Explorer shows.
        int last = _contextMenu.QueryContextMenu(_hMenu, 0, IdFirst, IdLast, 4u /* CMF_EXPLORE */);
        // HRESULT on failure is negative; the low word carries the command count.
        _shellItemCount = (uint)((last >= 0) ? (last & 0xFFFF) : 0);
    }

    /// <summary>
    /// Appends a custom item to the native shell menu. Custom items live past
    /// the shell's command range and dispatch independently of the shell
    /// commands.
    /// </summary>
    public void AddItem(string text, Action action, int position = -1, bool isChecked = false, bool enabled = true)
    {
        uint commandId = (uint)(CustomIdBase + _customActions.Count);
        _customActions.Add(action);
        uint flags = 0;
        // Without MF_BYPOSITION the position is a command id, and -1 (0xFFFFFFFF) appends the item
        // at the end.
        if (position >= 0) flags |= 0x400; // MF_BYPOSITION
        if (isChecked) flags |= 0x8;       // MF_CHECKED
        if (!enabled) flags |= 0x1;        // MF_GRAYED
        // A negative position becomes 0xFFFFFFFF, which appends the item.
        ShellMenu.InsertMenuW(_hMenu, (uint)(position >= 0 ? position : -1), flags, (UIntPtr)commandId, text);
    }

    /// <summary>
    /// Inserts a separator. Native separators are plain menu items without a
    /// command (id 0).
    /// </summary>
    public void AddSeparator(int position = -1)
    {
        uint flags = 0x800u; // MF_SEPARATOR
        if (position >= 0) flags |= 0x400;
        ShellMenu.InsertMenuW(_hMenu, (uint)(position >= 0 ? position : -1), flags,
                              UIntPtr.Zero, null);
    }

    /// <summary>Appends a submenu to the native shell menu.</summary>
    public SubMenuBuilder AddSubMenu(string text, int position = -1)
    {
        IntPtr hSubMenu = ShellMenu.CreatePopupMenu();
        // The handle is tracked so Dispose can destroy it.
        _subMenus.Add(hSubMenu);
        uint flags = 0x10; // MF_POPUP
        if (position >= 0) flags |= 0x400;
        // With MF_POPUP the id argument carries the submenu handle instead of a command id.
        ShellMenu.InsertMenuW(_hMenu, (uint)(position >= 0 ? position : -1), flags, (UIntPtr)hSubMenu, text);
        return new SubMenuBuilder(this, hSubMenu);
    }

    /// <summary>Shows the popup anchored at the given screen coordinates. Blocks until dismissed.</summary>
    public void Track(int screenX, int screenY)
    {
        if (_hMenu == IntPtr.Zero) return;
        // Required for the popup to dismiss when the user clicks elsewhere.
        Native.SetForegroundWindow(_owner);
        int chosen = ShellMenu.TrackPopupMenuEx(
            _hMenu,
            Native.TPM_LEFTALIGN | Native.TPM_TOPALIGN | Native.TPM_RETURNCMD | Native.TPM_RIGHTBUTTON,
            screenX,
            screenY,
            _owner,
            IntPtr.Zero);
        // Posting WM_NULL after TrackPopupMenuEx makes the menu close properly when the user
        // clicks elsewhere or switches tasks.
        Native.PostMessage(_owner, Native.WM_NULL, IntPtr.Zero, IntPtr.Zero);

        // With TPM_RETURNCMD, 0 means the popup was dismissed without a choice.
        if (chosen == 0) return;
        if (chosen >= CustomIdBase)
        {
            // An index outside the list runs nothing instead of throwing.
            int idx = chosen - (int)CustomIdBase;
            if (idx >= 0 && idx < _customActions.Count) _customActions[idx]();
            return;
        }

        InvokeShellCommand((uint)chosen);
    }

    /// <summary>
    /// Invokes a shell item command through IContextMenu::InvokeCommand.
    /// </summary>
    private void InvokeShellCommand(uint command)
    {
        if (_contextMenu is null) return;
        var info = new ShellMenu.CMINVOKECOMMANDINFO
        {
            cbSize = Marshal.SizeOf<ShellMenu.CMINVOKECOMMANDINFO>(),
            hwnd = _owner,
            // lpVerb is MAKEINTRESOURCE(idCmd - idCmdFirst).
            lpVerb = (IntPtr)((int)command - (int)IdFirst),
            nShow = Native.SW_SHOWNORMAL,
        };
        try
        {
            _contextMenu.InvokeCommand(ref info);
        }
        catch
        {
            // Shell commands can fail for a variety of reasons (readonly,
            // auth, network, etc.). Swallow so a single failed command
            // doesn't take down the application.
        }
    }

    /// <summary>
    /// Routes a window message to the shell context-menu handlers of the current
    /// popup. The owner window forwards these from its owner-draw and
    /// initialization messages so submenus work.
    /// Returns true when a shell handler consumed the message.
    /// </summary>
    internal bool HandleMenuMessage(int msg, IntPtr wParam, IntPtr lParam, out IntPtr result)
    {
        result = IntPtr.Zero;
        try
        {
            if (_contextMenu3 is not null)
                return _contextMenu3.HandleMenuMsg2(msg, wParam, lParam, out result) == 0;
            if (_contextMenu2 is not null)
                return _contextMenu2.HandleMenuMsg(msg, wParam, lParam) == 0;
        }
        catch
        {
            // A misbehaving context-menu handler must not take the owner window down.
        }
        return false;
    }

    public void Dispose()
    {
        // Destroy the submenus we created, then the root menu.
        foreach (var subMenu in _subMenus) ShellMenu.DestroyMenu(subMenu);
        _subMenus.Clear();
        if (_hMenu != IntPtr.Zero)
        {
            ShellMenu.DestroyMenu(_hMenu);
            _hMenu = IntPtr.Zero;
        }

        if (_contextMenu is not null)
        {
            // The context menu is released before the PIDLs are freed, because the handler refers
            // to those PIDLs while it is alive.
            Marshal.ReleaseComObject(_contextMenu);
            _contextMenu = null;
            _contextMenu2 = null;
            _contextMenu3 = null;
        }

        // Free the child PIDLs and release the parent folder's interface pointer.
        foreach (var p in _pidls) Marshal.FreeCoTaskMem(p);
        _pidls.Clear();
        if (_parentFolder != IntPtr.Zero)
        {
            // Marshal.Release drops this session's reference to the parent folder's interface
            // pointer.
            Marshal.Release(_parentFolder);
            _parentFolder = IntPtr.Zero;
        }
    }
}
