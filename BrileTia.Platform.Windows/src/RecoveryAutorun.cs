using Microsoft.Win32;

namespace BrileTia.Platform.Windows;

/// <summary>Per-user RunOnce entry that relaunches the app with --restore at the next sign-in.</summary>
public static class RecoveryAutorun
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// The leading "!" makes Windows delete the value only after the command has run, so a failed
    /// launch retries at the next sign-in.
    /// </summary>
    private const string ValueName = "!BrileTiaBoostRestore";
    private const string LegacyValueName = "!BrileTiaRestore"; // older name; removed so it doesn't fire at the next sign-in

    /// <summary>
    /// Errors are swallowed; the caller never learns whether the entry was written or removed.
    /// </summary>
    public static void Set(bool armed, string exePath)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(Key, writable: true);
            // The old name is cleared whether arming or disarming.
            key!.DeleteValue(LegacyValueName, throwOnMissingValue: false);
            if (armed) key.SetValue(ValueName, $"\"{exePath}\" --restore", RegistryValueKind.String);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
