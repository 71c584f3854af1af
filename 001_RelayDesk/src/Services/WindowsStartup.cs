using System.Security;
using Microsoft.Win32;

namespace RelayDesk.Services;

/// <summary>
/// Starts RelayDesk at sign-in through the per-user Run key. The value starts this executable with
/// --startup, which App reads to open hidden in the tray.
/// </summary>
internal static class WindowsStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RelayDesk";

    public static bool IsSupported => OperatingSystem.IsWindows() && Environment.ProcessPath is not null;

    /// <summary>Returns false when Windows refuses the change.</summary>
    public static bool Apply(bool enabled)
    {
        if (!IsSupported)
            return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --startup");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }
}
