/*
 * Reads physical memory and commit without any privilege. The free and zeroed page count and the
 * standby purge first call EnsurePrivilege, which enables SeProfileSingleProcessPrivilege on the
 * process token. They then go through NtQuerySystemInformation or NtSetSystemInformation with the
 * same information class. A successful enable is cached in _privileged, so later calls skip the
 * token work. Every failure comes back as zeros, null or false rather than an exception.
 */
using System.Runtime.InteropServices;
using BrileTia.Core.Abstractions;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Physical memory and commit from GlobalMemoryStatusEx; the free and zeroed page lists and the
/// standby purge through the system memory-list information class, which needs
/// SeProfileSingleProcessPrivilege (held, disabled, by an elevated token).
/// </summary>
public sealed class WindowsMemoryManager : IMemoryManager
{
    /// <summary>
    /// Used both for the query, which reads the page lists, and for the set, which sends a purge
    /// command.
    /// </summary>
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const int MemoryPurgeLowPriorityStandbyList = 5;
    private const string ProfileSingleProcessPrivilege = "SeProfileSingleProcessPrivilege";
    /// <summary>
    /// Access rights requested for the process token; AdjustTokenPrivileges needs both.
    /// </summary>
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x0002;
    /// <summary>
    /// ERROR_NOT_ALL_ASSIGNED: the last error left by AdjustTokenPrivileges when the token does not
    /// hold the privilege.
    /// </summary>
    private const int ErrorNotAllAssigned = 1300;

    /// <summary>
    /// The privilege is enabled once per process; a failed attempt is tried again on the next call.
    /// </summary>
    private bool _privileged;

    public MemoryInfo GetMemoryInfo()
    {
        // The API requires dwLength to be set to the structure's size, 64 bytes, before the call.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // A failed call reports all zeros, not an exception. Otherwise, for example, TotalPageFile
        // 32 GiB and AvailPageFile 20 GiB give 12 GiB committed against a 32 GiB limit.
        if (!GlobalMemoryStatusEx(ref status)) return new MemoryInfo(0, 0, 0, 0);
        // The page-file fields are the commit limit and the commit still available.
        return new MemoryInfo(
            (long)status.ullTotalPhys,
            (long)status.ullAvailPhys,
            (long)(status.ullTotalPageFile - status.ullAvailPageFile),
            (long)status.ullTotalPageFile);
    }

    public long? GetFreeAndZeroBytes()
    {
        // Null, not zero, tells the caller the count could not be read.
        if (!EnsurePrivilege()) return null;
        // SYSTEM_MEMORY_LIST_INFORMATION: 22 ULONG_PTR page counts, ZeroPageCount and
        // FreePageCount first.
        int size = 22 * nint.Size;
        // 176 bytes in a 64-bit process, 88 in a 32-bit one.
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The returned length is ignored. Any status other than success gives null.
            if (NativeMethods.NtQuerySystemInformation(SystemMemoryListInformation, buffer, size, out _)
                != NativeMethods.StatusSuccess)
                return null;
            // For example, 1,000 zeroed pages plus 500,000 free pages make 501,000 pages, which is
            // about 2.05 GB at 4,096-byte pages.
            long pages = Marshal.ReadIntPtr(buffer, 0) + Marshal.ReadIntPtr(buffer, nint.Size);
            return pages * Environment.SystemPageSize;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public bool PurgeStandbyList(bool lowPriorityOnly = false)
    {
        if (!EnsurePrivilege()) return false;
        // The command is passed by reference as a 4-byte int, so the length given is sizeof(int).
        int command = lowPriorityOnly ? MemoryPurgeLowPriorityStandbyList : MemoryPurgeStandbyList;
        return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int))
            == NativeMethods.StatusSuccess;
    }

    private bool EnsurePrivilege()
    {
        // Once enabled, the privilege is never checked again for the life of this instance.
        if (_privileged) return true;
        if (!OpenProcessToken(NativeMethods.GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            return false;
        using (token)
        {
            // A null system name looks the privilege up on the local machine.
            if (!LookupPrivilegeValue(null, ProfileSingleProcessPrivilege, out var luid)) return false;
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // AdjustTokenPrivileges succeeds even when the token lacks the privilege; only the
            // last error then tells that nothing was enabled.
            _privileged = AdjustTokenPrivileges(token, false, ref privileges, 0, nint.Zero, nint.Zero)
                && Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
        }
        return _privileged;
    }

    /// <summary>
    /// Fields must stay in the native order for GlobalMemoryStatusEx to fill them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// The 64-bit locally unique identifier split into halves, as the native LUID is laid out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES holding exactly one LUID_AND_ATTRIBUTES.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// Returns an NTSTATUS and sets no last error, so only the return value is checked.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int systemInformationClass, ref int systemInformation,
        int systemInformationLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);

    /// <summary>
    /// A zero buffer length and null pointers mean the previous privilege state is not returned.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle tokenHandle, bool disableAllPrivileges,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previousState, nint returnLength);
}
