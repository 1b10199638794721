/*
 * Records whether a registry value existed, its optional integer and whether it was a DWORD.
 */
namespace BrileTia.Core.Abstractions;

public sealed record RegistryDwordSnapshot(
    RegHive Hive,
    string KeyPath,
    string ValueName,
    bool Existed,
    int? Value,
    bool IsDword);
