using Microsoft.Win32;

namespace DesktopGroups.Services;

/// <summary>Explorer's own view settings that the desktop layer follows.</summary>
public static class ShellSettings
{
    /// <summary>Explorer's "Show hidden files": read on each call, so a change in Explorer applies
    /// at the next refresh. An unreadable key counts as not showing them.</summary>
    public static bool ShowHiddenFiles
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
                // 1 shows hidden files; Explorer writes 2 for "don't show".
                return key?.GetValue("Hidden") is int v && v == 1;
            }
            catch { return false; }
        }
    }
}
