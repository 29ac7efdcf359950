namespace DesktopGroups.Services;

/// <summary>One item in the Recycle Bin; Path is its place inside the bin, which Restore matches.</summary>
public sealed record RecycleBinEntry(string Name, string Path, string Type, bool IsFolder);
