namespace BrileTia.Core.Games;

/// <summary>
/// A game EXE found on disk: path relative to the install folder, size in
/// bytes, and whether a UnityPlayer.dll sits next to it.
/// </summary>
public sealed record ExeFile(string RelativePath, long SizeBytes, bool HasUnityPlayerNextToIt);

/// <summary>A game installed through Steam.</summary>
public sealed record SteamApp(string AppId, string Name, string InstallDir);

/// <summary>A game installed through Epic Games Launcher.</summary>
public sealed record EpicApp(string Name, string InstallDir, string LaunchExecutable);
