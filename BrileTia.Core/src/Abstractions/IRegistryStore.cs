/*
 * Reads, writes and deletes 32-bit DWORD registry values under either the current-user or the
 * local-machine hive.
 */
namespace BrileTia.Core.Abstractions;

public enum RegHive { CurrentUser, LocalMachine }

public interface IRegistryStore
{
    RegistryDwordSnapshot ReadDword(RegHive hive, string keyPath, string valueName);
    bool WriteDword(RegHive hive, string keyPath, string valueName, int value);
    bool DeleteValue(RegHive hive, string keyPath, string valueName);
}
