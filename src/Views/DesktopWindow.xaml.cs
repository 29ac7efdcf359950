using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopGroups.Interop;
using DesktopGroups.Models;
using DesktopGroups.Services;
using Forms = System.Windows.Forms;

namespace DesktopGroups.Views;

/// <summary>
/// The icon layer covering the whole working area. It is an ordinary window so that
/// it owns real input; <see cref="DesktopHost"/> then demotes it to the desktop layer,
/// obtaining the empty areas as hit-test targets without writing on top of the
/// actual <c>explorer.exe</c> desktop.
/// </summary>
public partial class DesktopWindow : Window
{
    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(DesktopWindow), new PropertyMetadata(116d));

    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(DesktopWindow), new PropertyMetadata(124d));

    public static readonly DependencyProperty IconBoxProperty =
        DependencyProperty.Register(nameof(IconBox), typeof(double), typeof(DesktopWindow), new PropertyMetadata(60d));

    public static readonly DependencyProperty ShowLabelsProperty =
        DependencyProperty.Register(nameof(ShowLabels), typeof(bool), typeof(DesktopWindow), new PropertyMetadata(true));

    internal const double DragThreshold = 6;

    private readonly AppSettings _settings;
    private readonly DesktopService _service;

    private DesktopItem? _pressedItem;
    private Point _pressOrigin, _itemOrigin;
    private bool _dragging;

    private Point _rubberOrigin;
    private bool _rubberBanding;

    private GroupWindow? _openGroup;
    private DispatcherTimer? _layerWatchdog;
    // While true, WM_WINDOWPOSCHANGING is let through: we are the one
    // changing the Z-order on purpose.
    private bool _placingLayer;

    public DesktopWindow(AppSettings settings, DesktopService service)
    {
        _settings = settings;
        _service = service;

        InitializeComponent();

        IconsHost.ItemsSource = _service.Items;
        _service.Items.CollectionChanged += OnItemsChanged;
        _service.LayoutChanged += () => ApplyPositions();

        // handledEventsToo is true so that keys the TextBox marks as handled, Enter among them,
        // still reach the rename handler.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnRenameKeyDown), true);
        AddHandler(LostKeyboardFocusEvent, new RoutedEventHandler(OnRenameLostFocus), true);
    }

    public double IconBox { get => (double)GetValue(IconBoxProperty); set => SetValue(IconBoxProperty, value); }

    public double TileWidth { get => (double)GetValue(TileWidthProperty); set => SetValue(TileWidthProperty, value); }

    public double TileHeight { get => (double)GetValue(TileHeightProperty); set => SetValue(TileHeightProperty, value); }

    public bool ShowLabels { get => (bool)GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }

    private double Margin_ => _settings.Margin;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        var hwnd = new WindowInteropHelper(this).Handle;

        // WS_EX_TOOLWINDOW: does not show up in alt+tab nor in the taskbar.
        // WS_EX_APPWINDOW is cleared so the taskbar does not force a button.
        // We do NOT add WS_EX_NOACTIVATE: unlike a widget, we need the icon
        // layer to be able to take input when the mouse reaches an empty area.
        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        ex |= Native.WS_EX_TOOLWINDOW;
        ex &= ~0x40000L;
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));

        PlaceInDesktopLayer(hwnd);

        // Fit to the working area only once the HWND exists: doing it from
        // Loaded used to fail silently and leave this layer tiny in a corner.
        FitToWorkArea();

        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);

        StartLayerWatchdog(hwnd);
    }

    /// <summary>
    /// Periodically checks that this window is still in the desktop layer
    /// and puts it back there if it is not.
    /// </summary>
    private void StartLayerWatchdog(IntPtr hwnd)
    {
        // The watchdog checks every 400 ms whether the window is still in the desktop layer. It
        // stops by itself once the HWND has been destroyed.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        timer.Tick += (_, _) =>
        {
            if (!Native.IsWindow(hwnd))
            {
                timer.Stop();
                return;
            }
            if (!DesktopHost.IsInDesktopLayer(hwnd))
                PlaceInDesktopLayer(hwnd);
        };
        timer.Start();
        _layerWatchdog = timer;
    }

    private void PlaceInDesktopLayer(IntPtr hwnd)
    {
        // The flag has to be set before SendToDesktopLayer, because the WM_WINDOWPOSCHANGING it
        // causes reaches WndProc during that call. The finally block resets the flag even if the
        // call throws; if it stayed true, every later Z-order change would be let through.
        _placingLayer = true;
        try
        {
            DesktopHost.SendToDesktopLayer(hwnd);
        }
        finally
        {
            _placingLayer = false;
        }
    }

    /// <summary>
    /// Sizes the window to the primary screen's working area, which is given
    /// in physical pixels as <see cref="Native.SetWindowPos"/> expects, and
    /// then recomputes the metrics.
    /// </summary>
    public void FitToWorkArea()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        var area = Forms.Screen.PrimaryScreen?.WorkingArea;
        if (area is not { } r)
            return;

        Native.SetWindowPos(hwnd, IntPtr.Zero, r.X, r.Y, r.Width, r.Height,
            Native.SWP_NOACTIVATE | Native.SWP_NOZORDER);

        UpdateMetrics();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Z-order changes requested by anyone else are cancelled; only our
        // own placement in the desktop layer is let through.
        if (msg == Native.WM_WINDOWPOSCHANGING && !_placingLayer)
        {
            var pos = Marshal.PtrToStructure<Native.WINDOWPOS>(lParam);
            if ((pos.flags & Native.SWP_NOZORDER) == 0)
            {
                pos.flags |= Native.SWP_NOZORDER;
                Marshal.StructureToPtr(pos, lParam, false);
            }
            return IntPtr.Zero;
        }

        // Resolution change, monitor attach/detach or layout change -> new bounds.
        if (msg is Native.WM_DISPLAYCHANGE or Native.WM_DPICHANGED or Native.WM_SETTINGCHANGE)
        {
            // Fitting is deferred so the message handler returns first. Each of these messages
            // queues its own refit, and repeated refits only reapply the same bounds.
            Dispatcher.BeginInvoke(new Action(FitToWorkArea), DispatcherPriority.Background);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Recomputes the icon box and tile sizes from the settings and how many
    /// rows fit in the working area height.
    /// </summary>
    public void UpdateMetrics(bool reflow = true)
    {
        // The size applies on the spot, without needing to sign in again.
        _settings.FollowSystemIconSizeIfChanged();

        // IconSize 0 or less means following the system icon size. The result is clamped to
        // 24..256, so 300 becomes 256.
        IconBox = Math.Clamp(_settings.IconSize > 0 ? _settings.IconSize : AppSettings.SystemIconSize(), 24, 256);

        // With IconBox 60 a tile is 94 wide, and 112 high with labels or 74 without.
        TileWidth = IconBox + 34;
        TileHeight = IconBox + (_settings.ShowLabels ? 52 : 14);
        ShowLabels = _settings.ShowLabels;

        // A working area 1040 high with margin 10 leaves 1020, and 1020 / 112 gives 9 rows. The
        // Max calls keep at least one row even when the margins exceed the height.
        var height = Math.Max(TileHeight, WorkAreaHeight() - 2 * Margin_);
        _service.RowCapacity = Math.Max(1, (int)(height / TileHeight));

        if (reflow)
            ReflowOutOfBounds();

        ApplyPositions();
    }

    private double WorkAreaHeight()
    {
        // The Window hasn't finished arranging yet, so we read the monitor
        // directly (physical pixels) and go back to logical units.
        try
        {
            var area = Forms.Screen.PrimaryScreen?.WorkingArea;
            // The WorkingArea height is in physical pixels: 1560 px at a DPI scale of 1.5 is 1040
            // logical units.
            var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleY;
            if (area is { } r && dpiScale > 0)
                return r.Height / dpiScale;
        }
        catch
        {
        }

        // When no screen or DPI is available, the arranged height is used, or 900 if nothing has
        // been arranged yet.
        return ActualHeight > 0 ? ActualHeight : 900;
    }

    /// <summary>
    /// Items beyond the row capacity (for instance, those stored in a lower
    /// row when the user had a taller layout) are reflowed into free cells,
    /// and the new place is saved.
    /// </summary>
    private void ReflowOutOfBounds()
    {
        var rows = Math.Max(1, _service.RowCapacity);

        var misplaced = _service.Items.Where(i => i.Row >= rows).ToList();
        if (misplaced.Count == 0)
            return;

        // Only cells inside the row capacity count as taken. Each reflowed item is added to the
        // set, so two misplaced items never share a cell.
        var occupied = _service.Items.Where(i => i.Row < rows).Select(i => (i.Column, i.Row)).ToHashSet();

        foreach (var item in misplaced)
        {
            int c = 0, row = 0;
            // Cells are filled column by column from (0,0). Columns have no upper bound, so the
            // search always finds a free cell.
            while (occupied.Contains((c, row)))
            {
                if (++row >= rows)
                {
                    row = 0;
                    c++;
                }
            }

            item.Column = c;
            item.Row = row;
            occupied.Add((c, row));
            _settings.SetPosition(item.Path, c, row);
        }
    }

    private void ApplyPositions()
    {
        foreach (var item in _service.Items)
        {
            // An item being dragged is positioned by the mouse, so it is left where it is.
            if (item.IsDragging)
                continue;
            item.X = Margin_ + item.Column * TileWidth;
            item.Y = Margin_ + item.Row * TileHeight;
        }
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => ApplyPositions();

    #region Mouse

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);

        // A click inside the rename box is left to the box, to place the caret or select text;
        // a click anywhere else commits the rename.
        if (_renaming is not null && Keyboard.FocusedElement is TextBox { IsMouseOver: true })
            return;

        CommitRenameIfAny();

        var point = e.GetPosition(Root);
        var item = HitTestItem(e.OriginalSource as DependencyObject);

        if (item is null)
        {
            // Click on an empty area: start a rubber-band selection.
            ClearSelection();
            _rubberBanding = true;
            _rubberOrigin = point;
            Root.CaptureMouse();
            Focus();
            return;
        }

        if (e.ClickCount == 2)
        {
            Activate(item);
            e.Handled = true;
            return;
        }

        var adding = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (!adding && !item.IsSelected)
            ClearSelection();
        // With Ctrl held the click toggles the item; without it the item becomes selected, and any
        // other selection is dropped only if this item was not already selected.
        item.IsSelected = adding ? !item.IsSelected : true;

        _pressedItem = item;
        _pressOrigin = point;
        _itemOrigin = new Point(item.X, item.Y);
        Root.CaptureMouse();
        Focus();
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        var point = e.GetPosition(Root);

        if (_rubberBanding)
        {
            UpdateRubberBand(point);
            return;
        }

        if (_pressedItem is null)
            return;

        var delta = point - _pressOrigin;
        if (!_dragging)
        {
            // The press stays a click until the pointer moves 6 or more units along either axis.
            if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
                return;
            _dragging = true;
            _pressedItem.IsDragging = true;
        }

        _pressedItem.X = _itemOrigin.X + delta.X;
        _pressedItem.Y = _itemOrigin.Y + delta.Y;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Capture is released before branching so that every exit path lets go of the mouse.
        Root.ReleaseMouseCapture();

        if (_rubberBanding)
        {
            _rubberBanding = false;
            SelectionBox.Visibility = Visibility.Collapsed;
            return;
        }

        var item = _pressedItem;
        _pressedItem = null;

        if (item is null)
            return;

        if (!_dragging)
        {
            // A click without dragging opens the item only when
            // single-click opening is enabled.
            if (_settings.SingleClickOpen)
                Activate(item);
            return;
        }

        _dragging = false;
        item.IsDragging = false;

        DropAt(item, e.GetPosition(Root));
    }

    private void UpdateRubberBand(Point current)
    {
        var x = Math.Min(_rubberOrigin.X, current.X);
        var y = Math.Min(_rubberOrigin.Y, current.Y);
        var w = Math.Abs(current.X - _rubberOrigin.X);
        var h = Math.Abs(current.Y - _rubberOrigin.Y);

        SelectionBox.Margin = new Thickness(x, y, 0, 0);
        SelectionBox.Width = w;
        SelectionBox.Height = h;
        SelectionBox.Visibility = w > 3 || h > 3 ? Visibility.Visible : Visibility.Collapsed;

        var rect = new Rect(x, y, w, h);
        foreach (var item in _service.Items)
            item.IsSelected = rect.IntersectsWith(new Rect(item.X, item.Y, TileWidth, TileHeight));
    }

    /// <summary>
    /// Free cell -> move there. Another icon -> group both (or move into an
    /// existing group).
    /// </summary>
    private void DropAt(DesktopItem item, Point point)
    {
        // The dragged tile's top-left corner is rounded to the nearest cell. For example, X = 10 +
        // 94 × 2.6 gives column 3. Rows are clamped to the capacity, but columns are not.
        var column = Math.Max(0, (int)Math.Round((item.X - Margin_) / TileWidth));
        var row = Math.Max(0, (int)Math.Round((item.Y - Margin_) / TileHeight));
        row = Math.Min(row, Math.Max(0, _service.RowCapacity - 1));

        // The dragged item itself is excluded, so dropping it back onto its own cell is an
        // ordinary move.
        var occupant = _service.Items.FirstOrDefault(i => i != item && i.Column == column && i.Row == row);

        if (occupant is null)
        {
            item.Column = column;
            item.Row = row;
            _settings.SetPosition(item.Path, column, row);
            ApplyPositions();
            return;
        }

        if (occupant.IsGroup)
        {
            // The saved position is removed only when the move returned a new path.
            if (ShellActions.MoveInto(item.Path, occupant.Path) is not null)
                _settings.Positions.Remove(item.Path);
        }
        else
        {
            CreateGroupFrom(item, occupant);
        }

        ApplyPositions();
        _service.Refresh();
    }

    /// <summary>
    /// Creates a folder at the target cell, moves both icons into it and
    /// puts it into rename mode so the user names the group.
    /// </summary>
    private void CreateGroupFrom(DesktopItem dragged, DesktopItem target)
    {
        var folder = ShellActions.CreateUniqueFolder(_service.UserDesktop, L.T("group.newName"));

        // Either move can fail on its own. The folder is removed only when both failed.
        // Directory.Delete without recursion only removes an empty folder, and any error is
        // ignored.
        var movedTarget = ShellActions.MoveInto(target.Path, folder);
        var movedDragged = ShellActions.MoveInto(dragged.Path, folder);

        if (movedTarget is null && movedDragged is null)
        {
            try { Directory.Delete(folder); } catch { }
            return;
        }

        _settings.Positions.Remove(dragged.Path);
        _settings.Positions.Remove(target.Path);
        // The new group takes the target icon's cell. Both old paths lose their saved positions,
        // since those files now sit inside the folder.
        _settings.SetPosition(folder, target.Column, target.Row);

        // This is queued at Background priority so it runs after DropAt has called
        // _service.Refresh. Only then does the new folder show up in Items.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var newGroup = _service.Items.FirstOrDefault(i => i.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (newGroup is not null)
                BeginRename(newGroup);
        }), DispatcherPriority.Background);
    }

    private void Activate(DesktopItem item)
    {
        if (item.IsGroup)
            OpenGroup(item);
        else
            ShellActions.Open(item.Path);
    }

    private void OpenGroup(DesktopItem item)
    {
        // Only one group window is open at a time; opening another closes the current one.
        _openGroup?.Close();

        var center = TileCenterOnScreen(item);
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

        _openGroup = new GroupWindow(item, _settings, _service, center, dpiScale, IconBox);
        // The reference is cleared on close so that a later open or OnClosing does not close a
        // window that is already gone.
        _openGroup.Closed += (_, _) => _openGroup = null;
        _openGroup.Show();
        _openGroup.Activate();
    }

    private Point TileCenterOnScreen(DesktopItem item)
    {
        // The group window has to open next to its own icon, not over the middle
        // of the desktop: this window covers the whole screen, so the reference
        // is the icon's center and not this one's.
        try
        {
            // PointToScreen returns physical screen pixels, which is why the DPI scale is passed
            // to GroupWindow along with this point.
            return Root.PointToScreen(new Point(item.X + TileWidth / 2, item.Y + TileHeight / 2));
        }
        catch
        {
            // Root has no HWND while the window is being torn down: the middle
            // of the window is a reasonable position.
            return new Point(ActualWidth / 2, ActualHeight / 2);
        }
    }

    #endregion

    #region Context menu and keyboard

    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseRightButtonUp(e);
        CommitRenameIfAny();

        var point = e.GetPosition(Root);
        var item = HitTestItem(e.OriginalSource as DependencyObject);
        var screenPoint = PointToScreen(e.GetPosition(this));

        // PendingCell is stored before the menu opens so that anything created from the menu lands
        // in the right-clicked cell.
        _service.PendingCell = CellAt(point);

        if (item is not null)
        {
            if (!item.IsSelected)
                ClearSelection();
            item.IsSelected = true;

            var paths = Selected.Select(i => i.Path).ToArray();
            // If the selection ends up empty, the clicked item alone is used.
            if (paths.Length == 0)
                paths = new[] { item.Path };

            ShellContextMenu.ShowForItems(this, paths, screenPoint,
                session => ContextMenus.AddItemCommands(session, item, () => Activate(item), () => BeginRename(item)),
                closed: () => _service.Refresh());
        }
        else
        {
            ClearSelection();
            ShellContextMenu.ShowForFolderBackground(this, _service.UserDesktop, screenPoint,
                session => ContextMenus.AddDesktopCommands(session, _settings,
                    onSizeChanged: () => UpdateMetrics(),
                    onNewGroup: CreateEmptyGroup,
                    onArrange: () => { _service.ArrangeAll(); ApplyPositions(); },
                    onRefresh: () => { IconService.InvalidateAll(); _service.Refresh(); },
                    onExit: () => Application.Current.Shutdown()),
                closed: () => _service.Refresh());
        }

        e.Handled = true;
    }

    /// <summary>The cell under a point of Root, clamped to the rows that fit.</summary>
    private (int column, int row) CellAt(Point point)
    {
        // Unlike DropAt, this truncates, because a point inside a cell belongs to that cell,
        // whereas DropAt rounds a tile's corner.
        var column = Math.Max(0, (int)((point.X - Margin_) / TileWidth));
        var row = Math.Max(0, (int)((point.Y - Margin_) / TileHeight));
        return (column, Math.Min(row, Math.Max(0, _service.RowCapacity - 1)));
    }

    /// <summary>Empty group created at the right-clicked cell and put into rename mode.</summary>
    private void CreateEmptyGroup()
    {
        var folder = ShellActions.CreateUniqueFolder(_service.UserDesktop, L.T("group.newName"));
        _service.Refresh();

        Dispatcher.BeginInvoke(new Action(() =>
        {
            var created = _service.Items.FirstOrDefault(i => i.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (created is not null)
                BeginRename(created);
        }), DispatcherPriority.Background);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        var target = HitTestItem(e.OriginalSource as DependencyObject);
        var folder = target is { IsGroup: true } ? target.Path : _service.UserDesktop;

        // Dropped on an empty area: the new items go to the cell under the mouse.
        if (target is null)
            _service.PendingCell = CellAt(e.GetPosition(Root));

        foreach (var path in paths)
        {
            // Files already directly inside the target folder are skipped rather than moved onto
            // themselves.
            if (Path.GetDirectoryName(path)?.Equals(folder, StringComparison.OrdinalIgnoreCase) == true)
                continue;
            ShellActions.MoveInto(path, folder);
        }
        _service.Refresh();
        e.Handled = true;
    }

    private void ClearSelection()
    {
        foreach (var item in _service.Items)
            item.IsSelected = false;
    }

    private IEnumerable<DesktopItem> Selected => _service.Items.Where(i => i.IsSelected);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys typed into the rename box are left to the rename handlers.
        if (e.OriginalSource is TextBox)
            return;

        switch (e.Key)
        {
            case Key.F2:
                if (Selected.FirstOrDefault() is { } one)
                    BeginRename(one);
                e.Handled = true;
                break;
            case Key.Delete:
                // The selection is copied first because deleting and refreshing can change Items.
                foreach (var item in Selected.ToList())
                    ShellActions.Delete(item.Path, confirm: true);
                _service.Refresh();
                e.Handled = true;
                break;
            case Key.Escape:
                ClearSelection();
                e.Handled = true;
                break;
            case Key.Enter:
                foreach (var item in Selected.ToList())
                    Activate(item);
                e.Handled = true;
                break;
            case Key.A:
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    foreach (var item in _service.Items)
                        item.IsSelected = true;
                    e.Handled = true;
                }
                break;
            case Key.F5:
                IconService.InvalidateAll();
                _service.Refresh();
                e.Handled = true;
                break;
        }
    }

    #endregion

    #region Rename

    /// <summary>
    /// The TextBox lives in the item's template and only exists while
    /// <see cref="DesktopItem.IsRenaming"/> is true, so it is located once the
    /// container has been generated.
    /// </summary>
    public void BeginRename(DesktopItem item)
    {
        CommitRenameIfAny();

        ClearSelection();
        item.IsSelected = true;
        item.IsRenaming = true;
        _renaming = item;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Loaded priority lets the container be generated and the IsRenaming trigger show the
            // TextBox before it is searched for. If either is still missing, rename mode stays on
            // without focus.
            var container = IconsHost.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            var box = container is null ? null : FindDescendant<TextBox>(container);
            if (box is null)
                return;
            box.Text = item.Name;
            box.Focus();
            box.SelectAll();
        }), DispatcherPriority.Loaded);
    }

    private DesktopItem? _renaming;

    private void OnRenameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is not TextBox box || _renaming is null)
            return;

        if (e.Key == Key.Enter)
        {
            var item = _renaming;
            // _renaming is cleared before IsRenaming goes false. Hiding the TextBox takes its
            // focus away, and OnRenameLostFocus would otherwise apply the same rename a second
            // time.
            _renaming = null;
            item.IsRenaming = false;
            ApplyRename(item, box.Text);
            Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _renaming.IsRenaming = false;
            _renaming = null;
            Focus();
            e.Handled = true;
        }
    }

    private void OnRenameLostFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TextBox box && _renaming is not null)
        {
            var item = _renaming;
            _renaming = null;
            item.IsRenaming = false;
            ApplyRename(item, box.Text);
        }
    }

    private void CommitRenameIfAny()
    {
        if (_renaming is null)
            return;

        // The TextBox is looked up while IsRenaming is still true. Once the flag is cleared the
        // template collapses the box, and the typed text has to be read first.
        var container = IconsHost.ItemContainerGenerator.ContainerFromItem(_renaming) as ContentPresenter;
        var box = container is null ? null : FindDescendant<TextBox>(container);

        var item = _renaming;
        _renaming = null;
        item.IsRenaming = false;

        if (box is not null)
            ApplyRename(item, box.Text);
    }

    private void ApplyRename(DesktopItem item, string newName)
    {
        // Empty, whitespace-only or unchanged names leave the file untouched.
        if (string.IsNullOrWhiteSpace(newName) || newName == item.Name)
            return;

        var renamed = ShellActions.Rename(item.Path, newName);
        if (renamed is null)
            return;

        // The saved grid position follows the file to its new path.
        _settings.RenamePosition(item.Path, renamed);
        _service.Refresh();
    }

    #endregion

    #region Visual tree

    private static DesktopItem? HitTestItem(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement fe && fe.DataContext is DesktopItem item)
                return item;
            // Visual parents are followed for visuals; content elements such as text runs are not
            // visuals, so their logical parent is used instead.
            source = (source is Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }

    internal static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit)
                return hit;
            if (FindDescendant<T>(child) is { } deeper)
                return deeper;
        }
        return null;
    }

    #endregion

    protected override void OnClosing(CancelEventArgs e)
    {
        // The watchdog is stopped first so that it does not push a closing window back into the
        // desktop layer.
        _layerWatchdog?.Stop();
        _openGroup?.Close();
        base.OnClosing(e);
    }
}
