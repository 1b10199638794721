using System.Collections.Generic;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Engine;

namespace BrileTia.Core.Games
{
    /// <summary>Tests build engine contexts against this instead of the live database.</summary>
    public sealed class StaticGameTracker : IGameTracker
    {
        /// <summary>
        /// Shared instance, so adding to its Games set changes it for every user.
        /// </summary>
        public static readonly StaticGameTracker None = new();
        public HashSet<ProcessKey> Games { get; } = new();
        public IReadOnlySet<ProcessKey> CurrentGames => Games;
    }
}
