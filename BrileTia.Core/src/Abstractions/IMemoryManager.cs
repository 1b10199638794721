/*
 * Reports memory figures and purges the standby list, either fully or, when lowPriorityOnly is
 * set, only its low-priority part.
 */
namespace BrileTia.Core.Abstractions;

public interface IMemoryManager
{
    MemoryInfo GetMemoryInfo();
    long? GetFreeAndZeroBytes();
    bool PurgeStandbyList(bool lowPriorityOnly = false);
}
