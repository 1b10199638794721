using System.Runtime.InteropServices;
using Microsoft.Win32;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Metrics;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

/// <summary>
/// System counters on held PDH queries, one query per counter so a counter missing on this machine
/// leaves the others working. Opening enumerates every GPU adapter and engine instance and can take
/// seconds, which is why the program opens it through DeferredCounters.
/// </summary>
public sealed class PdhCounters : ISystemCounters, IDisposable
{
    private const uint Format = Pdh.PDH_FMT_DOUBLE | Pdh.PDH_FMT_NOCAP100;
    /// <summary>The display adapter device class, whose driver keys carry each adapter's memory size.</summary>
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private readonly object _gate = new();
    private readonly (nint Query, nint Counter) _cpu, _diskIdle, _network, _gpuEngines, _gpuMemory;
    private readonly long _gpuDedicatedTotal;
    private bool _disposed;

    // Last good values: a read that fails keeps the previous one.
    private double _cpuPercent, _diskActivePercent, _networkBytesPerSec;
    private long _gpuDedicatedUsed;
    private IReadOnlyList<GpuEngineReading> _engines = Array.Empty<GpuEngineReading>();

    public PdhCounters()
    {
        // Processor Utility is what Task Manager shows; older systems only have Processor Time.
        _cpu = Open(@"\Processor Information(_Total)\% Processor Utility");
        if (_cpu.Query == nint.Zero) _cpu = Open(@"\Processor(_Total)\% Processor Time");
        _diskIdle = Open(@"\PhysicalDisk(_Total)\% Idle Time");
        _network = Open(@"\Network Interface(*)\Bytes Total/sec");
        _gpuEngines = Open(@"\GPU Engine(*)\Utilization Percentage");
        _gpuMemory = Open(@"\GPU Adapter Memory(*)\Dedicated Usage");
        _gpuDedicatedTotal = ReadDedicatedTotal();
    }

    public CounterReading Read()
    {
        lock (_gate)
        {
            if (_disposed) return new CounterReading(0, 0, 0, Array.Empty<GpuEngineReading>(), 0, 0);

            if (Pdh.ReadSingle(_cpu.Query, _cpu.Counter) is { } cpu) _cpuPercent = cpu;
            // Active time is what the disk was not idle.
            if (Pdh.ReadSingle(_diskIdle.Query, _diskIdle.Counter) is { } idle)
                _diskActivePercent = Math.Clamp(100 - idle, 0, 100);

            double network = 0;
            if (ReadArray(_network, (_, value) => network += value)) _networkBytesPerSec = network;

            var engines = new List<GpuEngineReading>();
            if (ReadArray(_gpuEngines, (name, value) =>
                {
                    if (GpuMath.TryParseEngineInstance(name, out int pid, out string key, out string type))
                        engines.Add(new GpuEngineReading(pid, key, type, value));
                }))
                _engines = engines;

            // The busiest adapter stands for the GPU, matching the largest adapter's total.
            double used = 0;
            if (ReadArray(_gpuMemory, (_, value) => used = Math.Max(used, value))) _gpuDedicatedUsed = (long)used;

            return new CounterReading(_cpuPercent, _diskActivePercent, _networkBytesPerSec, _engines,
                _gpuDedicatedUsed, _gpuDedicatedTotal);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var (query, _) in new[] { _cpu, _diskIdle, _network, _gpuEngines, _gpuMemory })
                if (query != nint.Zero) Pdh.PdhCloseQuery(query);
        }
    }

    private static (nint Query, nint Counter) Open(string path) =>
        Pdh.TryOpenSingle(path, out nint query, out nint counter) ? (query, counter) : (nint.Zero, nint.Zero);

    /// <summary>
    /// Collects a wildcard counter and hands each valid instance to <paramref name="item"/>. False
    /// when the counter is not open or the read fails, so the caller keeps its last value.
    /// </summary>
    private static bool ReadArray((nint Query, nint Counter) c, Action<string, double> item)
    {
        if (c.Query == nint.Zero || Pdh.PdhCollectQueryData(c.Query) != 0) return false;
        uint size = 0;
        // The first call only reports the buffer size; no instances at all is a valid, empty read.
        uint status = Pdh.PdhGetFormattedCounterArray(c.Counter, Format, ref size, out uint count, nint.Zero);
        if (status == 0 && count == 0) return true;
        if (status != Pdh.PDH_MORE_DATA || size == 0) return false;
        nint buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Pdh.PdhGetFormattedCounterArray(c.Counter, Format, ref size, out count, buffer) != 0) return false;
            int stride = Marshal.SizeOf<Pdh.PDH_FMT_COUNTERVALUE_ITEM>();
            for (int i = 0; i < count; i++)
            {
                var entry = Marshal.PtrToStructure<Pdh.PDH_FMT_COUNTERVALUE_ITEM>(buffer + i * stride);
                double value = entry.Value.DoubleValue;
                if (!Pdh.IsValid(entry.Value.CStatus) || !double.IsFinite(value)) continue;
                // The name points into the buffer, so it is copied before the buffer is freed.
                item(Marshal.PtrToStringUni(entry.Name) ?? "", value);
            }
            return true;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// The largest dedicated memory any display adapter's driver reports, in bytes; 0 when none
    /// can be read.
    /// </summary>
    private static long ReadDedicatedTotal()
    {
        long total = 0;
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            foreach (string name in adapters?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var adapter = adapters!.OpenSubKey(name);
                    // The 64-bit value holds sizes of 4 GB and more; older drivers write only the
                    // 32-bit one, as a DWORD or as four bytes.
                    long bytes = (adapter?.GetValue("HardwareInformation.qwMemorySize")
                            ?? adapter?.GetValue("HardwareInformation.MemorySize")) switch
                    {
                        long q => q,
                        int d => (uint)d,
                        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b),
                        _ => 0,
                    };
                    total = Math.Max(total, bytes);
                }
                // "Properties" and similar subkeys refuse to open.
                catch (System.Security.SecurityException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return total;
    }
}
