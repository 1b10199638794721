namespace BrileTia.Platform.Windows;

/// <summary>
/// One System Restore checkpoint before a boost touches services, registry and the power plan,
/// created through PowerShell's Checkpoint-Computer.
/// </summary>
public static class RestorePoint
{
    /// <summary>Ok is true when PowerShell exited with 0; Note carries its trimmed output.</summary>
    public static (bool Ok, string Note) Create(string description = "BrileTiaBoost - before boosting")
    {
        // Single quotes, doubled to escape, keep the description a literal PowerShell string.
        string escaped = description.Replace("'", "''");
        (int exit, string output) = StartupTask.Run(
            @"WindowsPowerShell\v1.0\powershell.exe",
            "-NoProfile -NonInteractive -Command \"" +
            $"Checkpoint-Computer -Description '{escaped}' -RestorePointType MODIFY_SETTINGS " +
            "-ErrorAction Stop -WarningAction Stop\"",
            180000);
        // Stop turns warnings into terminating errors, so they give a nonzero exit and Ok false.
        // The 180 s cap returns -1 with "timeout" on overrun.
        return (exit == 0, output.Trim());
    }
}
