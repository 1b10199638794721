/*
 * Immutable records that describe a power scheme and a service's current state.
 */
using System;

namespace BrileTia.Core.Abstractions;

public sealed record PowerSchemeInfo(Guid Id, string Name);

public sealed record ServiceInfo(
    string Name,
    ServiceRunState State,
    ServiceStartMode StartMode,
    bool CanStop);
