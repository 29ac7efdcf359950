/*
 * Turns starting with Windows on or off by writing or deleting one value under the current user's
 * Run key. It reports on only when that value is a non-empty string, and registry errors leave it
 * reported off or unchanged.
 */
using System;
using Microsoft.Win32;

namespace DesktopGroups.Services;

/// <summary>Start-with-Windows registration (per-user Run key).</summary>
public static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "DesktopGroups";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) is string s && s.Length > 0;
            }
            catch { return false; }
        }
    }

    public static void Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;
            if (enabled)
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return;
                // Quotes wrap the executable path so a path containing spaces is read as one
                // command.
                key.SetValue(ValueName, "\"" + exe + "\"");
            }
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { }
    }
}
