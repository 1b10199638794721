/*
 * Loads and saves application settings as indented JSON at a single path. Load reads the file and
 * Parse tries a strict deserialize. If that fails, Parse copies the file aside as .broken and
 * removes the property each error points at until the rest deserializes. Load then runs Normalize,
 * and defaults replace settings it throws on. BackupBroken's _broken flag tells Load that a
 * salvage happened.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrileTia.Core.Modes;

namespace BrileTia.Core.Settings;

public sealed class SettingsStore(string path)
{
    private readonly string _path = path;
    /// <summary>Set by the load that had to copy the file aside as .broken.</summary>
    private bool _broken;

    public string FilePath => _path;

    /// <param name="ok">false when a settings file was there but could not be used in full, so
    /// defaults stand in for some or all of it.</param>
    public AppSettings Load(out bool ok)
    {
        AppSettings? loaded = null;
        var found = false;
        // Reset on each load, so an earlier failure does not mark this one as not ok.
        _broken = false;
        try
        {
            found = File.Exists(_path);
            if (found)
                loaded = Parse(File.ReadAllText(_path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            loaded = null;
        }

        var settings = loaded ?? new AppSettings();
        try
        {
            settings.Normalize();
        }
        catch (Exception)
        {
            BackupBroken();
            settings = new AppSettings();
            settings.Normalize();
        }
        // A missing file with defaults gives true; a file salvaged by dropping one property gives
        // false, because BackupBroken set _broken.
        ok = !_broken && (loaded is not null || !found);
        return settings;
    }

    private AppSettings? Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(json, Options);
        }
        catch (JsonException)
        {
            BackupBroken();
        }

        JsonNode? node;
        try { node = JsonNode.Parse(json); } catch (JsonException) { return null; }
        if (node is not JsonObject root) return null;

        // Each pass removes one offending property, so at most 32 bad properties are dropped
        // before giving up with null.
        for (var i = 0; i < 32; i++)
        {
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(root, Options);
            }
            catch (JsonException ex)
            {
                if (!RemoveOffender(root, ex.Path))
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;
    }

    private static bool RemoveOffender(JsonObject root, string? path)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith("$.", StringComparison.Ordinal))
            return false;

        // "$.Modes.Gaming.Speed" yields Modes, Gaming, Speed and removes only the Gaming mode;
        // "$.Limits[2]" removes the whole Limits property.
        var segments = path[2..].Split('.', 3);

        if (segments.Length >= 2 && segments[0] == "Modes")
        {
            if (root["Modes"] is JsonObject modes)
                return modes.Remove(segments[1].Split('[')[0]);
        }
        return root.Remove(segments[0].Split('[')[0]);
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // The settings file is replaced only once the full text is written, so a failed write
        // leaves just the .tmp file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, _path, overwrite: true);
    }

    private void BackupBroken()
    {
        _broken = true;
        try { File.Copy(_path, _path + ".broken", overwrite: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new ModeIdJsonConverter(), new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
