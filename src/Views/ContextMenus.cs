/*
 * Inserts the program's commands into an open shell menu session at explicit positions counted
 * from 0, so they come before the shell's own rows, and ends each block with a separator at the
 * next free position. Each row runs a callback from the caller. The desktop menu's toggles flip an
 * AppSettings value, save it, then ask the caller to redraw or rearrange. Checked marks reflect
 * the settings as they were when the menu was built.
 */
using DesktopGroups.Interop;
using DesktopGroups.Models;
using DesktopGroups.Services;

namespace DesktopGroups.Views;

/// <summary>
/// The program's own commands, put at the top of the shell menu (followed by a separator) while
/// its session is still open, so they are read, shown and invoked like the shell's own rows.
/// </summary>
public static class ContextMenus
{
    /// <summary>
    /// Desktop item menu: open at 0, rename at 1, separator at 2; a group gets the group-open
    /// wording instead.
    /// </summary>
    public static void AddItemCommands(ShellMenuSession session, DesktopItem item, Action open, Action rename)
    {
        session.AddItem(L.T(item.IsGroup ? "item.openGroup" : "item.open"), open, 0);
        session.AddItem(L.T("item.rename"), rename, 1);
        session.AddSeparator(2);
    }

    /// <summary>
    /// Menu for an item shown inside a group; the extract row runs the move callback, and a folder
    /// gets the open-here wording.
    /// </summary>
    public static void AddGroupItemCommands(ShellMenuSession session, DesktopItem item, Action open, Action move, Action rename)
    {
        session.AddItem(L.T(item.IsFolder ? "item.openHere" : "item.open"), open, 0);
        session.AddItem(L.T("item.extract"), move, 1);
        session.AddItem(L.T("item.rename"), rename, 2);
        session.AddSeparator(3);
    }

    public static void AddDesktopCommands(ShellMenuSession session, AppSettings settings,
        Action onSizeChanged, Action onNewGroup, Action onArrange, Action onRefresh, Action onExit)
    {
        // Each top-level row takes the current value and then advances it, so with two submenus
        // and five rows the separator lands at 7.
        var position = 0;

        var view = session.AddSubMenu(L.T("desktop.view"), position++);
        // 0 follows Windows' own icon size.
        foreach (var (key, size) in new[] { ("desktop.iconSystem", 0), ("desktop.iconLarge", 96), ("desktop.iconMedium", 48), ("desktop.iconSmall", 32) })
            view.AddItem(L.T(key), () => { settings.SetIconSize(size); onSizeChanged(); }, settings.IconSize == size);
        view.AddItem(L.T("desktop.showLabels"), () => { settings.ShowLabels = !settings.ShowLabels; settings.Save(); onSizeChanged(); }, settings.ShowLabels);
        view.AddItem(L.T("desktop.singleClick"), () => { settings.SingleClickOpen = !settings.SingleClickOpen; settings.Save(); }, settings.SingleClickOpen);
        view.AddItem(L.T("app.showShellIcons"), () =>
        {
            settings.HideShellIcons = !settings.HideShellIcons;
            settings.Save();
            // Applied straight through DesktopHost rather than through a redraw callback.
            DesktopHost.SetShellIconsVisible(!settings.HideShellIcons);
        }, !settings.HideShellIcons);

        var sort = session.AddSubMenu(L.T("desktop.sort"), position++);
        // The values DesktopService.ArrangeAll sorts by.
        foreach (var (key, by) in new[] { ("desktop.sortName", "name"), ("desktop.sortType", "type"), ("desktop.sortSize", "size"), ("desktop.sortDate", "date") })
            sort.AddItem(L.T(key), () => { settings.SortBy = by; settings.Save(); onArrange(); }, settings.SortBy == by);
        sort.AddItem(L.T("desktop.sortDescending"), () => { settings.SortDescending = !settings.SortDescending; settings.Save(); onArrange(); }, settings.SortDescending);

        session.AddItem(L.T("desktop.arrange"), onArrange, position++);
        session.AddItem(L.T("desktop.refresh"), onRefresh, position++);
        session.AddItem(L.T("desktop.newGroup"), onNewGroup, position++);
        // Read once when the menu is built; the click sets the opposite of this value, so the
        // check mark and the action agree even if the state changes while the menu is open.
        var autoStart = AutoStart.IsEnabled;
        session.AddItem(L.T("app.autoStart"), () => AutoStart.Set(!autoStart), position++, isChecked: autoStart);
        session.AddItem(L.T("app.exit"), onExit, position++);
        session.AddSeparator(position);
    }
}
