namespace BrileTia.Core.Abstractions;

/// <summary>
/// The one-time offer at startup to run elevated; never a per-request relaunch.
/// </summary>
public interface IElevation
{
    void EnsureElevated(string dataDir);
}
