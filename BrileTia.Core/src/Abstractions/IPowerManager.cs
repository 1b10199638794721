/*
 * Manages power schemes identified by GUIDs. It reads and switches the active scheme, lists,
 * copies and deletes schemes, writes single settings with separate AC and DC values, and gets or
 * sets the power mode.
 */
namespace BrileTia.Core.Abstractions;

public interface IPowerManager
{
    Guid? GetActiveScheme();
    bool SetActiveScheme(Guid scheme);
    IReadOnlyList<PowerSchemeInfo> GetSchemes();
    Guid? DuplicateScheme(Guid source, string friendlyName, Guid? destination = null);
    bool DeleteScheme(Guid scheme);
    bool WriteValue(Guid scheme, Guid subGroup, Guid setting, uint? acValue, uint? dcValue = null);
    PowerModeState GetPowerMode();
    bool SetPowerMode(PowerModeState mode);
}
