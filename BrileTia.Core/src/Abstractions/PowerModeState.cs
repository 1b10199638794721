/*
 * Immutable record holding a required Guid, an optional Guid and a flag that defaults to false.
 */
using System;

namespace BrileTia.Core.Abstractions;

public sealed record PowerModeState(Guid Ac, Guid? Dc, bool SingleSlot = false);
