using System.Runtime.CompilerServices;

namespace DesktopGroups.Tests;

/// <summary>Points ApplicationData (XDG_CONFIG_HOME here) at a temporary folder before AppSettings
/// first reads it, so no real settings file is read or written.</summary>
internal static class SettingsFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "DesktopGroups.Tests." + Environment.ProcessId);
    public static readonly string File = Path.Combine(Root, "DesktopGroups", "settings.json");

    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
