/*
 * Keeps an observable grid of desktop items, one per visible shell icon and per entry of the user
 * and common desktop folders, each with a column and row. Refresh brings the list in line with
 * disk: it drops vanished paths and adds new ones in a pending, saved or first free cell, saving
 * assigned cells to AppSettings. It then raises LayoutChanged and loads icons and group previews
 * in the background. Start runs a first Refresh and then watches each root; watcher events arrive
 * on other threads and are marshalled to the dispatcher, where a debounce timer turns each burst
 * into one more Refresh.
 */
using System.Collections.ObjectModel;
using System.IO;
using DesktopGroups.Models;

namespace DesktopGroups.Services;

public sealed class DesktopService : IDisposable
{
    public ObservableCollection<DesktopItem> Items { get; } = new();
    public IReadOnlyList<string> Roots { get; }
    public string UserDesktop { get; }
    /// <summary>
    /// Rows per column: items fill a column top to bottom before the next column, and filling
    /// treats values below 1 as 1.
    /// </summary>
    public int RowCapacity { get; set; } = 8;
    /// <summary>Cell reserved for an item that has been created but not yet renamed into place.</summary>
    public (int Col, int Row)? PendingCell { get; set; }

    public event Action? LayoutChanged;

    readonly AppSettings _settings;
    readonly System.Windows.Threading.Dispatcher _dispatcher;
    readonly List<FileSystemWatcher> _watchers = new();
    System.Windows.Threading.DispatcherTimer? _debounce;

    public DesktopService(AppSettings settings, System.Windows.Threading.Dispatcher dispatcher)
    {
        _settings = settings;
        _dispatcher = dispatcher;
        // The user desktop comes first when it exists; missing or empty paths are dropped and
        // case-insensitive duplicates removed.
        Roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        }.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
         .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Falls back to the common desktop, or an empty string, when the user desktop is missing.
        UserDesktop = Roots.FirstOrDefault() ?? string.Empty;
    }

    public void Start()
    {
        Refresh();
        // A root whose watcher cannot be created is skipped silently, so it still shows on Refresh
        // but no longer updates live.
        foreach (var root in Roots)
        {
            try
            {
                var watcher = new FileSystemWatcher(root)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                watcher.Created += OnChanged;
                watcher.Deleted += OnChanged;
                watcher.Renamed += OnRenamed;
                watcher.Changed += OnChanged;
                _watchers.Add(watcher);
            }
            catch { }
        }
    }

    void OnChanged(object sender, FileSystemEventArgs e) => ScheduleRefresh();

    void OnRenamed(object sender, RenamedEventArgs e)
    {
        // The saved cell moves to the new path before the refresh, so the renamed item, seen by
        // Refresh as a new path, finds its old place unless PendingCell claims it first.
        _settings.RenamePosition(e.OldFullPath, e.FullPath);
        IconService.Invalidate(e.OldFullPath);
        ScheduleRefresh();
    }

    void ScheduleRefresh()
    {
        // Each event stops and restarts the 350 ms timer on the dispatcher, so a burst of events
        // ends in one Refresh 350 ms after the last event.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            _debounce ??= CreateDebounceTimer();
            _debounce.Stop();
            _debounce.Start();
        }));
    }

    System.Windows.Threading.DispatcherTimer CreateDebounceTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, _dispatcher)
        { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) => { timer.Stop(); Refresh(); };
        return timer;
    }

    public void Refresh()
    {
        var paths = new List<(string Path, bool IsFolder)>();
        var shell = ShellNamespace.VisibleIcons();
        foreach (var (path, _) in shell) paths.Add((path, false));
        foreach (var root in Roots)
        {
            try
            {
                foreach (var full in Directory.EnumerateFileSystemEntries(root))
                {
                    if (IsHiddenFromDesktop(full)) continue;
                    paths.Add((full, Directory.Exists(full)));
                }
            }
            catch { }
        }

        // Maps each current path, case-insensitively, to whether it is a folder.
        var present = paths.ToDictionary(p => p.Path, p => p.IsFolder, StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt never shifts an index still to be checked; cached icons of
        // removed paths are invalidated.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!present.ContainsKey(Items[i].Path))
            {
                IconService.Invalidate(Items[i].Path);
                Items.RemoveAt(i);
            }
        }

        var existing = Items.ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
        // New items come shell objects first, then folders, then by file name; the first one in
        // this order takes PendingCell, and AssignFreeCells hands free cells out in this order.
        foreach (var (path, isFolder) in paths
                     .Where(p => !existing.ContainsKey(p.Path))
                     .OrderByDescending(p => ShellNamespace.IsShellObject(p.Path))
                     .ThenByDescending(p => p.IsFolder)
                     .ThenBy(p => Path.GetFileName(p.Path), StringComparer.CurrentCultureIgnoreCase)
                     .ToList())
        {
            var isShell = ShellNamespace.IsShellObject(path);
            var item = new DesktopItem
            {
                Path = path,
                IsFolder = isFolder,
                IsShellObject = isShell,
                Name = isShell ? shell.FirstOrDefault(i => i.ParsingName == path).DisplayName ?? path : DesktopItem.DisplayNameFor(path, isFolder)
            };
            // PendingCell is consumed by one item: it gets the free cell nearest the reserved one,
            // which is saved, and later items fall back to saved or free cells.
            if (PendingCell is { } pending)
            {
                var (col, row) = NearestFreeCell(pending.Col, pending.Row);
                item.Column = col;
                item.Row = row;
                item.HasPosition = true;
                PendingCell = null;
                _settings.SetPosition(path, col, row);
            }
            else if (_settings.GetPosition(path) is var saved && saved.HasValue)
            {
                // A saved cell is taken as-is; clashes with other items are settled in
                // AssignFreeCells.
                item.Column = saved.Value.Column;
                item.Row = saved.Value.Row;
                item.HasPosition = true;
            }
            Items.Add(item);
            _ = LoadVisualsAsync(item);
        }

        // Cells are settled before LayoutChanged so every item has one when listeners run.
        AssignFreeCells();
        LayoutChanged?.Invoke();

        // Every group's preview is reloaded on each refresh, not just new ones; the dispatcher
        // step leaves unchanged previews alone.
        foreach (var folder in Items.Where(i => i.IsGroup))
            _ = LoadGroupPreviewAsync(folder);
    }

    /// <summary>Sort key for an item's size; folders count as empty.</summary>
    static long SizeOf(DesktopItem item)
    {
        // Length in bytes; unreadable files count as 0.
        try { return item.IsFolder ? 0 : new FileInfo(item.Path).Length; } catch { return 0; }
    }

    static DateTime ModifiedOf(DesktopItem item)
    {
        try
        {
            // Unreadable items get MinValue, so they sort first in ascending order.
            return item.IsFolder ? Directory.GetLastWriteTime(item.Path) : File.GetLastWriteTime(item.Path);
        }
        catch { return DateTime.MinValue; }
    }

    /// <summary>Closest free grid cell to (column, row); ring search so a drop lands beside its target.</summary>
    public (int Col, int Row) NearestFreeCell(int column, int row)
    {
        // Column is floored at 0 and row clamped to 0 through RowCapacity - 1.
        column = Math.Max(0, column);
        row = Math.Clamp(row, 0, Math.Max(0, RowCapacity - 1));
        if (IsCellFree(column, row)) return (column, row);
        // Ring radius holds the cells whose column or row offset equals it, scanned column-major;
        // from (2,3) radius 1 tries (1,2), (1,3), (1,4), (2,2), (2,4), (3,2), (3,3), (3,4).
        for (var radius = 1; radius < 64; radius++)
        {
            for (var dc = -radius; dc <= radius; dc++)
            for (var dr = -radius; dr <= radius; dr++)
            {
                if (Math.Abs(dc) != radius && Math.Abs(dr) != radius) continue;
                var c = column + dc;
                var r = row + dr;
                if (c >= 0 && r >= 0 && r < RowCapacity && IsCellFree(c, r)) return (c, r);
            }
        }
        // With nothing free within 63 rings, the clamped target is returned even though taken.
        return (column, row);
    }

    /// <summary>
    /// Scans all items on each call.
    /// </summary>
    public bool IsCellFree(int column, int row) =>
        column >= 0 && row >= 0 && Items.All(i => i.Column != column || i.Row != row);

    static bool IsHiddenFromDesktop(string path)
    {
        var name = Path.GetFileName(path);
        // desktop.ini and system entries are always hidden, hidden ones only when
        // ShellSettings.ShowHiddenFiles is off, and an entry whose attributes cannot be read
        // counts as hidden.
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var attrs = File.GetAttributes(path);
            if (attrs.HasFlag(FileAttributes.System)) return true;
            if (attrs.HasFlag(FileAttributes.Hidden) && !ShellSettings.ShowHiddenFiles) return true;
        }
        catch { return true; }
        return false;
    }

    void AssignFreeCells()
    {
        // Earlier items keep a contested cell; a later duplicate loses its position and is placed
        // again below.
        var occupied = new HashSet<(int, int)>();
        foreach (var item in Items.Where(i => i.HasPosition))
            if (!occupied.Add((item.Column, item.Row))) item.HasPosition = false;

        var rows = Math.Max(1, RowCapacity);
        // Unplaced items take the first free cell going down each column; with 3 rows and (0,0),
        // (0,1), (1,0) taken, they get (0,2), then (1,1), and each cell is saved.
        foreach (var item in Items.Where(i => !i.HasPosition))
        {
            int c = 0, r = 0;
            while (occupied.Contains((c, r)))
            {
                r++;
                if (r >= rows) { r = 0; c++; }
            }
            item.Column = c;
            item.Row = r;
            item.HasPosition = true;
            occupied.Add((c, r));
            _settings.SetPosition(item.Path, c, r);
        }
    }

    public void ArrangeAll()
    {
        // Folders first, then by SortBy: type sorts by extension then name, size and date by those
        // keys, anything else by name.
        var ordered = Items.OrderByDescending(i => i.IsFolder);
        IOrderedEnumerable<DesktopItem> sorted = _settings.SortBy switch
        {
            "type" => ordered.ThenBy(i => Path.GetExtension(i.Path), StringComparer.CurrentCultureIgnoreCase)
                             .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
            "size" => ordered.ThenBy(SizeOf),
            "date" => ordered.ThenBy(ModifiedOf),
            _      => ordered.ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        var arranged = sorted.ToList();
        // Descending turns the order round within each group; folders still come first.
        if (_settings.SortDescending)
            arranged = Enumerable.Reverse(arranged).OrderByDescending(i => i.IsFolder).ToList();
        var rows = Math.Max(1, RowCapacity);
        int col = 0, row = 0;
        // Every item is re-placed column by column from (0,0), overwriting saved cells; with 8
        // rows the tenth item lands at (1,1).
        foreach (var item in arranged)
        {
            item.Column = col;
            item.Row = row;
            item.HasPosition = true;
            _settings.SetPosition(item.Path, col, row);
            if (++row >= rows) { row = 0; col++; }
        }
        LayoutChanged?.Invoke();
    }

    async Task LoadVisualsAsync(DesktopItem item)
    {
        // A thumbnail is asked for only for files IconService.WantsThumbnail accepts; the icon is
        // assigned on the dispatcher.
        var icon = await IconService.GetAsync(item.Path, 128, !item.IsFolder && IconService.WantsThumbnail(item.Path));
        await _dispatcher.InvokeAsync(() => item.Icon = icon);

        if (item.IsGroup)
            await LoadGroupPreviewAsync(item);
    }

    /// <summary>The real children of a folder (files and subfolders, hidden-from-desktop entries
    /// excluded), folders first, so a group shows what it actually contains instead of a generic stack.</summary>
    public async Task LoadGroupPreviewAsync(DesktopItem item)
    {
        // Up to four children feed the preview while the full count of visible entries is taken
        // separately; both run on the thread pool.
        var children = await Task.Run(() => EnumerateChildren(item.Path, 4));
        var count = await Task.Run(() => CountChildren(item.Path));
        var icons = new List<System.Windows.Media.Imaging.BitmapSource>();
        foreach (var child in children)
        {
            // Icons load one after another; a null icon is skipped, so a preview can show fewer
            // than four.
            var icon = await IconService.GetAsync(child, 64, IconService.WantsThumbnail(child));
            if (icon is not null) icons.Add(icon);
        }
        await _dispatcher.InvokeAsync(() =>
        {
            // The count is updated even when the preview icons are unchanged.
            item.ChildCount = count;
            if (item.Preview.SequenceEqual(icons)) return; // refresh storms don't thrash the cards
            item.Preview.Clear();
            foreach (var icon in icons) item.Preview.Add(icon);
        });
    }

    static int CountChildren(string folder)
    {
        try { return Directory.EnumerateFileSystemEntries(folder).Count(e => !IsHiddenFromDesktop(e)); }
        catch { return 0; }
    }

    /// <summary>
    /// With no limit given all entries are returned; any error, during listing too, yields an empty
    /// list.
    /// </summary>
    public static List<string> EnumerateChildren(string folder, int limit = int.MaxValue)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(folder)
                .Where(e => !IsHiddenFromDesktop(e))
                .OrderByDescending(Directory.Exists)
                .ThenBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                .Take(limit)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    public void Dispose()
    {
        // Events are switched off before each watcher is disposed.
        foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
        _watchers.Clear();
    }
}
