namespace BrileTia.Core.Games;

/// <summary>A game installed on this machine, and how we learned of it.</summary>
public sealed record InstalledGame(string Name, string Source, string? InstallDir, IReadOnlyList<string> Executables);
