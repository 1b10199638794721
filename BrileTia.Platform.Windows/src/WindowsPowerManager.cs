/*
 * Reads and changes Windows power plans and power modes through powrprof exports. Plans are listed
 * by index, named, copied, deleted and given AC/DC setting values, and GUID buffers allocated by
 * the API are copied out and then freed with LocalFree. Power modes use the user-configured AC/DC
 * mode calls when those exports exist and fall back to the overlay scheme calls otherwise. The
 * SingleSlot flag in PowerModeState records which path produced a state, so SetPowerMode can write
 * it back the same way.
 */
using System.Runtime.InteropServices;
using BrileTia.Core.Abstractions;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

/// <summary>Power plans and power modes via powrprof.dll.</summary>
public sealed class WindowsPowerManager : IPowerManager
{
    public Guid? GetActiveScheme()
    {
        // A failure code or a null pointer yields null; otherwise the GUID is copied out before
        // finally frees the API's buffer.
        if (NativeMethods.PowerGetActiveScheme(nint.Zero, out nint ptr) != NativeMethods.ERROR_SUCCESS || ptr == nint.Zero)
            return null;
        try { return Marshal.PtrToStructure<Guid>(ptr); }
        finally { NativeMethods.LocalFree(ptr); }
    }

    public bool SetActiveScheme(Guid scheme) =>
        NativeMethods.PowerSetActiveScheme(nint.Zero, ref scheme) == NativeMethods.ERROR_SUCCESS;

    public IReadOnlyList<PowerSchemeInfo> GetSchemes()
    {
        var schemes = new List<PowerSchemeInfo>();
        const uint bufferSize = 16; // sizeof(GUID)
        // Enumeration stops at ERROR_NO_MORE_ITEMS, on any other error, or after index 63, so at
        // most 64 schemes are returned.
        for (uint index = 0; index < 64; index++)
        {
            Guid scheme = Guid.Empty;
            uint size = bufferSize;
            uint result = NativeMethods.PowerEnumerate(
                nint.Zero, nint.Zero, nint.Zero,
                NativeMethods.ACCESS_SCHEME, index, ref scheme, ref size);
            if (result == NativeMethods.ERROR_NO_MORE_ITEMS)
                break;
            if (result != NativeMethods.ERROR_SUCCESS)
                break;
            schemes.Add(new PowerSchemeInfo(scheme, ReadName(scheme)));
        }
        return schemes;
    }

    private static string ReadName(Guid scheme)
    {
        uint size = 0;
        // With a null buffer this call only reports the needed size in bytes; a size of zero or
        // above 4096 falls back to the GUID text.
        NativeMethods.PowerReadFriendlyName(nint.Zero, ref scheme, nint.Zero, nint.Zero, nint.Zero, ref size);
        if (size == 0 || size > 4096)
            return scheme.ToString();
        nint buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (NativeMethods.PowerReadFriendlyName(nint.Zero, ref scheme, nint.Zero, nint.Zero, buffer, ref size)
                != NativeMethods.ERROR_SUCCESS)
                return scheme.ToString();
            // The name is read as a null-terminated UTF-16 string from the buffer, which finally
            // frees on every path.
            return Marshal.PtrToStringUni(buffer) ?? scheme.ToString();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public Guid? DuplicateScheme(Guid source, string friendlyName, Guid? destination = null)
    {
        Guid newScheme;
        // With a destination, the API gets a pointer to this buffer; if it hands back a different
        // pointer, that one is LocalFree'd, while finally always frees the buffer allocated here.
        if (destination is { } chosen)
        {
            // Pre-fill an unmanaged buffer with the chosen GUID and let the API write the new scheme there.
            nint guidPtr = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.StructureToPtr(chosen, guidPtr, false);
                nint destRef = guidPtr;
                if (NativeMethods.PowerDuplicateScheme(nint.Zero, ref source, ref destRef) != NativeMethods.ERROR_SUCCESS)
                    return null;
                newScheme = Marshal.PtrToStructure<Guid>(destRef);
                if (destRef != guidPtr)
                    NativeMethods.LocalFree(destRef);
            }
            finally { Marshal.FreeHGlobal(guidPtr); }
        }
        else
        {
            // Without a destination, the API allocates the new GUID itself, and a null result
            // counts as failure.
            nint destRef = nint.Zero;
            if (NativeMethods.PowerDuplicateScheme(nint.Zero, ref source, ref destRef) != NativeMethods.ERROR_SUCCESS || destRef == nint.Zero)
                return null;
            try { newScheme = Marshal.PtrToStructure<Guid>(destRef); }
            finally { NativeMethods.LocalFree(destRef); }
        }

        // The name goes in as UTF-16 bytes plus a terminating null, so "Boost" becomes 12 bytes;
        // the write's result is ignored, so the new GUID is returned even if naming fails.
        byte[] utf16 = System.Text.Encoding.Unicode.GetBytes(friendlyName + "\0");
        NativeMethods.PowerWriteFriendlyName(nint.Zero, ref newScheme, nint.Zero, nint.Zero, utf16, (uint)utf16.Length);
        return newScheme;
    }

    public bool DeleteScheme(Guid scheme) =>
        NativeMethods.PowerDeleteScheme(nint.Zero, ref scheme) == NativeMethods.ERROR_SUCCESS;

    public bool WriteValue(Guid scheme, Guid subGroup, Guid setting, uint? acValue, uint? dcValue)
    {
        // Each side is written only when its value is given; ok turns false if any attempted write
        // fails, and with both values null the result is true.
        bool ok = true;
        if (acValue is { } ac)
            ok &= NativeMethods.PowerWriteACValueIndex(nint.Zero, ref scheme, ref subGroup, ref setting, ac) == NativeMethods.ERROR_SUCCESS;
        if (dcValue is { } dc)
            ok &= NativeMethods.PowerWriteDCValueIndex(nint.Zero, ref scheme, ref subGroup, ref setting, dc) == NativeMethods.ERROR_SUCCESS;
        return ok;
    }

    public PowerModeState? GetPowerMode()
    {
        // The user-configured AC/DC power modes; builds without these exports fall through.
        try
        {
            if (NativeMethods.PowerGetUserConfiguredACPowerMode(out Guid ac) == NativeMethods.ERROR_SUCCESS)
            {
                // A failed DC read still returns the AC mode, with Dc set to null.
                Guid? dcMode = NativeMethods.PowerGetUserConfiguredDCPowerMode(out Guid dc) == NativeMethods.ERROR_SUCCESS ? dc : null;
                return new PowerModeState(ac, dcMode, false);
            }
        }
        catch (EntryPointNotFoundException) { }

        // Otherwise report the overlay scheme as a single slot.
        try
        {
            if (NativeMethods.PowerGetActualOverlayScheme(out Guid live) == NativeMethods.ERROR_SUCCESS)
                return new PowerModeState(live, null, true);
        }
        catch (EntryPointNotFoundException) { }
        try
        {
            if (NativeMethods.PowerGetEffectiveOverlayScheme(out Guid effective) == NativeMethods.ERROR_SUCCESS)
                return new PowerModeState(effective, null, true);
        }
        catch (EntryPointNotFoundException) { }
        return null;
    }

    public bool SetPowerMode(PowerModeState mode)
    {
        // A two-slot state set through the user-configured calls; if those exports are missing,
        // control falls through to the overlay path.
        if (!mode.SingleSlot)
        {
            try
            {
                Guid ac = mode.Ac;
                if (NativeMethods.PowerSetUserConfiguredACPowerMode(ref ac) != NativeMethods.ERROR_SUCCESS)
                    return false;
                if (mode.Dc is { } dc)
                {
                    if (NativeMethods.PowerSetUserConfiguredDCPowerMode(ref dc) != NativeMethods.ERROR_SUCCESS)
                        return false;
                }
                return true;
            }
            catch (EntryPointNotFoundException) { }
        }

        // Overlay fallback: the DC slot applies on battery, the AC slot otherwise; a single slot
        // holds its one value in AC on either source.
        try
        {
            // ACLineStatus 0 means the machine is off AC power; if the status call fails, the AC
            // slot is chosen.
            bool onBattery = NativeMethods.GetSystemPowerStatus(out NativeMethods.SYSTEM_POWER_STATUS status) && status.ACLineStatus == 0;
            Guid? target = onBattery && !mode.SingleSlot ? mode.Dc : mode.Ac;
            // On battery with no DC value, nothing is changed and the call counts as successful.
            if (target is not { } guid)
                return true;
            return NativeMethods.PowerSetActiveOverlayScheme(guid) == NativeMethods.ERROR_SUCCESS;
        }
        catch (EntryPointNotFoundException) { return false; }
    }
}
