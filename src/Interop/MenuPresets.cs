namespace DesktopGroups.Interop;

/// <summary>What the compact menu, which opens first, keeps of the full shell menu.</summary>
public static class MenuPresets
{
    private static readonly string[] QuickVerbs = ["cut", "copy", "paste", "delete"];
    private static readonly HashSet<string> CommonVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "open", "openas", "runas", "properties",
    };

    /// <summary>The row of glyph buttons on top of the compact menu, in this fixed order.</summary>
    public static List<ShellMenuEntry> QuickActions(IReadOnlyList<ShellMenuEntry> entries) =>
        QuickVerbs.Select(verb => entries.FirstOrDefault(e =>
                e.IsEnabled && e.Verb.Equals(verb, StringComparison.OrdinalIgnoreCase)))
            .OfType<ShellMenuEntry>()
            .ToList();

    /// <summary>The program's own commands and the shell's common ones, in the menu's order.
    /// Separators are kept; the glass menu collapses the runs this leaves.</summary>
    public static List<ShellMenuEntry> Compact(IReadOnlyList<ShellMenuEntry> entries) =>
        entries.Where(e => e.IsSeparator || e.IsCustom || CommonVerbs.Contains(e.Verb)).ToList();
}
