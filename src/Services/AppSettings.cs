using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGroups.Services;

public sealed class AppSettings
{
    public bool SingleClickOpen { get; set; }
    public bool HideShellIcons { get; set; } = true;
    public bool ShowLabels { get; set; } = true;
    public int Margin { get; set; } = 24;
    public string SortBy { get; set; } = "name";
    /// <summary>0 = follow the Windows desktop icon size, otherwise a size the user picked.</summary>
    public int IconSize { get; set; }
    /// <summary>The Windows icon size IconSize was picked against, so an explicit choice can be
    /// detected and undone when the user changes the size from Explorer instead.</summary>
    public int IconSizeBaseline { get; set; }

    /// <summary>Windows' own desktop icon size (Explorer's Large/Medium/Small icons).</summary>
    public static int SystemIconSize()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Bags\1\Desktop");
            // Values outside 16 to 256 are treated as unreadable and fall back to 48.
            if (key?.GetValue("IconSize") is int v && v is >= 16 and <= 256) return v;
        }
        catch { }
        return 48;
    }
    public bool SortDescending { get; set; }
    public Dictionary<string, string> Positions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopGroups");
    static readonly string File = Path.Combine(Dir, "settings.json");
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static AppSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(File) &&
                JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File), JsonOptions) is { } s)
            {
                // The deserializer builds an ordinary case-sensitive dictionary, so it is rebuilt
                // to match paths regardless of case like a fresh instance does.
                s.Positions = new Dictionary<string, string>(s.Positions, StringComparer.OrdinalIgnoreCase);
                s.FollowSystemIconSizeIfChanged();
                return s;
            }
        }
        catch { }
        // A missing, unreadable or malformed file yields defaults rather than an error.
        return new AppSettings();
    }

    int _saveScheduled;
    // The thread that loads the settings (the UI thread in the app) is the one that changes them,
    // so the deferred save goes back to it instead of serializing beside a change.
    readonly SynchronizationContext? _owner = SynchronizationContext.Current;

    /// <summary>Positions churn during drag and rename; coalesce the disk writes.</summary>
    public void SaveDeferred()
    {
        // Only the first call in a burst schedules a write; later calls within the 700 ms window
        // ride along with it.
        if (Interlocked.Exchange(ref _saveScheduled, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(700).ConfigureAwait(false);
            // The flag is cleared before saving, so a change made during the write schedules
            // another one rather than being lost.
            Interlocked.Exchange(ref _saveScheduled, 0);
            if (_owner is null) Save(); else _owner.Post(_ => Save(), null);
        });
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // Writing to a temporary file and moving it over keeps a crash mid-write from leaving
            // a truncated settings file.
            var tmp = File + ".tmp";
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, File, overwrite: true);
        }
        catch { }
    }

    /// <summary>Icon size 0 means "whatever Windows uses", so a size change in Explorer follows through.</summary>
    public void FollowSystemIconSizeIfChanged()
    {
        var system = SystemIconSize();
        // A picked size is dropped once Windows' size differs from the one it was picked against,
        // e.g. picked 64 over 48, then Explorer set to 32.
        if (IconSize > 0 && IconSizeBaseline != system)
        {
            IconSize = 0;
            IconSizeBaseline = system;
            SaveDeferred();
        }
        else if (IconSize == 0) IconSizeBaseline = system;
    }

    public void SetIconSize(int size)
    {
        IconSize = size;
        // Recording the current Windows size makes the next check see no change, so the choice
        // sticks.
        IconSizeBaseline = SystemIconSize();
        Save();
    }

    public (int Column, int Row)? GetPosition(string path)
    {
        if (!Positions.TryGetValue(path, out var v)) return null;
        var parts = v.Split(',');
        // Stored as "column,row"; anything not two integers counts as no position.
        return parts.Length == 2 && int.TryParse(parts[0], out var c) && int.TryParse(parts[1], out var r) ? (c, r) : null;
    }

    public void SetPosition(string path, int column, int row)
    {
        Positions[path] = $"{column},{row}";
        SaveDeferred();
    }

    public void RenamePosition(string oldPath, string newPath)
    {
        // Only moves an entry that exists, so renaming an unplaced item writes nothing.
        if (Positions.Remove(oldPath, out var v)) { Positions[newPath] = v; SaveDeferred(); }
    }
}
