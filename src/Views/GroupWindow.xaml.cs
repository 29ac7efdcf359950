/*
 * Shows a group's folder as a card of tiles near the group's desktop point and lets the user
 * browse subfolders, go back, open, drag out, rename and delete items, and browse or restore the
 * recycle bin. The constructor lists the folder synchronously and sizes the card. After the first
 * render, AnimateIn runs and icons load. LoadFolderAsync and LoadRecycleBinAsync both refill the
 * shared _items collection, and each drops its result if _currentFolder or _binMode changed while
 * it was reading. The _busy, _dragging and _menuOpen fields stop OnDeactivated from closing the
 * card. _closing stops finished animations and busy scopes from touching a window that is closing.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using DesktopGroups.Interop;
using DesktopGroups.Models;
using DesktopGroups.Services;
using WpfPoint = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace DesktopGroups.Views;

/// <summary>
/// An expanded group card: the same tiles as the desktop, shown in an acrylic window
/// positioned where the group sits. Icons are full-size and hit tests are explicit,
/// so double-clicking an item opens it.
/// </summary>
public partial class GroupWindow : Window
{
    private readonly AppSettings _settings;
    private readonly DesktopService _service;
    private readonly DesktopItem _group;
    /// <summary>
    /// The group's screen point in pixels. PlaceWindow divides it by _dpiScale to centre the first
    /// placement and passes it unscaled to Screen.FromPoint to pick the monitor.
    /// </summary>
    private readonly WpfPoint _origin;
    private readonly ObservableCollection<DesktopItem> _items = new();
    /// <summary>
    /// Folders left behind when entering a subfolder, most recent on top. The back button and
    /// Backspace pop it, and entering the bin clears it.
    /// </summary>
    private readonly Stack<string> _history = new();
    /// <summary>
    /// The folder whose children _items should hold. LoadFolderAsync sets it before its background
    /// read, so a load that finishes late can see it has been superseded.
    /// </summary>
    private string _currentFolder;
    // The group's own folder. It follows a rename from the title, while _group.Path keeps the old path.
    private string _rootFolder;
    /// <summary>
    /// Set only by CloseAnimated. Animation Completed handlers, ResizeTo, BusyScope and the
    /// deferred deactivate check read it so nothing resizes or reactivates a closing card.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Pixels per device-independent unit for the group's monitor. The constructor replaces zero or
    /// negative values with 1.
    /// </summary>
    private readonly double _dpiScale;
    /// <summary>
    /// False until PlaceWindow first runs. The first placement sets the bounds directly, and every
    /// later one animates.
    /// </summary>
    private bool _placed;

    /// <summary>
    /// The tile sizes are dependency properties so the XAML can bind to them. The constructor
    /// overwrites these defaults from IconBox.
    /// </summary>
    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(GroupWindow), new PropertyMetadata(92d));
    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(GroupWindow), new PropertyMetadata(100d));
    public static readonly DependencyProperty IconBoxProperty =
        DependencyProperty.Register(nameof(IconBox), typeof(double), typeof(GroupWindow), new PropertyMetadata(60d));

    public double TileWidth { get => (double)GetValue(TileWidthProperty); set => SetValue(TileWidthProperty, value); }
    public double TileHeight { get => (double)GetValue(TileHeightProperty); set => SetValue(TileHeightProperty, value); }
    public double IconBox { get => (double)GetValue(IconBoxProperty); set => SetValue(IconBoxProperty, value); }

    /// <summary>
    /// When false, OnDeactivated returns before scheduling any close.
    /// </summary>
    public bool CloseOnDeactivate { get; set; } = true;

    /// <summary>
    /// A non-positive iconBox falls back to settings.IconSize, or 60 if that is not positive,
    /// clamped to 32..160. For example, IconSize 200 gives IconBox 160 and tiles of 194 by 212.
    /// </summary>
    public GroupWindow(DesktopItem group, AppSettings settings, DesktopService service,
                       WpfPoint origin, double dpiScale = 1, double iconBox = 0)
    {
        _group = group;
        _settings = settings;
        _service = service;
        _origin = origin;
        _dpiScale = dpiScale > 0 ? dpiScale : 1;
        _currentFolder = _rootFolder = group.Path;
        InitializeComponent();
        IconBox = iconBox > 0 ? iconBox : Math.Clamp(settings.IconSize > 0 ? settings.IconSize : 60, 32, 160);
        TileWidth = IconBox + 34;
        TileHeight = IconBox + 52;
        ItemsHost.ItemsSource = _items;
        TitleText.Text = group.Name;
        EmptyHint.Text = L.T("group.empty");
        EmptyBinButton.Content = L.T("bin.emptyAction");
        BinButton.ToolTip = L.T("bin.dropHint");
        LoadBinIcon();
        // Registered with handledEventsToo so Enter and Escape typed in a tile's rename box reach
        // OnItemRenameKey even if the box has already handled them.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnItemRenameKey), true);
        // This first listing runs on the UI thread so PlaceWindow can size the card from the real
        // item count before it is shown. Later loads read on a worker thread.
        FillItems(DesktopService.EnumerateChildren(_currentFolder, int.MaxValue));
        PlaceWindow();
    }

    /// <summary>
    /// Runs once the window handle exists, so the extended style and backdrop are in place before
    /// the card first appears.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // A tool window stays out of Alt-Tab and the taskbar.
        long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        // OR-ing keeps every extended style the window already has.
        ex |= Native.WS_EX_TOOLWINDOW;
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));

        // Prefers the system backdrop. If that is unavailable, it falls back to the older acrylic
        // blur and asks DWM (attribute 33, the corner preference) for round corners, value 2.
        if (!Acrylic.ApplySystemBackdrop(this, 0xA0262424, true))
        {
            Acrylic.Apply(this, 0xB0141418);
            int corner = 2;
            Native.DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
        }
    }

    /// <summary>
    /// AnimateIn reads Width, Height, Left and Top as its targets. These already hold PlaceWindow's
    /// values by the first render.
    /// </summary>
    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        AnimateIn();
        await LoadIconsAsync();
    }

    /// <summary>Scales up into place while the content fades in, so opening feels like part
    /// of the desktop rather than a window popping into view.</summary>
    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(170);
        double targetWidth = Width, targetHeight = Height;
        double targetLeft = Left, targetTop = Top;
        // For a 400 by 300 target, the card starts at 352 by 264 with Left shifted by 24 and Top
        // by 18, so it grows about a fixed centre.
        double startWidth = targetWidth * 0.88, startHeight = targetHeight * 0.88;
        Width = startWidth; Height = startHeight;
        Left = targetLeft + (targetWidth - startWidth) / 2;
        Top = targetTop + (targetHeight - startHeight) / 2;

        var grow = new DoubleAnimation(startWidth, targetWidth, duration) { EasingFunction = ease };
        // Only the width animation has a Completed handler. All four animations share one
        // duration, so they end together.
        grow.Completed += (_, _) =>
        {
            // Animations pin WPF properties; clear them so the window can resize freely afterwards.
            if (_closing) return;
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
            BeginAnimation(LeftProperty, null);
            BeginAnimation(TopProperty, null);
            Width = targetWidth; Height = targetHeight;
            Left = targetLeft; Top = targetTop;
        };
        BeginAnimation(WidthProperty, grow);
        BeginAnimation(HeightProperty, new DoubleAnimation(startHeight, targetHeight, duration) { EasingFunction = ease });
        // Left and Top were already moved to the start position above, so these run from the
        // shifted start back to the target.
        BeginAnimation(LeftProperty, new DoubleAnimation(Left, targetLeft, duration) { EasingFunction = ease });
        BeginAnimation(TopProperty, new DoubleAnimation(Top, targetTop, duration) { EasingFunction = ease });
        Shell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)));
    }

    /// <summary>Shrinks and fades out, then closes.</summary>
    public void CloseAnimated()
    {
        // Escape, deactivation and a drag out can all call this, and only the first call has any
        // effect.
        if (_closing) return;
        _closing = true;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var duration = TimeSpan.FromMilliseconds(120);
        // Shrinks to 92 percent about the centre. For example, a 400 wide card ends at 368, and
        // Left moves right by 16.
        double targetWidth = Width * 0.92, targetHeight = Height * 0.92;
        BeginAnimation(WidthProperty, new DoubleAnimation(Width, targetWidth, duration) { EasingFunction = ease });
        BeginAnimation(HeightProperty, new DoubleAnimation(Height, targetHeight, duration) { EasingFunction = ease });
        BeginAnimation(LeftProperty, new DoubleAnimation(Left, Left + (Width - targetWidth) / 2, duration) { EasingFunction = ease });
        BeginAnimation(TopProperty, new DoubleAnimation(Top, Top + (Height - targetHeight) / 2, duration) { EasingFunction = ease });
        var fade = new DoubleAnimation(1, 0, duration);
        // The window closes when the 120 ms opacity fade ends, not when the size animations end.
        fade.Completed += (_, _) => Close();
        Shell.BeginAnimation(OpacityProperty, fade);
    }

    internal string CurrentFolder => _currentFolder;
    internal IEnumerable<DesktopItem> CurrentItems => _items;
    /// <summary>
    /// Fire-and-forget. The returned task is discarded, so callers continue before the folder is
    /// read.
    /// </summary>
    internal void ReloadCurrent() => _ = LoadFolderAsync(_currentFolder);

    #region Content

    /// <summary>
    /// Builds fresh items with no icon, and LoadIconsAsync fills icons in later. A path that is not
    /// an existing directory, including one that vanished, is treated as a file.
    /// </summary>
    private void FillItems(IEnumerable<string> children)
    {
        _items.Clear();
        foreach (var path in children)
        {
            bool folder = Directory.Exists(path);
            _items.Add(new DesktopItem
            {
                Path = path,
                IsFolder = folder,
                Name = DesktopItem.DisplayNameFor(path, folder),
            });
        }
        EmptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resets bin mode and the header before the read so the UI switches at once. Callers push or
    /// pop _history first, because the back button's visibility is taken from it here.
    /// </summary>
    private async Task LoadFolderAsync(string folder)
    {
        _currentFolder = folder;
        _binMode = false;
        BinButton.Visibility = Visibility.Visible;
        EmptyBinButton.Visibility = Visibility.Collapsed;
        RestoreZone.Visibility = Visibility.Collapsed;
        EmptyHint.Text = L.T("group.empty");
        // Only the group's original path shows the group name. Any other folder shows its last
        // path segment.
        TitleText.Text = folder == _group.Path ? _group.Name : Path.GetFileName(folder);
        BackButton.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var children = await Task.Run(() => DesktopService.EnumerateChildren(folder, int.MaxValue));
        // A later folder load or the bin has taken the card over while this folder was read.
        if (_binMode || folder != _currentFolder) return;
        FillItems(children);
        // keepCenter grows or shrinks the card about its current centre instead of jumping back to
        // the group's origin.
        PlaceWindow(keepCenter: true);
        FadeContent();
        await LoadIconsAsync();
    }

    /// <summary>Full-size icons arrive after the layout.</summary>
    private async Task LoadIconsAsync()
    {
        // Iterates a snapshot because each await lets another load clear and refill _items. Items
        // from a superseded load still get icons but are no longer shown. Thumbnails are requested
        // only for files that IconService.WantsThumbnail accepts.
        foreach (var item in _items.ToList())
        {
            item.Icon = await IconService.GetAsync(item.Path, 128, !item.IsFolder && IconService.WantsThumbnail(item.Path));
            // Not awaited, so nested previews fill in while the remaining icons load.
            if (item.IsGroup) _ = LoadNestedPreviewAsync(item);
        }
    }

    private async Task LoadNestedPreviewAsync(DesktopItem item)
    {
        // Asks for at most 4 children, where folder views pass int.MaxValue. Images that come back
        // null are skipped, so a preview can hold fewer than 4.
        var children = await Task.Run(() => DesktopService.EnumerateChildren(item.Path, 4));
        foreach (var child in children)
        {
            var image = await IconService.GetAsync(child, 64, IconService.WantsThumbnail(child));
            if (image != null) item.Preview.Add(image);
        }
    }

    private void PlaceWindow(bool keepCenter = false)
    {
        // An empty folder is sized as one tile. For example, 7 items give 3 columns and 3 rows.
        // With the default 94 by 112 tiles, the card is 3*94+28 = 310 wide and 3*112+66 = 402
        // high.
        int count = Math.Max(_items.Count, 1);
        int columns = count <= 4 ? 2 : count <= 9 ? 3 : count <= 16 ? 4 : count <= 25 ? 5 : 6;
        // Stops small counts from getting extra columns. One item gets 1 column instead of 2.
        columns = Math.Min(columns, count);
        int rows = (int)Math.Ceiling(count / (double)columns);

        double cardWidth = columns * TileWidth + 16 + 12;
        double cardHeight = rows * TileHeight + 52 + 14;
        if (_binMode && _items.Count > 0) cardHeight += 48; // space for the restore zone at the bottom

        // WPF lengths are device-independent; the screen rectangle is in pixels, so
        // convert using the dpi of the monitor the group sits on.
        var s = WinForms.Screen.FromPoint(new System.Drawing.Point((int)_origin.X, (int)_origin.Y)).WorkingArea;
        double sx = s.X / _dpiScale, sy = s.Y / _dpiScale;
        double sw = s.Width / _dpiScale, sh = s.Height / _dpiScale;

        // Keep the window centred where it already is when jumping between folders,
        // so it reads as the same card growing, not a new window appearing at the origin.
        double centerX = keepCenter ? Left + Width / 2 : _origin.X / _dpiScale;
        double centerY = keepCenter ? Top + Height / 2 : _origin.Y / _dpiScale;
        // The card is at least 240 by 180 and at most 90 percent of the working width and 80
        // percent of its height. Left and top then keep an 8 unit margin inside the working area.
        double width = Math.Clamp(cardWidth, 240, sw * 0.9);
        double height = Math.Clamp(cardHeight, 180, sh * 0.8);
        double left = Math.Clamp(centerX - width / 2, sx + 8, sx + sw - width - 8);
        double top = Math.Clamp(centerY - height / 2, sy + 8, sy + sh - height - 8);
        // Animates every placement after the first.
        ResizeTo(width, height, left, top, animate: _placed);
        _placed = true;
    }

    /// <summary>Slides the window to its new center and size instead of jumping there.</summary>
    private void ResizeTo(double width, double height, double left, double top, bool animate)
    {
        // An animated property's value overrides local values, so running animations are removed
        // first. Without this, the direct assignments below would not show.
        BeginAnimation(WidthProperty, null);
        BeginAnimation(HeightProperty, null);
        BeginAnimation(LeftProperty, null);
        BeginAnimation(TopProperty, null);
        if (!animate || _closing)
        {
            Width = width; Height = height; Left = left; Top = top;
            return;
        }
        var duration = TimeSpan.FromMilliseconds(190);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var resize = new DoubleAnimation(Width, width, duration) { EasingFunction = ease };
        resize.Completed += (_, _) =>
        {
            if (_closing) return;
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
            BeginAnimation(LeftProperty, null);
            BeginAnimation(TopProperty, null);
            // Writes the final bounds as local values after clearing the animations, so later
            // resizes and DragMove are not pinned by held animation values.
            Width = width; Height = height; Left = left; Top = top;
        };
        BeginAnimation(WidthProperty, resize);
        BeginAnimation(HeightProperty, new DoubleAnimation(Height, height, duration) { EasingFunction = ease });
        BeginAnimation(LeftProperty, new DoubleAnimation(Left, left, duration) { EasingFunction = ease });
        BeginAnimation(TopProperty, new DoubleAnimation(Top, top, duration) { EasingFunction = ease });
    }

    #endregion

    #region Window chrome

    private void OnHeaderDrag(object? sender, MouseButtonEventArgs e)
    {
        // Only single presses drag, so a double-click is not swallowed by DragMove. Presses that
        // start in the title TextBox are left to editing.
        if (e.ClickCount == 1 && e.OriginalSource is not TextBox)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseAnimated();

    #endregion

    #region Interaction

    private DesktopItem? _pressedItem;
    private WpfPoint _pressOrigin;
    private bool _dragging;

    /// <summary>
    /// The preview event sees presses before the tile controls do. It records the pressed item and
    /// position for drag detection and marks the event handled only when the press opens the item.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // A click inside the rename box is left to the box, to place the caret or select text.
        if (_renamingItem != null && Keyboard.FocusedElement is TextBox { IsMouseOver: true }) return;
        var item = FindItem(e.OriginalSource as DependencyObject);
        if (item == null) return;
        _pressedItem = item;
        _pressOrigin = e.GetPosition(this);

        // Single-click opens only when the setting says so; otherwise the first click selects.
        bool opens = _settings.SingleClickOpen || e.ClickCount == 2;
        if (!opens)
        {
            foreach (var i in _items) i.IsSelected = i == item;
            return;
        }
        e.Handled = true;
        Activate(item);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        // A drag starts once the press moves DragThreshold or more on either axis. _dragging stops
        // a second drag from starting while one is running.
        if (_dragging || _pressedItem == null || e.LeftButton != MouseButtonState.Pressed) return;
        var move = e.GetPosition(this) - _pressOrigin;
        if (Math.Abs(move.X) < DesktopWindow.DragThreshold && Math.Abs(move.Y) < DesktopWindow.DragThreshold) return;
        // In the bin, tiles drag the private bin format toward the restore zone instead of a file
        // drop.
        if (_binMode) { StartBinDrag(_pressedItem); return; }
        StartDrag(_pressedItem);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Clearing the pressed item means a later move needs a fresh press before it can start a
        // drag.
        _pressedItem = null;
    }

    /// <summary>
    /// Drags an item out of the group like dragging it off the desktop: the file is dragged proper and the
    /// window only closes once that drag actually takes the item away. If the item is still there afterwards,
    /// the window reloads and stays open.
    /// </summary>
    private void StartDrag(DesktopItem item)
    {
        // DoDragDrop blocks until the drop or cancel. Its returned effect is ignored, and whether
        // the path still exists afterwards decides the outcome. The GiveFeedback handler moves the
        // ghost on each feedback event, and the finally block removes it even if the drag throws.
        string path = item.Path;
        // Clearing the pressed item stops further mouse moves from restarting the drag.
        _pressedItem = null;
        _dragging = true;

        // A ghost of the item follows the cursor during the drag.
        var preview = new DragPreviewWindow(item.Icon, item.Name, IconBox, _dpiScale);
        preview.FollowCursor();
        preview.Show();
        GiveFeedbackEventHandler feedback = (_, fe) =>
        {
            fe.UseDefaultCursors = true;
            fe.Handled = true;
            preview.FollowCursor();
        };
        GiveFeedback += feedback;
        try
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            DragDrop.DoDragDrop(this, data, DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link);
        }
        catch
        {
            // A failed drag leaves the item where it was.
        }
        finally
        {
            GiveFeedback -= feedback;
            preview.Close();
            _dragging = false;
        }

        // A copy or link leaves the path in place, so the card reloads and stays. A move elsewhere
        // removes the path, and the card closes.
        bool stayed = File.Exists(path) || Directory.Exists(path);
        _service.Refresh();
        if (stayed)
        {
            ReloadCurrent();
            // This is Window.Activate, which takes focus back after the drag. It is not the
            // item-opening overload.
            Activate();
        }
        else
        {
            CloseAnimated();
        }
    }

    #endregion

    #region Recycle bin

    public BitmapSource? BinIconSource { get => (BitmapSource?)GetValue(BinIconSourceProperty); set => SetValue(BinIconSourceProperty, value); }
    public static readonly DependencyProperty BinIconSourceProperty =
        DependencyProperty.Register(nameof(BinIconSource), typeof(BitmapSource), typeof(GroupWindow));

    /// <summary>
    /// Called without await from the constructor and after each bin change, so the glyph updates a
    /// moment later.
    /// </summary>
    private async void LoadBinIcon()
    {
        // The real recycle bin glyph, which changes when the bin has something in it.
        BinIconSource = await IconService.GetAsync(ShellNamespace.RecycleBinPath, 64, false);
    }

    private void OnBinDragEnter(object? sender, DragEventArgs e) => BinButton.Opacity = 0.6;
    private void OnBinDragLeave(object? sender, DragEventArgs e) => BinButton.Opacity = 1;

    private void OnBinDragOver(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are reported as a move.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnBinDrop(object? sender, DragEventArgs e)
    {
        OnBinDragLeave(sender, e);
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // The Busy scope keeps the card open if the delete shows shell UI and takes focus, and it
        // reactivates the card when the scope ends.
        using (Busy())
        {
            foreach (var path in paths) ShellActions.Delete(path);
            ReloadCurrent();
            _service.Refresh();
            LoadBinIcon();
        }
    }

    /// <summary>Opens or closes the group's view of the recycle bin.</summary>
    private async void OnBinClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The bin button toggles: in the bin it returns to the group's root folder, and otherwise
        // it opens the bin.
        if (_binMode) { await LoadFolderAsync(_rootFolder); return; }
        await LoadRecycleBinAsync();
    }

    /// <summary>Shows the recycle bin's contents in the group, with the restore zone at the bottom
    /// as a drop target.</summary>
    private async Task LoadRecycleBinAsync()
    {
        // Set before the await so that a LoadFolderAsync started meanwhile, which clears it, makes
        // this load stop. Clearing history means Back from the bin always goes to the root.
        _binMode = true;
        _history.Clear();
        TitleText.Text = L.T("bin.name");
        BackButton.Visibility = Visibility.Visible;
        var entries = await Task.Run(ShellNamespace.ReadRecycleBin);
        // The card left the bin while it was read.
        if (!_binMode) return;
        _items.Clear();
        foreach (var entry in entries)
        {
            _items.Add(new DesktopItem
            {
                Path = entry.Path,
                IsFolder = entry.IsFolder,
                IsShellObject = true,
                Name = entry.Name,
            });
        }
        EmptyHint.Text = L.T("bin.empty");
        EmptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-bin action and the restore zone appear only when the bin has entries. The bin
        // button is hidden while in the bin, and Back returns to the root.
        EmptyBinButton.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RestoreZone.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RestoreZone.ToolTip = L.T("bin.restore");
        BinButton.Visibility = Visibility.Collapsed;
        // With entries present, PlaceWindow adds 48 units of height for the restore zone.
        PlaceWindow(keepCenter: true);
        FadeContent();
        await LoadIconsAsync();
    }

    /// <summary>A folder change fades the content in instead of swapping it with a flash.</summary>
    private void FadeContent()
    {
        // Does nothing until PlaceWindow has run once.
        if (!_placed) return;
        Shell.BeginAnimation(OpacityProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(190)));
    }

    private void OnRestoreDragEnter(object? sender, DragEventArgs e) => RestoreZone.Opacity = 0.75;
    private void OnRestoreDragLeave(object? sender, DragEventArgs e) => RestoreZone.Opacity = 1;

    private void OnRestoreDragOver(object? sender, DragEventArgs e)
    {
        // Only the private format set by StartBinDrag is accepted, so files dragged in from
        // elsewhere cannot drop on the restore zone.
        e.Effects = e.Data.GetDataPresent(BinItemFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnRestoreDrop(object? sender, DragEventArgs e)
    {
        OnRestoreDragLeave(sender, e);
        e.Handled = true;
        // The bin drag carries a single path string, not a file-drop array.
        if (e.Data.GetData(BinItemFormat) is not string path) return;
        await RestoreAsync(path);
    }

    private async void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        // Restores the first selected tile. Nothing happens when no tile is selected.
        var selected = _items.FirstOrDefault(i => i.IsSelected);
        if (selected != null) await RestoreAsync(selected.Path);
    }

    private async Task RestoreAsync(string pathInBin)
    {
        using (Busy())
        {
            // When Restore reports failure, nothing reloads and the Busy scope simply ends.
            if (!ShellNamespace.Restore(pathInBin)) return;
            // The Busy scope spans this await, so the card cannot close on deactivate while the
            // bin is re-read.
            await LoadRecycleBinAsync();
            _service.Refresh();
            LoadBinIcon();
        }
    }

    /// <summary>
    /// Uses the same ghost and cleanup as StartDrag but offers only Move. The restore zone's drop
    /// handler does the restoring, so nothing follows the drag here.
    /// </summary>
    private void StartBinDrag(DesktopItem item)
    {
        _pressedItem = null;
        _dragging = true;
        var preview = new DragPreviewWindow(item.Icon, item.Name, IconBox, _dpiScale);
        preview.FollowCursor();
        preview.Show();
        GiveFeedbackEventHandler feedback = (_, fe) =>
        {
            fe.UseDefaultCursors = true;
            fe.Handled = true;
            preview.FollowCursor();
        };
        GiveFeedback += feedback;
        try
        {
            var data = new DataObject(BinItemFormat, item.Path);
            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
        }
        catch { }
        finally
        {
            GiveFeedback -= feedback;
            preview.Close();
            _dragging = false;
        }
    }

    private async void OnEmptyBinClick(object? sender, RoutedEventArgs e)
    {
        // The scope also covers the confirmation box, so the focus it takes does not close the
        // card. Any answer but Yes leaves early, and disposing the scope reactivates the card.
        using (Busy())
        {
            if (MessageBox.Show(this, L.T("bin.confirmEmpty"), L.T("app.name"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ShellNamespace.EmptyRecycleBin(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            await LoadRecycleBinAsync();
            _service.Refresh();
            LoadBinIcon();
        }
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // Anywhere on the card accepts file drops as a move into the current folder.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        foreach (var path in paths)
        {
            // Skips paths already directly inside the current folder, compared without case. For
            // example, dropping C:\G\a.txt on a card showing C:\G does nothing.
            if (Path.GetDirectoryName(path)?.Equals(_currentFolder, StringComparison.OrdinalIgnoreCase) == true) continue;
            ShellActions.MoveInto(path, _currentFolder);
        }
        ReloadCurrent();
        _service.Refresh();
        e.Handled = true;
    }

    /// <summary>
    /// This async overload is distinct from Window.Activate(). In the bin it restores the item. For
    /// a folder it pushes the current folder before loading, so Back becomes visible. For a file it
    /// opens the file and closes the card.
    /// </summary>
    private async void Activate(DesktopItem item)
    {
        if (_binMode)
        {
            using (Busy())
            {
                if (ShellNamespace.Restore(item.Path))
                {
                    await LoadRecycleBinAsync();
                    _service.Refresh();
                    LoadBinIcon();
                }
            }
            return;
        }
        if (item.IsFolder)
        {
            _history.Push(_currentFolder);
            await LoadFolderAsync(item.Path);
            return;
        }
        ShellActions.Open(item.Path);
        CloseAnimated();
    }

    private async void OnBackClick(object? sender, RoutedEventArgs e)
    {
        // History was cleared on entering the bin, so leaving the bin always goes to the root.
        if (_binMode) { await LoadFolderAsync(_rootFolder); return; }
        if (_history.Count == 0) return;
        await LoadFolderAsync(_history.Pop());
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys typed in the title box or a rename box are not treated as card commands.
        if (e.OriginalSource is TextBox) return;
        switch (e.Key)
        {
            case Key.Escape:
                CloseAnimated();
                e.Handled = true;
                return;
            case Key.F5:
                // Reloads _currentFolder. In the bin this is the last folder shown, so F5 also
                // leaves the bin.
                _ = LoadFolderAsync(_currentFolder);
                e.Handled = true;
                return;
            // Backspace is handled only when there is a folder to go back to, and otherwise it
            // passes through unhandled.
            case Key.Back when _history.Count > 0:
                _ = LoadFolderAsync(_history.Pop());
                e.Handled = true;
                return;
        }
    }

    /// <summary>
    /// While a drag or context menu is in flight the next activation change is expected, so
    /// those do not close the card on deactivate.
    /// </summary>
    private bool _menuOpen;
    /// <summary>
    /// A count rather than a flag, so nested Busy scopes keep the card open until the outermost one
    /// ends.
    /// </summary>
    private int _busy;
    private bool _binMode;
    /// <summary>
    /// The private data format shared by StartBinDrag, OnRestoreDragOver and OnRestoreDrop.
    /// </summary>
    private const string BinItemFormat = "DesktopGroups.RecycleBinItem";

    private IDisposable Busy() { _busy++; return new BusyScope(this); }

    private sealed class BusyScope : IDisposable
    {
        private readonly GroupWindow _owner;
        public BusyScope(GroupWindow owner) => _owner = owner;
        public void Dispose()
        {
            // Floored at zero so extra disposals cannot push the count negative.
            _owner._busy = Math.Max(0, _owner._busy - 1);
            // When the last scope ends, Window.Activate takes focus back from any shell dialog,
            // unless the card is closing.
            if (_owner._busy == 0 && !_owner._closing) _owner.Activate();
        }
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Checked once now and again at Background priority, so a menu, drag or busy scope that
        // starts right after the focus change still keeps the card open. The deferred check does
        // not re-read CloseOnDeactivate.
        if (_menuOpen || _dragging || _busy > 0 || !CloseOnDeactivate) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_closing || _menuOpen || _dragging || _busy > 0) return;
            // Losing focus to another of the program's own windows is not "clicked away".
            if (Native.IsOurWindowActive()) return;
            CloseAnimated();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseRightButtonUp(e);
        var item = FindItem(e.OriginalSource as DependencyObject);
        // Converts the click to screen coordinates for placing the shell menu.
        var point = PointToScreen(e.GetPosition(this));
        // Set before the menu opens. The closed callback clears it and reloads, because a menu
        // command may have changed files.
        _menuOpen = true;
        Action closed = () =>
        {
            _menuOpen = false;
            ReloadCurrent();
            _service.Refresh();
        };
        if (item != null)
        {
            // Right-clicking a tile selects only that tile, so the menu and the selection agree.
            foreach (var i in _items) i.IsSelected = i == item;
            ShellContextMenu.ShowForItems(this, new[] { item.Path }, point,
                session => ContextMenus.AddGroupItemCommands(session, item,
                    open: () => Activate(item),
                    move: () => { ShellActions.MoveInto(item.Path, _service.UserDesktop); ReloadCurrent(); _service.Refresh(); },
                    rename: () => BeginRenameInGroup(item)),
                closed);
        }
        else
        {
            // A click on empty space shows the menu for the current folder itself.
            ShellContextMenu.ShowForFolderBackground(this, _currentFolder, point, null, closed);
        }
        e.Handled = true;
    }

    /// <summary>Inline rename for a file or folder inside the group window.</summary>
    private void BeginRenameInGroup(DesktopItem item)
    {
        // Setting IsRenaming changes the tile's template. The focus step is deferred to Loaded
        // priority so the TextBox exists by then, and it returns silently if the container or box
        // is not found.
        item.IsRenaming = true;
        _renamingItem = item;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ItemsHost.ItemContainerGenerator.ContainerFromItem(item) is not System.Windows.Controls.ContentPresenter cp) return;
            var box = DesktopWindow.FindDescendant<TextBox>(cp);
            if (box == null) return;
            box.Text = item.Name;
            box.Focus();
            box.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private DesktopItem? _renamingItem;

    /// <summary>
    /// Enter commits and Escape cancels, and other keys go on to the TextBox. On commit, the rename
    /// state is cleared before the file is renamed. The view reloads only when Rename returns a
    /// non-null result.
    /// </summary>
    private void OnItemRenameKey(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is not TextBox box || _renamingItem == null) return;
        if (e.Key == Key.Enter)
        {
            var item = _renamingItem;
            _renamingItem = null;
            item.IsRenaming = false;
            if (ShellActions.Rename(item.Path, box.Text) != null)
            {
                ReloadCurrent();
                _service.Refresh();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _renamingItem.IsRenaming = false;
            _renamingItem = null;
            e.Handled = true;
        }
    }

    /// <summary>Renaming the group card renames the folder backing it.</summary>
    private void OnTitleClick(object? sender, MouseButtonEventArgs e)
    {
        // Title editing swaps the label for the TextBox, seeded with the current title and fully
        // selected.
        if (_currentFolder != _rootFolder) return; // only the group's own title renames
        TitleBox.Text = TitleText.Text;
        TitleText.Visibility = Visibility.Collapsed;
        TitleBox.Visibility = Visibility.Visible;
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    private void OnTitleKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitTitle();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            TitleBox.Visibility = Visibility.Collapsed;
            TitleText.Visibility = Visibility.Visible;
            e.Handled = true;
        }
    }

    private void OnTitleLostFocus(object? sender, RoutedEventArgs e)
    {
        // Enter and Escape hide the box before focus leaves, so this commits only when focus
        // leaves mid-edit. That avoids a second commit or committing an escaped edit.
        if (TitleBox.Visibility == Visibility.Visible) CommitTitle();
    }

    private void CommitTitle()
    {
        // Hiding the box first is what stops OnTitleLostFocus from committing again when focus
        // moves.
        TitleBox.Visibility = Visibility.Collapsed;
        TitleText.Visibility = Visibility.Visible;
        var name = TitleBox.Text.Trim();
        // Names that are blank or unchanged after trimming leave the folder untouched.
        if (string.IsNullOrEmpty(name) || name == TitleText.Text) return;
        var renamed = ShellActions.Rename(_rootFolder, name);
        if (renamed == null) return;
        // The saved position for the old path moves to the renamed path so the group stays where
        // it was.
        _settings.RenamePosition(_rootFolder, renamed);
        TitleText.Text = name;
        // The root is still the same folder under its new path; the tiles are reloaded so that they
        // point inside it.
        _currentFolder = _rootFolder = renamed;
        ReloadCurrent();
        _service.Refresh();
    }

    private DesktopItem? FindItem(DependencyObject? source)
    {
        while (source != null)
        {
            // Walks up the visual parents to the first element whose DataContext is one of the
            // current items. It returns null for chrome, empty space, or a tile left over from an
            // earlier load.
            if (source is FrameworkElement fe && fe.DataContext is DesktopItem item && _items.Contains(item))
                return item;
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    #endregion
}
