using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using BrileTia.Core.Abstractions;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Elevation, account, OS build and processor are fixed for the process and read once; the battery
/// state is read on every call.
/// </summary>
public sealed class WindowsSystemInfo : ISystemInfo
{
    /// <summary>BatteryFlag 128: no system battery; 255: the status is unknown.</summary>
    private const byte NoSystemBattery = 128;
    private const byte BatteryUnknown = 255;

    public WindowsSystemInfo()
    {
        // Under UAC the Administrators group counts only in an elevated token.
        using (var identity = WindowsIdentity.GetCurrent())
        {
            IsElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            RunsAsInteractiveUser = IsSessionUser(identity.Name);
        }
        OsBuild = Environment.OSVersion.Version.Build;
        LogicalProcessors = Environment.ProcessorCount;
        CpuName = ReadCpuName();
    }

    public bool IsElevated { get; }
    public bool RunsAsInteractiveUser { get; }
    public int OsBuild { get; }
    public string CpuName { get; }
    public int LogicalProcessors { get; }

    public bool HasBattery =>
        NativeMethods.GetSystemPowerStatus(out var status) &&
        status.BatteryFlag != NoSystemBattery && status.BatteryFlag != BatteryUnknown;

    /// <summary>ACLineStatus 0 is offline; a failed read counts as mains power.</summary>
    public bool IsOnBattery =>
        NativeMethods.GetSystemPowerStatus(out var status) && status.ACLineStatus == 0;

    /// <summary>
    /// Whether the account (DOMAIN\user) is the user signed in to this process's session: a UAC
    /// prompt answered with an administrator's password runs the program as that administrator. True
    /// when the session's user can't be read.
    /// </summary>
    private static bool IsSessionUser(string account)
    {
        string? user = SessionString(NativeMethods.WtsUserName);
        string? domain = SessionString(NativeMethods.WtsDomainName);
        return string.IsNullOrEmpty(user) || domain is null
            || string.Equals(account, domain + "\\" + user, StringComparison.OrdinalIgnoreCase);
    }

    private static string? SessionString(int infoClass)
    {
        if (!NativeMethods.WTSQuerySessionInformation(NativeMethods.WtsCurrentServerHandle,
                NativeMethods.WtsCurrentSession, infoClass, out nint buffer, out _))
            return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { NativeMethods.WTSFreeMemory(buffer); }
    }

    private static string ReadCpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }
}
