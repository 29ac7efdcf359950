namespace DesktopGroups.Interop;

/// <summary>Segoe Fluent Icons / MDL2 glyphs for the shell's well-known canonical verbs, so the
/// glass menu shows Windows 11's icons where the handler gives no bitmap.</summary>
public static class MenuGlyphs
{
    // Canonical verbs are language-independent, so the row's text is not needed to match them.
    private static readonly Dictionary<string, string> ByVerb = new(StringComparer.OrdinalIgnoreCase)
    {
        ["open"] = "\uE8E5",
        ["openas"] = "\uE7AC",
        ["runas"] = "\uE7EF",
        ["cut"] = "\uE8C6",
        ["copy"] = "\uE8C8",
        ["paste"] = "\uE77F",
        ["delete"] = "\uE74D",
        ["rename"] = "\uE8AC",
        ["properties"] = "\uE946",
        ["refresh"] = "\uE72C",
        ["print"] = "\uE749",
        ["share"] = "\uE72D",
    };

    public static string For(string verb, string text) =>
        ByVerb.TryGetValue(verb, out var glyph) ? glyph : string.Empty;
}
