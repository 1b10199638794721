using BrileTia.Core.Abstractions;
using BrileTia.Core.Engine;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Games;

/// <summary>
/// What <see cref="AutoModeController.Update"/> wants its caller to do.
/// The controller only decides; the caller carries the action out.
/// </summary>
public enum AutoAction
{
    None,
    /// <summary>Arm <see cref="IFpsSource.Track"/> for the game, then <see cref="ModeEngine.Activate"/>.</summary>
    Activate,
    /// <summary><see cref="ModeEngine.Deactivate"/> after the game exited.</summary>
    DeactivateClean,
}

/// <summary>
/// Turns game detection into mode switching.
///
///  - **Start.** A detected game must stay detected for <see cref="StartDelay"/>
///    before it becomes the current game and a mode is activated.
///  - **Exit.** When the current game has been gone for <see cref="ExitGrace"/>,
///    the mode is deactivated again — but only if this controller turned it on.
///  - **Declined.** If the user turns the mode off for a game, it is not turned
///    back on for that game.
///  - **Restart.** A process with the same name replacing the current game is
///    followed without an exit.
///
/// It decides — the caller activates or deactivates.
/// </summary>
public sealed class AutoModeController : IGameTracker
{
    private readonly object _gate = new();
    public DetectedGame? CurrentGame { get { lock (_gate) return _current; } }
    public DetectedGame? PendingGame  { get { lock (_gate) return _pending; } }
    /// <summary>
    /// Returns a copy, so callers can enumerate it outside the lock while Update changes the set.
    /// </summary>
    public IReadOnlySet<ProcessKey> CurrentGames { get { lock (_gate) return new HashSet<ProcessKey>(_games); } }
    
    private readonly HashSet<ProcessKey> _games = [];
    private DetectedGame? _current;
    private bool _activatedByUs;
    private ProcessKey? _declinedFor;
    private DateTimeOffset? _exitSince;

    public bool Enabled { get; set; } = true;
    /// <summary>Sustained, not one sample — a launch splash is full-screen and loads the GPU too.</summary>
    public TimeSpan StartDelay { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long a game may go missing before it is deemed gone; without
    /// this a single missed sample would deactivate the mode.
    /// </summary>
    public TimeSpan ExitGrace { get; set; } = TimeSpan.FromSeconds(10);

    private DetectedGame? _pending;
    private DateTimeOffset _pendingSince;

    /// <summary>
    /// Called with <c>null</c> when the game is gone.
    /// </summary>
    public event Action<DetectedGame?>? GameChanged;

    /// <param name="currentGameAlive">false as soon as the recorded game has no process left.</param>
    /// <param name="activeMode">the mode currently on, or <c>Normal</c>.</param>
    /// <returns>
    /// <see cref="AutoAction.DeactivateClean"/> when the game is gone, the mode was
    /// turned on by this controller and is not <c>Normal</c>.
    /// </returns> 
    public AutoAction Update(DetectedGame? detected, bool currentGameAlive, ModeId activeMode, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_current is not null)
            {
                if (!currentGameAlive)
                {
                    // A process with the same name came back — a restart; follow the new process.
                    if (detected is not null && detected.Name.Equals(_current.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The restarted process takes over without resetting _activatedByUs or
                        // _declinedFor, so a declined game stays declined after a restart.
                        if (_declinedFor == _current.Key) _declinedFor = detected.Key;
                        Promote(detected);
                        _exitSince = null;
                        return AutoAction.None;
                    }
                    // The exit clock starts on the first tick the game is missing.
                    var since = _exitSince ??= now;
                    // Example: with ExitGrace of 10 s, missing at t=0 and still missing at t=9
                    // keeps the game; at t=10 it is dropped.
                    if (now - since < ExitGrace) return AutoAction.None;

                    // Captured before the reset below, which clears the flag.
                    var wasActivatedByUs = _activatedByUs;
                    _current = null;
                    _games.Clear();
                    _activatedByUs = false;
                    _declinedFor = null;
                    _exitSince = null;
                    // Raised inside the lock; a handler that calls back into this controller on
                    // another thread would block.
                    GameChanged?.Invoke(null);
                    // Only a mode this controller turned on is turned off again.
                    return wasActivatedByUs && activeMode != ModeId.Normal
                        ? AutoAction.DeactivateClean
                        : AutoAction.None;
                }
                else
                {
                    // Alive again — the blink was a window switch, not an exit.
                    _exitSince = null;
                    // A different game appearing while the current one is still alive must also
                    // stay detected for StartDelay before it replaces the current one.
                    if (detected is not null && detected.Key != _current.Key)
                    {
                        // Any change of pending key restarts the StartDelay clock.
                        if (_pending?.Key != detected.Key) { _pending = detected; _pendingSince = now; }
                        else if (now - _pendingSince >= StartDelay) Promote(detected);
                    }
                    else _pending = null;
                    // Still called on every tick while alive, so the mode is activated if Enabled
                    // was switched on after the game was found.
                    return MaybeActivate();
                }
            }

            // No game yet.
            if (detected is null) { _pending = null; return AutoAction.None; }

            // The first sighting only starts the clock, so activation never happens on the same
            // tick a game is first detected.
            if (_pending?.Key != detected.Key) { _pending = detected; _pendingSince = now; return AutoAction.None; }
            if (now - _pendingSince < StartDelay) return AutoAction.None;

            Promote(detected);
            return MaybeActivate();
        }
    }

    private void Promote(DetectedGame game)
    {
        _current = game; _pending = null; _games.Clear(); _games.Add(game.Key);
        GameChanged?.Invoke(game);
    }

    private AutoAction MaybeActivate()
    {
        // _activatedByUs makes Activate a one-time request per game, not a request repeated on
        // every tick.
        if (!Enabled || _current is null || _activatedByUs) return AutoAction.None;
        // The user took control for this game (turned the mode off, or set one); don't override it.
        if (_declinedFor == _current.Key) return AutoAction.None;
        _activatedByUs = true;
        return AutoAction.Activate;
    }

    /// <summary>
    /// The caller found the mode off without asking us.
    /// </summary>
    public void UserTookControl()
    {
        // Clearing _activatedByUs means that exiting this game will not turn off a mode the user
        // set.
        lock (_gate) { _activatedByUs = false; _declinedFor = _current?.Key; }
    }
}
