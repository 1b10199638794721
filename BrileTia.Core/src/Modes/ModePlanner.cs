using System.Runtime.Versioning;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Engine;
using BrileTia.Core.Processes;
using BrileTia.Core.Tweaks;

namespace BrileTia.Core.Modes;

public sealed record HardwareProfile(
    string CpuName,
    int LogicalProcessors,
    bool HasBattery,
    bool OnBattery,
    bool IsElevated,
    int OsBuild,
    bool RunsAsInteractiveUser = true)
{
    /// <summary>
    /// Matching is by substring, so any name containing one of these also matches.
    /// </summary>
    private static readonly string[] DualCcdX3DModels =
        ["7900X3D", "7950X3D", "9900X3D", "9950X3D", "7945HX3D", "9955HX3D", "9850HX3D"];

    public bool IsDualCcdX3D
    {
        get
        {
            // Only names containing X3D qualify; a model string not in the list counts when there
            // are more than 16 logical processors.
            if (!CpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var model in DualCcdX3DModels)
            {
                if (CpuName.Contains(model, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return LogicalProcessors > 16;
        }
    }
}

public static class ModePlanner
{
    public const string GameBarKey = "Software\\Microsoft\\GameBar";
    public const string GameDvrKey = "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR";

    public static ModePlan Build(ModeId mode, ModeOptions options, HardwareProfile hw,
        IReadOnlySet<string> protectedNames, IReadOnlyList<string> closeList,
        IReadOnlySet<string>? runningNames = null,
        Func<IReadOnlySet<string>>? freezeNames = null,
        Func<IReadOnlySet<string>>? liveProtected = null)
    {
        var tweaks = new List<ITweak>();
        var actions = new List<IModeAction>();
        var notes = new List<string>();
        // Normal plans nothing at all, not even the process policy, so the options are ignored.
        if (mode == ModeId.Normal) return new ModePlan(mode, tweaks, actions, notes);

        // Everything below edits the copy; the caller's options stay untouched across repeated
        // builds.
        var o = options.Clone();

        // Max = Gaming with the PC's last ounces: High game priority, mandatory background
        // recording kill, listed apps closed, and the known-noisy vendor service pauses unioned in.
        if (o.Max)
        {
            o.GamePriority = ProcessPriority.High;
            o.DisableBackgroundRecording = true;
            o.CloseListedApps = true;
            o.PauseServices = o.PauseServices
                .Union(BrileTia.Core.Tweaks.ServicePauseTweak.MaxServices, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Lasso/ParkControl co-manage the SAME power plan and affinity. A live owner wins: fold
        // power to Unchanged and stay out of the priority half, whatever the user asked for.
        if (runningNames != null && runningNames.Any(PowerManagers.Contains))
        {
            o.Power = PowerTarget.Unchanged;
            o.GamePriority = null;
            o.LowerBackgroundPriority = false;
            o.BoostForeground = false;
            notes.Add("note.coexist.lasso");
        }

        // Vendor power suites run their own power profiles and revert a plan written by us.
        // Fold the plan power to Unchanged when one of them is running.
        if (runningNames != null && PowerTarget.Unchanged != o.Power && runningNames.Any(OemSuites.Contains))
        {
            o.Power = PowerTarget.Unchanged;
            notes.Add("note.power.oem");
        }

        // HKCU is the INTERACTIVE user's hive. Elevated under another account, the current user
        // HKCU is that admin's and the toggles would land there. Fold both registry policies out
        // for the other-account elevation and say so.
        if (!hw.RunsAsInteractiveUser && (o.EnsureWindowsGameMode || o.DisableBackgroundRecording))
        {
            o.EnsureWindowsGameMode = false;
            o.DisableBackgroundRecording = false;
            notes.Add("note.registry.otheruser");
        }

        if (o.EnsureWindowsGameMode)
            tweaks.Add(new RegistryDwordTweak(
                "windows.gamemode", RegHive.CurrentUser, GameBarKey, "AutoGameModeEnabled", 1, 1));

        if (o.DisableBackgroundRecording)
            tweaks.Add(new RegistryDwordTweak(
                "gamebar.backgroundrecording", RegHive.CurrentUser, GameDvrKey, "HistoricalCaptureEnabled", 0, 0));

        if (o.PauseServices.Count > 0)
        {
            // Pausing services requires elevation; otherwise only the note is planned.
            if (hw.IsElevated) tweaks.Add(new ServicePauseTweak(o.PauseServices));
            else notes.Add("note.services.needadmin");
        }

        var power = o.Power;
        // Capped power targets starve a GPU-bound load of CPU time: a game mode folds them to
        // Performance, while Eco's Efficiency target reaches the power tweak.
        if (ModeCatalog.IsGameMode(mode) && power is PowerTarget.Efficiency or PowerTarget.PowerSaver)
        {
            power = PowerTarget.Performance;
            notes.Add("note.power.gpusafe");
        }

        bool powerTopologyPermits = true;
        // Dual-CCD X3D parts keep the user's own plan.
        if (hw.IsDualCcdX3D && power == PowerTarget.Performance)
        {
            powerTopologyPermits = false;
            power = PowerTarget.Unchanged;
            notes.Add("note.power.x3d");
        }

        // The process policy tweak below is always added, even when nothing else is planned.
        if (power != PowerTarget.Unchanged)
            tweaks.Add(new PowerPlanTweak(power, o.EfficiencyMaxProcessorPercent, powerTopologyPermits));

        if (o.SmartStandbyCleanup)
        {
            if (hw.IsElevated) tweaks.Add(new SmartStandbyTweak(o.StandbyThresholdMb));
            else notes.Add("note.memory.needadmin");
        }

        // Known games join the protected set so the policy and freezing never touch them.
        var policyProtected = new HashSet<string>(protectedNames, StringComparer.OrdinalIgnoreCase);
        policyProtected.UnionWith(ProcessLists.KnownGames);
        tweaks.Add(new ProcessPolicyTweak(o, policyProtected, liveProtected));
        if (o.FreezeBackground)
        {
            // Same protected set as the process policy. BoostApps (the user's creative apps) widen
            // it, and the close list joins when listed apps are closed anyway.
            var freezeProtected = new HashSet<string>(policyProtected, StringComparer.OrdinalIgnoreCase);
            freezeProtected.UnionWith(o.BoostApps.Select(ProcessLists.NormalizeUserEntry));
            // Closed apps are protected from freezing so a freeze cannot get in the way of their
            // closing; Max already set CloseListedApps, so the second test only repeats it.
            if (o.CloseListedApps || o.Max)
            {
                freezeProtected.UnionWith(closeList.Select(ProcessLists.NormalizeUserEntry));
            }

            // Without a freeze name source the built-in defaults apply, read on each call.
            tweaks.Add(new FreezeTweak(freezeProtected, freezeNames ?? (() => ProcessLists.FreezeDefaults), liveProtected));
        }

        // Close protection leaves out known games, unlike the freeze set; an empty close list
        // plans no action.
        if (o.CloseListedApps && closeList.Count > 0)
        {
            var closeProtected = new HashSet<string>(protectedNames, StringComparer.OrdinalIgnoreCase);
            closeProtected.UnionWith(o.BoostApps.Select(ProcessLists.NormalizeUserEntry));
            actions.Add(new CloseAppsAction(closeList, closeProtected));
        }

        return new ModePlan(mode, tweaks, actions, notes);
    }

    /// <summary>
    /// Names compare case-insensitively against running process names, including the .exe suffix.
    /// </summary>
    public static readonly IReadOnlySet<string> PowerManagers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "processlasso.exe", "processgovernor.exe", "parkcontrol.exe" };

    // Vendor power suites that run their own service/driver planes and reassert their own
    // power plan, undoing the plan our switch writes.
    public static readonly IReadOnlySet<string> OemSuites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // ASUS Armoury Crate
        "armourycrate.service.exe",
        "armourycrate.usersessionhelper.exe",
        "armourysocketserver.exe",
        "asusoptimization.exe",
        // MSI Center
        "msi.centralserver.exe",
        "msi_central_service.exe",
        "msi center.exe",
        // Lenovo Vantage / Legion Zone / Legion Space
        "lenovovantageservice.exe",
        "lenovovantage.exe",
        "legionzone.exe",
        "legionspace.exe",
        // OMEN Gaming Hub
        "omencommandcenterbackground.exe",
        "omencap.exe",
        // Alienware Command Center
        "awcc.exe",
        "awcc.background.server.exe",
        // Acer PredatorSense / NitroSense and its control center
        "predatorsense.exe",
        "nitrosense.exe",
        "gcc.exe",
        "controlcenter.exe",
        // Dell SupportAssist
        "dellsupportassist.exe",
    };
}
