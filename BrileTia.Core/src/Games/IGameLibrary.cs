/*
 * Lists installed games with support for cancellation, and LastScanComplete flags the outcome of
 * the previous scan.
 */
namespace BrileTia.Core.Games;

public interface IGameLibrary
{
    IReadOnlyList<InstalledGame> Scan(CancellationToken cancel);
    bool LastScanComplete { get; }
}
