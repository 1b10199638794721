namespace BrileTia.App.ViewModels;

/// <summary>
/// The leaf on screen. Impact and Live come first and share one index; the sections follow in rail
/// order, then the first-run Setup.
/// </summary>
public enum PaneView { Impact, Live, Telemetry, Scan, Compare, Loadout, Activity, Options, Setup }

/// <summary>A section opened as its own leaf, by name from OpenSectionCommand; None when none is.</summary>
public enum Section { None, Telemetry, Scan, Compare, Loadout, Activity, Options }
