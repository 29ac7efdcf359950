using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopGroups.Interop;
using DesktopGroups.Services;

namespace DesktopGroups.Views;

/// <summary>
/// Shows the shell's own context menu (the same one Explorer shows, with every
/// verb and handler the user has installed) as a glass popup. The native HMENU
/// is never used for display: every entry is read out into managed form.
/// </summary>
public static class ShellContextMenu
{
    /// <param name="customize">Called with the menu session before it is read,
    /// so extra submenu entries can be appended while it is still alive.</param>
    public static void ShowForItems(Window owner, IReadOnlyList<string> paths,
        Point screenPoint, Action<ShellMenuSession>? customize = null, Action? closed = null)
    {
        var hwnd = new WindowInteropHelper(owner).Handle;
        Show(ShellMenu.ForItems(hwnd, paths), owner, hwnd, screenPoint, customize, closed);
    }

    public static void ShowForFolderBackground(Window owner, string folder, Point screenPoint,
        Action<ShellMenuSession>? customize = null, Action? closed = null)
    {
        var hwnd = new WindowInteropHelper(owner).Handle;
        Show(ShellMenu.ForFolderBackground(hwnd, folder), owner, hwnd, screenPoint,
            customize, closed);
    }

    static void Show(ShellMenuSession? session, Window owner, nint hwnd, Point screenPoint,
        Action<ShellMenuSession>? customize, Action? closed)
    {
        // With no menu the caller is still notified so its own cleanup runs.
        if (session is null) { closed?.Invoke(); return; }
        customize?.Invoke(session);
        var entries = session.ReadEntries();
        // An empty read leaves nothing to show, so the session is released here instead of through
        // Finish.
        if (entries.Count == 0) { session.Dispose(); closed?.Invoke(); return; }

        var dpi = VisualTreeHelper.GetDpi(owner).DpiScaleX;
        var finished = false;
        void Finish() // the session is released and the caller notified exactly once
        {
            if (finished) return;
            finished = true;
            // Deferred to context idle so a command chosen in the popup runs before the session
            // behind it is disposed.
            owner.Dispatcher.BeginInvoke(() => { session.Dispose(); closed?.Invoke(); },
                DispatcherPriority.ContextIdle);
        }

        void ShowMenu(bool compact)
        {
            var menu = new GlassMenuWindow(session, entries, screenPoint, dpi, compact: compact);
            // A popup that filters every entry away ends the session at once rather than showing
            // an empty window.
            if (menu.IsEmpty) { Finish(); return; }
            // The full menu reuses the same session and entries; each new window wires Finish
            // again, which the guard keeps to one call.
            menu.ShowAllRequested += () => ShowMenu(false);
            menu.Dismissed += Finish;
            // Closing to switch to the full menu does not end the session.
            menu.Closed += (_, _) => { if (!menu.SwitchingToAdvanced) Finish(); };
            // The owner is brought to the foreground first so the popup can take activation.
            Native.SetForegroundWindow(hwnd);
            menu.Show();
            menu.Activate();
        }

        ShowMenu(compact: true);
    }

}
