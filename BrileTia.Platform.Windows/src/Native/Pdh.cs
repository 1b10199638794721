using System.Runtime.InteropServices;

namespace BrileTia.Platform.Windows.Native;

/// <summary>
/// Minimal PDH interop for <see cref="PdhCounters"/>'s held-handle counter
/// samplers. Lets us keep a PDH query open across polls instead of Process.Start'ing
/// a PowerShell subprocess that pays startup, Add-Type compile, and PDH
/// instance-enumeration cost on every refresh.
/// </summary>
internal static class Pdh
{
    public const uint PDH_FMT_DOUBLE = 0x00000200;
    public const uint PDH_FMT_NOCAP100 = 0x00008000;
    /// <summary>
    /// Status from an array call whose buffer is too small; the call is then repeated with the
    /// returned size.
    /// </summary>
    public const uint PDH_MORE_DATA = 0x800007D2;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    public static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    public static extern uint PdhAddEnglishCounter(nint query, string fullCounterPath, nint userData, out nint counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    public static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterValue")]
    public static extern uint PdhGetFormattedCounterValue(nint counter, uint format, nint type, out PDH_FMT_COUNTERVALUE value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    public static extern uint PdhGetFormattedCounterArray(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    public static extern uint PdhCloseQuery(nint query);

    /// <summary>CStatus: PDH_CSTATUS_VALID_DATA (0) or PDH_CSTATUS_NEW_DATA (1, first/only collection).</summary>
    public static bool IsValid(uint cstatus) => cstatus is 0 or 1;

    // Explicit layout so the union's double shares offset 8, dodging any doubt
    // about <double> member alignment under the CRT sequential algorithm.
    [StructLayout(LayoutKind.Explicit)]
    public struct PDH_FMT_COUNTERVALUE
    {
        [FieldOffset(0)] public uint CStatus;
        /// <summary>
        /// Offset 8 leaves a 4-byte gap after CStatus, so the union's double is read from the same
        /// place native code writes it; moving it breaks every read.
        /// </summary>
        [FieldOffset(8)] public double DoubleValue;
    }

    /// <summary>Layout of one PDH_FMT_COUNTERVALUE_ITEM_W element in a PdhGetFormattedCounterArrayW buffer.</summary>
    public struct PDH_FMT_COUNTERVALUE_ITEM
    {
        /// <summary>
        /// Pointer to the instance name string, owned by the array buffer and valid only while that
        /// buffer lives.
        /// </summary>
        public nint Name;
        public PDH_FMT_COUNTERVALUE Value;
    }

    /// <summary>Opens a query with one counter. Returns false if either step fails (stale/invalid path).</summary>
    public static bool TryOpenSingle(string englishPath, out nint query, out nint counter)
    {
        counter = nint.Zero;
        if (PdhOpenQuery(null, nint.Zero, out query) != 0)
        {
            query = nint.Zero;
            return false;
        }
        if (PdhAddEnglishCounter(query, englishPath, nint.Zero, out counter) != 0)
        {
            // The query is closed here because the caller gets zero handles on failure and could
            // never close it.
            PdhCloseQuery(query);
            query = nint.Zero;
            return false;
        }
        // Prime the query so the first read has a base sample to diff against.
        PdhCollectQueryData(query);
        return true;
    }

    /// <summary>
    /// Collects the query and reads a NOCAP100 double. Null on any failure, so
    /// the caller keeps its last good value (rate counters need two collections
    /// after handle open before they hold data).
    /// </summary>
    public static double? ReadSingle(nint query, nint counter)
    {
        // A zero query means the open failed or was never done, so no native call is made with it.
        if (query == nint.Zero || PdhCollectQueryData(query) != 0)
        {
            return null;
        }
        // Passing nint.Zero for type skips the counter-type output. NOCAP100 stops percentages
        // over 100, e.g. multi-core totals, being clipped to 100.
        if (PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, nint.Zero, out var value) != 0)
        {
            return null;
        }
        // A call can succeed while the value itself is flagged bad, so CStatus is checked too; NaN
        // or infinity is dropped so no caller stores a non-finite reading.
        if (!IsValid(value.CStatus) || double.IsNaN(value.DoubleValue) || double.IsInfinity(value.DoubleValue))
        {
            return null;
        }
        return value.DoubleValue;
    }
}
