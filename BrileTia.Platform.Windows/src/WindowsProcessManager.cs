/*
 * Lists processes and acts on single processes and on the foreground window through Win32 and
 * native calls. Snapshot fills one reusable unmanaged buffer with the system process list under a
 * lock and parses it into entries, carrying image names from one scan to the next in two
 * dictionaries that are swapped. Every per-process action goes through Open, which returns a
 * handle only when the pid still has the creation time stored in the ProcessKey, so a key from an
 * old snapshot cannot reach a new process with the same pid. GetForeground works separately, on
 * window handles and monitor data.
 */
using System.Runtime.InteropServices;
using System.Text;
using BrileTia.Core.Abstractions;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

public sealed class WindowsProcessManager : IProcessManager
{
    /// <summary>
    /// GetForeground compares the whole mask, so a window counts as bordered only when every bit of
    /// this value is set in its style.
    /// </summary>
    private const long WsCaption = 0xC00000;

    /// <summary>
    /// Unmanaged buffer owned by this instance and reused by every Snapshot; only Grow replaces it,
    /// and it is touched only while _bufferGate is held.
    /// </summary>
    private nint _buffer;
    /// <summary>
    /// Byte size of _buffer, passed to the query as its capacity.
    /// </summary>
    private int _bufferSize;
    /// <summary>
    /// Guards _buffer, _bufferSize and both name dictionaries, since Parse swaps the dictionaries
    /// during a scan.
    /// </summary>
    private readonly object _bufferGate = new();
    // Image names cached per (pid, create time); rebuilt on every scan so exited processes drop out.
    private Dictionary<(int Pid, long CreateTimeTicks), string> _names = new(512);
    /// <summary>
    /// Scratch dictionary that Parse fills and then swaps with _names; after the swap it holds the
    /// previous scan's names until the next Parse clears it.
    /// </summary>
    private Dictionary<(int Pid, long CreateTimeTicks), string> _spareNames = new(512);

    public WindowsProcessManager()
    {
        CurrentProcessId = (int)NativeMethods.GetCurrentProcessId();
        // If the session lookup fails, the id falls back to 1 instead of throwing.
        CurrentSessionId = NativeMethods.ProcessIdToSessionId((uint)CurrentProcessId, out var sid) ? (int)sid : 1;
    }

    public int CurrentSessionId { get; }
    public int CurrentProcessId { get; }

    public IReadOnlyList<ProcessEntry> Snapshot()
    {
        lock (_bufferGate)
        {
            // The first call allocates 1 MiB (1 << 20 bytes); later calls reuse whatever size
            // earlier growth left.
            if (_buffer == nint.Zero) Grow(1 << 20);
            // At most six queries are made; a list that keeps outgrowing the buffer ends with an
            // empty result, as does any status other than success or length mismatch.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessInformation,
                    _buffer, _bufferSize, out var returned);
                // On length mismatch the buffer grows to the larger of the reported and current
                // sizes plus 256 KiB of slack; for example, returned = 1,300,000 with 1,048,576
                // allocated gives 1,562,144 bytes.
                if (status == NativeMethods.StatusInfoLengthMismatch)
                    Grow(Math.Max(returned, _bufferSize) + (256 << 10));
                else if (status != NativeMethods.StatusSuccess)
                    return Array.Empty<ProcessEntry>();
                else
                    return Parse(_buffer);
            }
            return Array.Empty<ProcessEntry>();
        }
    }

    private void Grow(int size)
    {
        // The old contents are discarded, because a grown buffer is always refilled by the next
        // query.
        if (_buffer != nint.Zero) Marshal.FreeHGlobal(_buffer);
        _buffer = Marshal.AllocHGlobal(size);
        _bufferSize = size;
    }

    private List<ProcessEntry> Parse(nint buffer)
    {
        // Capacity comes from the previous scan's process count plus headroom, with 64 as a floor.
        var result = new List<ProcessEntry>(Math.Max(64, _names.Count + 16));
        // Cleared here so that, by the swap, it holds only the keys seen in this scan.
        _spareNames.Clear();
        long offset = 0;
        while (true)
        {
            // Each record is read at its offset from the buffer start; NextEntryOffset gives the
            // distance to the following record.
            var current = (NativeMethods.SYSTEM_PROCESS_INFORMATION)Marshal.PtrToStructure(
                new nint(buffer.ToInt64() + offset),
                typeof(NativeMethods.SYSTEM_PROCESS_INFORMATION))!;
            var pid = (int)current.UniqueProcessId.ToInt64();
            // Keying on creation time as well as pid keeps a reused pid from picking up an exited
            // process's cached name.
            var key = (pid, current.CreateTime);
            if (!_names.TryGetValue(key, out var name))
            {
                // ImageName.Length counts UTF-16 bytes, so halving it gives characters; entries
                // without a name get "Idle" for pid 0 and "System" otherwise.
                if (current.ImageName.Buffer != nint.Zero && current.ImageName.Length > 0)
                    name = Marshal.PtrToStringUni(current.ImageName.Buffer, current.ImageName.Length / 2)!;
                else name = pid == 0 ? "Idle" : "System";
            }
            _spareNames[key] = name;
            result.Add(new ProcessEntry(
                pid,
                (int)current.InheritedFromUniqueProcessId.ToInt64(),
                name,
                (int)current.SessionId,
                current.CreateTime,
                current.UserTime + current.KernelTime,
                current.WorkingSetPrivateSize,
                (long)current.WorkingSetSize.ToUInt64(),
                (int)current.NumberOfThreads,
                (int)current.HandleCount));
            // A zero offset marks the last record.
            if (current.NextEntryOffset == 0) break;
            offset += current.NextEntryOffset;
        }
        (_names, _spareNames) = (_spareNames, _names);
        // The dictionaries have been swapped by now, so _names holds only this scan's processes,
        // and the older set is cleared on the next call.
        return result;
    }

    /// <summary>
    /// Returns an owned handle that callers dispose with using, or null; pids 4 and below are never
    /// opened. The limited-query right is always added to the requested access because the
    /// creation-time check below needs it.
    /// </summary>
    private static SafeProcessHandle? Open(ProcessKey key, uint access)
    {
        if (key.Pid <= 4) return null;
        var handle = NativeMethods.OpenProcess(access | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, key.Pid);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }
        // never act on a recycled pid
        if (!NativeMethods.GetProcessTimes(handle, out var created, out _, out _, out _) ||
            created != key.CreateTimeTicks)
        {
            handle.Dispose();
            return null;
        }
        return handle;
    }

    public bool TrySuspend(ProcessKey key)
    {
        using var handle = Open(key, NativeMethods.PROCESS_SUSPEND_RESUME);
        // NtSuspendProcess returns an NTSTATUS where 0 is success; a null handle from Open
        // short-circuits to false.
        return handle is not null && NativeMethods.NtSuspendProcess(handle) == 0;
    }

    public bool TryResume(ProcessKey key)
    {
        using var handle = Open(key, NativeMethods.PROCESS_SUSPEND_RESUME);
        return handle is not null && NativeMethods.NtResumeProcess(handle) == 0;
    }

    public string? TryGetImagePath(ProcessKey key)
    {
        // Access 0 still gets the limited-query right from Open, which is enough for the
        // image-name query.
        using var handle = Open(key, 0);
        if (handle is null) return null;
        var sb = new StringBuilder(1024);
        // size goes in as the capacity in characters and comes back as the count written, so the
        // string is cut to that length; longer paths make the call fail and return null.
        uint size = (uint)sb.Capacity;
        return NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, (int)size) : null;
    }

    public ProcessPriority? TryGetPriority(ProcessKey key)
    {
        using var handle = Open(key, 0);
        if (handle is null) return null;
        // Maps the five listed priority classes; any other value, including the 0 a failed call
        // returns, becomes null.
        return NativeMethods.GetPriorityClass(handle) switch
        {
            0x00000040 => ProcessPriority.Idle,
            0x00004000 => ProcessPriority.BelowNormal,
            0x00000020 => ProcessPriority.Normal,
            0x00008000 => ProcessPriority.AboveNormal,
            0x00000080 => ProcessPriority.High,
            _ => null,
        };
    }

    public bool TrySetPriority(ProcessKey key, ProcessPriority priority)
    {
        using var handle = Open(key, NativeMethods.PROCESS_SET_INFORMATION);
        if (handle is null) return false;
        // Normal and any other enum value fall to class 0x00000020, so no class outside these five
        // can be set here.
        uint value = priority switch
        {
            ProcessPriority.Idle => 0x00000040,
            ProcessPriority.BelowNormal => 0x00004000,
            ProcessPriority.AboveNormal => 0x00008000,
            ProcessPriority.High => 0x00000080,
            _ => 0x00000020,
        };
        return NativeMethods.SetPriorityClass(handle, value);
    }

    public ThrottleMasks? TryGetThrottle(ProcessKey key)
    {
        using var handle = Open(key, 0);
        if (handle is null) return null;
        // Version has to be set before the query; the call fills in both masks.
        var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE { Version = 1 };
        int size = Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>();
        try
        {
            return NativeMethods.GetProcessInformation(handle,
                NativeMethods.ProcessPowerThrottling, ref state, (uint)size)
                ? new ThrottleMasks(state.ControlMask, state.StateMask)
                : null;
        }
        catch (EntryPointNotFoundException)
        {
            // An EntryPointNotFoundException means the system library lacks this function, and it
            // is reported as no result.
            return null;
        }
    }

    public bool TrySetThrottle(ProcessKey key, ThrottleMasks masks)
    {
        using var handle = Open(key, NativeMethods.PROCESS_SET_INFORMATION);
        if (handle is null) return false;
        var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1,
            ControlMask = masks.Control,
            StateMask = masks.State,
        };
        uint size = (uint)Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>();
        try
        {
            if (NativeMethods.SetProcessInformation(handle, NativeMethods.ProcessPowerThrottling, ref state, size))
                return true;
            // Only a request that included IgnoreTimerResolution is retried, and only once.
            if ((masks.Control & ThrottleMasks.IgnoreTimerResolution) == 0) return false;
            // Retry without the timer-resolution bit, which some builds refuse.
            state.ControlMask &= ~ThrottleMasks.IgnoreTimerResolution;
            // The bit is cleared from the state mask as well, so the retried state matches its
            // control mask.
            state.StateMask &= ~ThrottleMasks.IgnoreTimerResolution;
            return NativeMethods.SetProcessInformation(handle, NativeMethods.ProcessPowerThrottling, ref state, size);
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public int? TryGetMemoryPriority(ProcessKey key)
    {
        using var handle = Open(key, 0);
        if (handle is null) return null;
        var info = new NativeMethods.MEMORY_PRIORITY_INFORMATION();
        try
        {
            if (!NativeMethods.GetProcessMemoryPriority(handle, 0, ref info,
                    (uint)Marshal.SizeOf<NativeMethods.MEMORY_PRIORITY_INFORMATION>())) return null;
            return (int)info.MemoryPriority;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    public bool TrySetMemoryPriority(ProcessKey key, int priority)
    {
        // Values outside 1 to 5 are rejected before any handle is opened.
        if (priority is < 1 or > 5) return false;
        using var handle = Open(key, NativeMethods.PROCESS_SET_INFORMATION);
        if (handle is null) return false;
        var info = new NativeMethods.MEMORY_PRIORITY_INFORMATION { MemoryPriority = (uint)priority };
        try
        {
            return NativeMethods.SetProcessMemoryPriority(handle, 0, ref info,
                (uint)Marshal.SizeOf<NativeMethods.MEMORY_PRIORITY_INFORMATION>());
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public bool IsAlive(ProcessKey key)
    {
        // Pids 4 and below are reported alive without any check, matching Open's refusal to touch
        // them.
        if (key.Pid <= 4) return true;
        using var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, key.Pid);
        // The fallback calls Snapshot, which takes the buffer lock and rescans every process, so
        // it costs a full scan.
        if (handle.IsInvalid)
        {
            // Elevated protected processes refuse even this right; fall back to the
            // snapshot, where a pid reused by another process fails the start-time match.
            return Marshal.GetLastWin32Error() == NativeMethods.ErrorAccessDenied &&
                   Snapshot().Any(p => p.Pid == key.Pid && p.CreateTimeTicks == key.CreateTimeTicks);
        }
        // A process counts as alive only when its creation time matches the key and its exit code
        // is still the active marker, since a handle can stay openable after the process exits.
        return NativeMethods.GetProcessTimes(handle, out var created, out _, out _, out _) &&
               created == key.CreateTimeTicks &&
               NativeMethods.GetExitCodeProcess(handle, out var code) &&
               code == NativeMethods.StillActive;
    }

    public bool TryCloseGracefully(ProcessKey key)
    {
        // Returns false for a dead process or when no window got the message; true only means
        // WM_CLOSE was posted, not that the process exited.
        if (!IsAlive(key)) return false;
        var targets = new List<nint>();
        // The callback returns true to keep enumerating, and it collects visible top-level windows
        // of the pid that have no owner, so owned windows such as dialogs are left out.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == key.Pid && NativeMethods.IsWindowVisible(hwnd) &&
                NativeMethods.GetWindow(hwnd, NativeMethods.GwOwner) == nint.Zero)
                targets.Add(hwnd);
            return true;
        }, nint.Zero);
        bool posted = false;
        // Every target is posted to even after one post succeeds; posted ends true if any post
        // worked.
        foreach (var hwnd in targets)
            posted |= NativeMethods.PostMessage(hwnd, NativeMethods.WmClose, nint.Zero, nint.Zero);
        return posted;
    }

    public ForegroundInfo? GetForeground()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        // Null for no foreground window, the shell or desktop window, a window whose pid reads as
        // 0, or the desktop and taskbar classes checked below.
        if (hwnd == nint.Zero || hwnd == NativeMethods.GetShellWindow() ||
            hwnd == NativeMethods.GetDesktopWindow()) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return null;

        var classNameBuf = new StringBuilder(64);
        NativeMethods.GetClassName(hwnd, classNameBuf, classNameBuf.Capacity);
        var className = classNameBuf.ToString();
        if (className is "WorkerW" or "Progman" or "Shell_TrayWnd") return null;

        // UWP windows are hosted by ApplicationFrameHost; the real process owns a CoreWindow child.
        if (className == "ApplicationFrameWindow")
        {
            uint hostPid = pid;
            // The callback stops at the first CoreWindow child owned by a process other than the
            // frame host and sets pid to that child's process; if no such child is found, the host
            // pid stays.
            NativeMethods.EnumChildWindows(hwnd, (child, _) =>
            {
                var childClass = new StringBuilder(64);
                NativeMethods.GetClassName(child, childClass, childClass.Capacity);
                NativeMethods.GetWindowThreadProcessId(child, out var childPid);
                if (childClass.ToString() != "Windows.UI.Core.CoreWindow" || childPid == hostPid) return true;
                pid = childPid;
                return false;
            }, nint.Zero);
        }

        // onPrimaryMonitor stays true when the window rect or monitor info cannot be read. Otherwise it
        // only reports whether the window sits on the primary monitor.
        bool fullscreen = false, onPrimaryMonitor = true;
        if (NativeMethods.GetWindowRect(hwnd, out var rect))
        {
            var monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MonitorDefaultToNearest);
            var info = new NativeMethods.MONITORINFO
            {
                cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFO>(),
            };
            if (monitor != nint.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
            {
                var monitorRect = info.rcMonitor;
                // Covering means each window edge reaches or passes the monitor edge; for monitor
                // 0,0,1920,1080 a window at -8,-8,1928,1088 qualifies, but with the caption bits
                // set it still is not fullscreen.
                bool coversMonitor = rect.Left <= monitorRect.Left && rect.Top <= monitorRect.Top &&
                                     rect.Right >= monitorRect.Right && rect.Bottom >= monitorRect.Bottom;
                bool bordered = (NativeMethods.GetWindowStyle(hwnd) & WsCaption) == WsCaption;
                // A maximized window is excluded even when it covers the monitor without caption
                // bits.
                fullscreen = coversMonitor && !bordered && !NativeMethods.IsZoomed(hwnd);
                onPrimaryMonitor = (info.dwFlags & NativeMethods.MonitorInfoPrimary) != 0;
            }
        }
        // When the geometry test fails, the shell notification state can still mark a Direct3D
        // full-screen app as fullscreen; an HRESULT of 0 means the state was read.
        if (!fullscreen && NativeMethods.SHQueryUserNotificationState(out var state) == 0)
            fullscreen = state == NativeMethods.QueryUserNotificationRunningD3dFullScreen;

        // Titles longer than the buffer are truncated.
        var title = new StringBuilder(256);
        NativeMethods.GetWindowText(hwnd, title, title.Capacity);
        return new ForegroundInfo((int)pid, fullscreen, title.ToString(), onPrimaryMonitor);
    }
}
