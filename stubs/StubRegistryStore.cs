// Stands in for Windows: the registry's DWORD values, kept in memory. A value written reads back;
// a deleted one is absent.
using BrileTia.Core.Abstractions;

namespace BrileTia.Stubs;

public sealed class StubRegistryStore : IRegistryStore
{
    private readonly Dictionary<(RegHive, string, string), int> _values = new();

    public int? Value(RegHive hive, string keyPath, string valueName) =>
        _values.TryGetValue((hive, keyPath.ToLowerInvariant(), valueName.ToLowerInvariant()), out var v) ? v : null;

    public RegistryDwordSnapshot ReadDword(RegHive hive, string keyPath, string valueName)
    {
        var value = Value(hive, keyPath, valueName);
        return new RegistryDwordSnapshot(hive, keyPath, valueName, value is not null, value, value is not null);
    }

    public bool WriteDword(RegHive hive, string keyPath, string valueName, int value)
    {
        _values[(hive, keyPath.ToLowerInvariant(), valueName.ToLowerInvariant())] = value;
        // Always reports success here; the Windows registry can refuse a write, for example for
        // lack of access rights.
        return true;
    }

    public bool DeleteValue(RegHive hive, string keyPath, string valueName)
    {
        _values.Remove((hive, keyPath.ToLowerInvariant(), valueName.ToLowerInvariant()));
        return true;
    }
}
