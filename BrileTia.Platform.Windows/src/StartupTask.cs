using System.Diagnostics;
using System.Security;
using System.Security.Principal;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Logon automation via a Task Scheduler task. The app files are staged from their current
/// folder to a fixed install folder under Program Files before the task is registered
/// against that path.
/// </summary>
public static class StartupTask
{
    /// <summary>
    /// Also the folder name under Program Files, so renaming it moves both the registered task and
    /// the staged files.
    /// </summary>
    public const string TaskName = "BrileTiaBoost";
    private const string LegacyTaskName = "BrileTia Booster";
    /// <summary>
    /// Matched only in the exe's own folder, not subfolders; a file hit by two patterns is copied
    /// twice, the later copy overwriting the earlier.
    /// </summary>
    private static readonly string[] AppFilePatterns =
        ["ZenteRa.exe", "*_cor3.dll", "ZenteRa.dll", "BrileTia.*.dll", "ZenteRa.runtimeconfig.json", "ZenteRa.deps.json"];

    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), TaskName);

    /// <summary>Delete the task registered under the old name and register it again under the current one.</summary>
    public static bool MigrateLegacy(string exePath)
    {
        // True only when the old task existed and was deleted; whether re-registering under the
        // new name succeeds is not part of the result.
        bool migrated;
        try
        {
            dynamic folder = Folder();
            migrated = folder.GetTask(LegacyTaskName) is not null;
            if (migrated) folder.DeleteTask(LegacyTaskName, 0);
        }
        catch (Exception) { return false; }
        // Runs outside the try, so a staging or registration failure is not caught here.
        if (migrated) Enable(exePath); // stages to Program Files + registers under the new name
        return migrated;
    }

    public static bool IsEnabled()
    {
        try
        {
            dynamic folder = Folder();
            return folder.GetTask(TaskName) is not null;
        }
        catch (Exception)
        {
            // COM path failed, so ask schtasks; exit code 0 means the task was found.
            return Run("schtasks.exe", $"/Query /TN \"{TaskName}\"").ExitCode == 0;
        }
    }

    public static bool Enable(string exePath)
    {
        string? installed = EnsureInstalled(exePath);
        if (installed is null) return false;
        string user = WindowsIdentity.GetCurrent().Name;
        string xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>BrileTiaBoost system booster (desktop widget)</Description></RegistrationInfo>
              <Triggers>
                <LogonTrigger><Enabled>true</Enabled><UserId>{SecurityElement.Escape(user)}</UserId><Delay>PT8S</Delay></LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{SecurityElement.Escape(user)}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>false</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <RunOnlyIfIdle>false</RunOnlyIfIdle>
                <WakeToRun>false</WakeToRun>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>5</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec><Command>"{SecurityElement.Escape(installed)}"</Command><Arguments>--tray</Arguments></Exec>
              </Actions>
            </Task>
            """;
        try
        {
            dynamic folder = Folder();
            // 6 = CreateOrUpdate, 3 = InteractiveToken
            folder.RegisterTask(TaskName, xml, 6, null, null, 3, null);
            return true;
        }
        catch (Exception)
        {
            return false; // e.g. the XML was rejected
        }
    }

    public static bool Disable()
    {
        try
        {
            dynamic folder = Folder();
            folder.DeleteTask(TaskName, 0);
            return true;
        }
        catch (Exception)
        {
            // The COM delete also throws when the task is absent; absence already counts as
            // success before schtasks /F is tried.
            if (!IsEnabled()) return true;
            return Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F").ExitCode == 0;
        }
    }

    private static dynamic Folder()
    {
        // Late-bound COM; throws when the ProgID is unregistered, and every caller catches
        // Exception.
        Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Task Scheduler unavailable");
        dynamic service = Activator.CreateInstance(serviceType)!;
        service.Connect();
        return service.GetFolder("\\");
    }

    /// <summary>
    /// Copy the app files into the machine-owned install folder and return the path the
    /// logon task should execute, or null when that fails.
    /// </summary>
    private static string? EnsureInstalled(string exePath)
    {
        try
        {
            string install = InstallDirectory;
            string source = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
            // Trailing separators are trimmed so "X\" and "X" match, and case is ignored as on
            // NTFS. Running from the install folder copies nothing and registers the current path.
            if (string.Equals(Path.GetFullPath(source).TrimEnd('\\'), Path.GetFullPath(install).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return exePath;
            }
            Directory.CreateDirectory(install);
            foreach (string pattern in AppFilePatterns)
            {
                foreach (string file in Directory.EnumerateFiles(source, pattern))
                {
                    File.Copy(file, Path.Combine(install, Path.GetFileName(file)), overwrite: true);
                }
            }
            // The task uses the running exe's own file name; if no pattern copied it, the result
            // is null and Enable fails.
            string installedExe = Path.Combine(install, Path.GetFileName(exePath));
            return File.Exists(installedExe) ? installedExe : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // e.g. not elevated and Program Files not writable — caller reports failure
        }
    }

    /// <summary>Run a system tool capped at <paramref name="timeoutMs"/>, killing it on overrun. Output is drained before the wait so a large stream can't deadlock the child. Never hangs the caller.</summary>
    internal static (int ExitCode, string Output) Run(string file, string args, int timeoutMs = 30000)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, file), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            // An overrun returns -1 with "timeout"; a start failure also returns -1, with only the
            // text telling them apart.
            if (!process.WaitForExit(timeoutMs)) { try { process.Kill(); } catch (InvalidOperationException) { /* already exiting */ } return (-1, "timeout"); }
            return (process.ExitCode, output.Result + error.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, ex.Message); // e.g. powershell.exe absent in a stripped install
        }
    }
}
