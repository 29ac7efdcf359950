/*
 * Shows a shell context menu as a chain of borderless popup windows: a root built from a session's
 * entries and child windows opened for submenu rows, each placed beside its anchor and clamped to
 * the monitor's work area. MenuRow wraps one ShellMenuEntry and turns its flags into the
 * visibility, brush and weight values the row template binds to; only IsHighlighted raises change
 * notifications. Hover after a short delay, click and Enter open submenus through the shared
 * session, while picking a leaf item closes the whole chain from its root and then runs the entry
 * on the dispatcher. A static list of open menus lets deactivation decide whether focus has left
 * every menu before dismissing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DesktopGroups.Interop;

namespace DesktopGroups.Views;

/// <summary>Single row of the glass menu.</summary>
public sealed class MenuRow : INotifyPropertyChanged
{
    public required ShellMenuEntry Entry { get; init; }
    public string Text => Entry.Text;
    public string Shortcut => Entry.Shortcut;
    public string Glyph => Entry.Glyph;
    /// <summary>
    /// A checked entry shows its check mark in place of its icon, so the icon is withheld.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? Icon => Entry.IsChecked ? null : Entry.Icon;
    public bool IsSeparator => Entry.IsSeparator;
    public bool IsEnabled => Entry.IsEnabled;
    public bool HasSubMenu => Entry.HasSubMenu;
    public Visibility SeparatorVisibility => Entry.IsSeparator ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ItemVisibility => Entry.IsSeparator ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SubMenuVisibility => Entry.HasSubMenu ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CheckVisibility => Entry.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The glyph shows only when the row has neither a check mark nor an icon and the glyph text is
    /// non-empty.
    /// </summary>
    public Visibility GlyphVisibility => !Entry.IsChecked && Entry.Icon is null && Entry.Glyph.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShortcutVisibility => Entry.Shortcut.Length > 0 && !Entry.HasSubMenu ? Visibility.Visible : Visibility.Collapsed;
    public Brush Foreground => Entry.IsEnabled ? new SolidColorBrush(Color.FromRgb(243, 243, 243)) : new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
    public FontWeight FontWeight => Entry.IsDefault ? FontWeights.SemiBold : FontWeights.Normal;

    private bool _isHighlighted;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set { if (_isHighlighted == value) return; _isHighlighted = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlighted))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class GlassMenuWindow : Window
{
    /// <summary>
    /// Holds every menu currently open, root and children alike, so OnDeactivated can tell whether
    /// focus only moved between menus.
    /// </summary>
    private static readonly List<GlassMenuWindow> Chain = new();

    private readonly ShellMenuSession _session;
    private readonly GlassMenuWindow? _parentMenu;
    private readonly Point _anchor;
    private readonly double _dpiScale;
    private readonly ObservableCollection<MenuRow> _rows = new();

    private GlassMenuWindow? _childMenu;
    /// <summary>
    /// Holds the row whose submenu is open or pending, so hovering or clicking that row again
    /// doesn't close and reopen its child.
    /// </summary>
    private MenuRow? _pendingSubMenuRow;
    private DispatcherTimer? _hoverTimer;
    /// <summary>
    /// Set once closing starts, so CloseSilently runs only once and a queued deactivation check
    /// does nothing.
    /// </summary>
    private bool _closing;

    internal const string ShowAllVerb = "__showall__";

    public event System.Action? ShowAllRequested;
    public bool SwitchingToAdvanced { get; private set; }

    // ---- root construction ---------------------------------------------
    /// <param name="compact">hotkey mini menu – curated common verbs only</param>
    public GlassMenuWindow(
        ShellMenuSession session,
        IReadOnlyList<ShellMenuEntry> entries,
        Point anchorScreenPx,
        double dpiScale,
        GlassMenuWindow? parentMenu = null,
        bool compact = false)
    {
        _session = session;
        _parentMenu = parentMenu;
        _anchor = anchorScreenPx;
        _dpiScale = dpiScale > 0 ? dpiScale : 1.0;

        InitializeComponent();

        if (compact)
        {
            // Compact mode shows the curated quick actions in a separate host, kept out of _rows,
            // so arrow-key navigation walks only the main list.
            var quick = MenuPresets.QuickActions(entries).Select(e => new MenuRow { Entry = e }).ToList();
            if (quick.Count > 0)
            {
                QuickHost.ItemsSource = quick;
                QuickHost.Visibility = System.Windows.Visibility.Visible;
            }
            entries = BuildCompact(entries);
        }

        // Starting as true drops leading separators, and the flag also collapses runs of
        // separators; with the trailing trim below, [sep, A, sep, sep, B, sep] becomes [A, sep,
        // B].
        var previousWasSeparator = true;
        foreach (var entry in entries)
        {
            if (entry.IsSeparator)
            {
                if (previousWasSeparator) continue;
                previousWasSeparator = true;
            }
            else previousWasSeparator = false;

            _rows.Add(new MenuRow { Entry = entry });
        }
        while (_rows.Count > 0 && _rows[^1].IsSeparator) _rows.RemoveAt(_rows.Count - 1);

        ItemsHost.ItemsSource = _rows;
        Chain.Add(this);

        // This is a provisional position in DIPs; PlaceOnScreen corrects it once the size is
        // known.
        Left = _anchor.X / _dpiScale;
        Top = _anchor.Y / _dpiScale;
    }

    private static List<ShellMenuEntry> BuildCompact(IReadOnlyList<ShellMenuEntry> entries)
    {
        var result = MenuPresets.Compact(entries);
        // The separator is added only when curated entries exist, so an empty curated list leaves
        // the show-more row on its own.
        if (result.Count > 0) result.Add(new ShellMenuEntry { IsSeparator = true });
        result.Add(new ShellMenuEntry { Text = Services.L.T("menu.showMore"), Shortcut = "Shift+F10", Verb = ShowAllVerb, Glyph = "\uE8A7" });
        return result;
    }

    public bool IsEmpty => _rows.Count == 0;

    /// Fires when the whole chain is dismissed (click outside, Esc, or after an item was picked).
    public event System.Action? Dismissed;

    // ---- WPF lifecycle ---------------------------------------------------
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // Popup that doesn't show up in Alt+Tab.
        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64() | Native.WS_EX_TOOLWINDOW;
        // The native call writes back the existing styles with WS_EX_TOOLWINDOW OR-ed in.
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));

        // Real glass (acrylic) on Windows 11.
        if (!Acrylic.ApplySystemBackdrop(this, 0xA0262424u, true))
        {
            Root.Background = new SolidColorBrush(Color.FromArgb(245, 44, 44, 46));
            Root.CornerRadius = new CornerRadius(8);
            // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND
            int corner = 2;
            Native.DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
        }

        // Root sizes naturally from its (capped) items panel; clamp to the monitor work area.
        Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with unbounded space gives the content's natural size before the first render,
        // so the window is already positioned here.
        PlaceOnScreen(Root.DesiredSize.Width, Root.DesiredSize.Height);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Placement is repeated with the rendered size, which can differ from the measured one.
        PlaceOnScreen(ActualWidth, ActualHeight);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110));
        Root.BeginAnimation(OpacityProperty, fadeIn);
    }

    private void PlaceOnScreen(double width, double height)
    {
        // The working area comes in physical pixels and is converted to DIPs the same way as the
        // anchor.
        var work = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)_anchor.X, (int)_anchor.Y)).WorkingArea;
        var left = work.X / _dpiScale;
        var top = work.Y / _dpiScale;
        var right = (work.X + work.Width) / _dpiScale;
        var bottom = (work.Y + work.Height) / _dpiScale;

        var x = _anchor.X / _dpiScale;
        var y = _anchor.Y / _dpiScale;

        // When the menu would overflow the right edge, a submenu flips to the left of its parent
        // and a root is pushed back against the edge; an anchor of 1800 px at scale 1.5 is 1200
        // DIPs, so a 300-wide root with right edge 1280 moves to 980.
        if (x + width > right)
            x = _parentMenu != null ? x - width - _parentMenu.ActualWidth : right - width;
        if (y + height > bottom) y = Math.Max(top, bottom - height);

        // The final clamps keep the top-left corner inside the work area even when the menu is
        // larger than it.
        Left = Math.Max(left, x);
        Top = Math.Max(top, y);
    }

    // ---- interaction ------------------------------------------------------
    private void OnItemEnter(object sender, MouseEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MenuRow row) return;
        // Only the hovered row stays highlighted.
        foreach (var r in _rows) r.IsHighlighted = ReferenceEquals(r, row);

        // Moving to a different row closes an open submenu, while staying on its own row keeps it
        // open.
        if (_childMenu != null && !ReferenceEquals(_pendingSubMenuRow, row)) CloseChild();
        _hoverTimer?.Stop();
        if (!row.HasSubMenu || !row.IsEnabled) return;

        _pendingSubMenuRow = row;
        // A fresh 220 ms timer starts for each enabled submenu row entered, and the previous one
        // was stopped above, so only the last hovered row opens.
        _hoverTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _hoverTimer.Tick += (_, _) => { _hoverTimer?.Stop(); OpenSubMenu(row, sender as FrameworkElement); };
        _hoverTimer.Start();
    }

    private void OnQuickEnter(object sender, MouseEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MenuRow row) return;
        // Highlighting a quick action clears the main list's highlight, so only one row looks
        // selected across both hosts.
        foreach (var r in _rows) r.IsHighlighted = false;
        if (QuickHost.ItemsSource is IEnumerable<MenuRow> quick)
            foreach (var q in quick) q.IsHighlighted = ReferenceEquals(q, row);
    }

    private void OnItemClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MenuRow row || !row.IsEnabled) return;

        // Show-more closes this menu through CloseSilently, which raises no Dismissed; the owner
        // learns the cause from ShowAllRequested and SwitchingToAdvanced.
        if (row.Entry.Verb == ShowAllVerb)
        {
            SwitchingToAdvanced = true;
            ShowAllRequested?.Invoke();
            CloseSilently();
            return;
        }

        if (row.HasSubMenu)
        {
            OpenSubMenu(row, sender as FrameworkElement);
            return;
        }

        // A leaf item closes the chain first, and the entry runs afterwards on the dispatcher.
        DismissChain(() => _session.Invoke(row.Entry));
    }

    private void OpenSubMenu(MenuRow row, FrameworkElement? source)
    {
        // Nothing happens if this row's submenu is already showing, as when a click follows the
        // hover timer firing.
        if (_childMenu != null && ReferenceEquals(_pendingSubMenuRow, row)) return;
        CloseChild();

        var items = _session.ExpandSubMenu(row.Entry);
        if (items.Count == 0) return;

        // Without a source row, as with keyboard Enter, the child anchors at this window's
        // top-right corner, multiplied back to pixels because the constructor divides anchors by
        // the scale.
        var anchor = source is null
            ? new Point((Left + ActualWidth) * _dpiScale, Top * _dpiScale) // pixels, as PointToScreen gives
            : source.PointToScreen(new Point(source.ActualWidth - 6, -4)); // top-right of the row

        _pendingSubMenuRow = row;
        _childMenu = new GlassMenuWindow(_session, items, anchor, _dpiScale, parentMenu: this);
        // Forwarding Dismissed up the chain means a pick made in any submenu reaches subscribers
        // of the root's Dismissed.
        _childMenu.Dismissed += () => Dismissed?.Invoke();
        _childMenu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_childMenu, null)) return;
            _childMenu = null;
        };
        _childMenu.Show();
    }

    private void CloseChild()
    {
        _pendingSubMenuRow = null;
        // The field is cleared before closing, so the child's Closed handler finds no child to
        // reset.
        var child = _childMenu;
        _childMenu = null;
        child?.CloseSilently();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        switch (e.Key)
        {
            case Key.Escape:
                // Escape on the root dismisses everything, while on a submenu it closes only that
                // level and returns focus to the parent.
                if (_parentMenu == null) DismissChain();
                else { _parentMenu.CloseChild(); _parentMenu.Activate(); }
                e.Handled = true;
                break;
            case Key.Down: MoveSelection(1); e.Handled = true; break;
            case Key.Up: MoveSelection(-1); e.Handled = true; break;
            case Key.Enter:
                // Enter acts only on a highlighted enabled row; with nothing highlighted the key
                // is swallowed with no effect.
                if (_rows.FirstOrDefault(r => r.IsHighlighted) is { IsEnabled: true } current)
                {
                    if (current.HasSubMenu) OpenSubMenu(current, null);
                    else DismissChain(() => _session.Invoke(current.Entry));
                }
                e.Handled = true;
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        // Separators and disabled rows are skipped.
        var selectable = _rows.Where(r => !r.IsSeparator && r.IsEnabled).ToList();
        if (selectable.Count == 0) return;

        var index = selectable.FindIndex(r => r.IsHighlighted);
        // With no highlight, Down picks the first selectable row and Up the last; otherwise the
        // index wraps, so index 2 of 3 plus 1 gives 0 and index 0 minus 1 gives 2.
        var next = index < 0 ? (delta > 0 ? 0 : selectable.Count - 1) : (index + delta + selectable.Count) % selectable.Count;

        foreach (var r in _rows) r.IsHighlighted = false;
        selectable[next].IsHighlighted = true;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Deactivation can be transient while the child hands focus over – re-check once settled.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (_closing) return;
            // If any menu in the chain is active, focus only moved within the chain.
            if (Chain.Any(w => w.IsActive)) return;
            DismissChain();
        }), DispatcherPriority.Background);
    }

    private void DismissChain(System.Action? afterClose = null)
    {
        // walk up to the root, which closes the whole chain
        var root = this;
        while (root._parentMenu != null) root = root._parentMenu;
        // Closing the root closes every descendant through CloseSilently's recursion.
        root.CloseSilently();
        Dismissed?.Invoke();

        // The callback is queued at Background priority, so the entry runs after the menu windows
        // have been closed.
        if (afterClose != null)
            Dispatcher.BeginInvoke(afterClose, DispatcherPriority.Background);
    }

    internal void CloseSilently()
    {
        if (_closing) return;
        _closing = true;
        _hoverTimer?.Stop();
        // Descendants close depth-first before this window.
        _childMenu?.CloseSilently();
        _childMenu = null;
        Chain.Remove(this);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // This also removes windows closed other than through CloseSilently, and removing one
        // twice is harmless.
        Chain.Remove(this);
        base.OnClosed(e);
    }
}
