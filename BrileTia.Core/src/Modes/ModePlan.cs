/*
 * Carries Build's result for one mode: tweaks, actions and note keys.
 */
using BrileTia.Core.Engine;

namespace BrileTia.Core.Modes;

public sealed record ModePlan(
    ModeId Mode,
    IReadOnlyList<ITweak> Tweaks,
    IReadOnlyList<IModeAction> Actions,
    IReadOnlyList<string> Notes);    // protocol keys, e.g. "note.memory.needadmin"
