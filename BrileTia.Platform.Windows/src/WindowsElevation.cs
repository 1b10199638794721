using System.ComponentModel;
using System.Diagnostics;
using BrileTia.Core.Abstractions;

namespace BrileTia.Platform.Windows;

/// <summary>
/// The one-time offer at startup to run elevated, made before anything touches the machine: an
/// unelevated start asks Windows (the UAC prompt) to start the program again elevated with the same
/// switches, and ends itself once that one starts. A declined prompt is remembered in the data
/// folder, so the offer is not repeated at every start; the program then runs without
/// administrator rights. Never a relaunch per request.
/// </summary>
public sealed class WindowsElevation : IElevation
{
    private const string DeclinedFile = "elevation-declined";
    /// <summary>ERROR_CANCELLED: the user said no to the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    private readonly ISystemInfo _system;

    public WindowsElevation(ISystemInfo system) => _system = system;

    public void EnsureElevated(string dataDir)
    {
        string declined = Path.Combine(dataDir, DeclinedFile);
        if (_system.IsElevated || File.Exists(declined) || Environment.ProcessPath is not { } exe) return;
        try
        {
            var start = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
            foreach (string arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            try { File.WriteAllText(declined, ""); }
            catch (Exception io) when (io is IOException or UnauthorizedAccessException) { }
            return;
        }
        catch (Win32Exception)
        {
            return; // elevation is unavailable here; carry on unelevated
        }
        // The elevated copy takes over; this one leaves before it has changed anything.
        Environment.Exit(0);
    }
}
