namespace BrileTia.App.Services;

/// <summary>What a library scan left in the found games: how many there are, how many per library,
/// and how many are new since the scan before (0 on the first scan).</summary>
public sealed record LibraryScanResult(int Games, IReadOnlyDictionary<string, int> BySource, int Added);

/// <summary>One running image name of this session: its lowercased name, the private memory of all
/// its processes and how many there are.</summary>
public sealed record RunningApp(string Name, long PrivateBytes, int Count);
