/*
 * Reads, writes and deletes DWORD values in HKLM or HKCU, opening a fresh base key on each call
 * and disposing it with the subkey. Only IO, access and security exceptions become return values,
 * and any other exception propagates.
 */
using Microsoft.Win32;
using BrileTia.Core.Abstractions;

namespace BrileTia.Platform.Windows;

public sealed class WindowsRegistryStore : IRegistryStore
{
    // HKLM against the 64-bit hive: writes must not depend on process bitness (WOW64).
    private static RegistryKey Root(RegHive hive) => hive == RegHive.LocalMachine
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
        : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

    public RegistryDwordSnapshot ReadDword(RegHive hive, string keyPath, string valueName)
    {
        try
        {
            using var root = Root(hive);
            using var key = root.OpenSubKey(keyPath, writable: false);
            // Value names are matched case-insensitively; a missing key or value yields the
            // not-present form with no value.
            if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                return new RegistryDwordSnapshot(hive, keyPath, valueName, false, null, false);
            // A value of another kind is reported as present but unusable, the same shape that an
            // access error returns below.
            if (key.GetValueKind(valueName) != RegistryValueKind.DWord)
                return new RegistryDwordSnapshot(hive, keyPath, valueName, true, null, false);
            return new RegistryDwordSnapshot(hive, keyPath, valueName, true, (int)key.GetValue(valueName, 0)!, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new RegistryDwordSnapshot(hive, keyPath, valueName, true, null, false);
        }
    }

    public bool WriteDword(RegHive hive, string keyPath, string valueName, int value)
    {
        try
        {
            using var root = Root(hive);
            // CreateSubKey creates any missing keys along the path before the value is set.
            using var key = root.CreateSubKey(keyPath, writable: true);
            key.SetValue(valueName, value, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public bool DeleteValue(RegHive hive, string keyPath, string valueName)
    {
        try
        {
            using var root = Root(hive);
            using var key = root.OpenSubKey(keyPath, writable: true);
            // A missing key or value still counts as success.
            key?.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
