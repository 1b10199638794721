namespace BrileTia.Core.Tweaks;

public sealed partial class ProcessPolicyTweak
{
    /// <summary>True while the tweak still holds a change on the record's process.</summary>
    private static bool IsApplied(Record rec) =>
        rec.AppliedPriority is not null || rec.AppliedThrottle is not null || rec.AppliedMemoryPriority is not null;
}
