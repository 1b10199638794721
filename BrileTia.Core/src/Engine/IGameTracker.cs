/*
 * Exposes the set of process keys currently recognised as running games.
 */
namespace BrileTia.Core.Engine;

public interface IGameTracker
{
    IReadOnlySet<BrileTia.Core.Abstractions.ProcessKey> CurrentGames { get; }
}
