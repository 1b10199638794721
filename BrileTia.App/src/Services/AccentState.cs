namespace BrileTia.App.Services;

/// <summary>How the accent shows its mode: as it is while stable, carried toward grey while a change
/// is being applied or while restores are owed.</summary>
public enum AccentState { Stable, Applying, Problem }
