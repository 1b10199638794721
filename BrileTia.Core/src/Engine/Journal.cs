using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTia.Core.Modes;

namespace BrileTia.Core.Engine
{
    /// <summary>One applied tweak. The tweak writes whatever it needs into StateJson — the engine never looks inside.</summary>
    public sealed class JournalEntry
    {
        public required string TweakId { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public string StateJson { get; set; } = "{}";

        /// <summary>
        /// A JSON null yields a fresh default instance instead of null; malformed JSON still
        /// throws.
        /// </summary>
        public T GetState<T>() where T : new() =>
            JsonSerializer.Deserialize<T>(StateJson, Journal.JsonOptions) ?? new T();

        public void SetState<T>(T state) =>
            StateJson = JsonSerializer.Serialize(state, Journal.JsonOptions);
    }

    public sealed class Journal
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Shared by the file store, the memory store and entry state, so a change here alters the
        /// on-disk format for all of them.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new ModeIdJsonConverter(), new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        public int Version { get; set; } = CurrentVersion;
        public ModeId Mode { get; set; }
        public string Reason { get; set; } = "";
        public DateTimeOffset ActivatedAt { get; set; }
        public JournalStatus Status { get; set; }
        public List<JournalEntry> Entries { get; set; } = new();
    }

    /// <summary>Atomic file store: every write is a whole-file replace via a temp file.</summary>
    public sealed class FileJournalStore : IJournalStore
    {
        private readonly string _path;

        public FileJournalStore(string path) => _path = path;

        public string FilePath => _path;

        public Journal? Load()
        {
            // The rotated copy gets a chance if the main file is unreadable (I don't trust Windows sharing
            // rules to never lock a file mid-write).
            foreach (var candidate in new[] { _path, _path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    // Falls through to the .bak copy when the main file is missing, unparsable,
                    // locked or denied.
                    var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(candidate), Journal.JsonOptions);
                    if (journal != null)
                    {
                        // An empty journal isn't worth surfacing, recovering, or warning about — clear it instead.
                        if (journal.Entries.Count == 0)
                        {
                            // This removes both the main and the rotated copy, even when the empty
                            // journal came from .bak.
                            Delete();
                            return null;
                        }
                        return journal;
                    }
                }
                catch (JsonException)
                {
                    // Try the rotated copy next.
                }
                catch (IOException)
                {
                    // Locked — try the rotated copy next.
                }
                catch (UnauthorizedAccessException)
                {
                    // Same as IOException: try the rotated copy next.
                }
            }
            return null;
        }

        public void Save(Journal journal)
        {
            // Fails if the directory cannot be created; ModeEngine.Save turns that into a logged
            // false.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            var json = JsonSerializer.Serialize(journal, Journal.JsonOptions);
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
                writer.Flush();
                // Forced to disk before the rename, so the main file is never replaced by content
                // that is still in a cache.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(_path))
            {
                // The previous main file becomes .bak before it is overwritten, which gives Load
                // its fallback.
                File.Copy(_path, _path + ".bak", overwrite: true);
            }
            // Replacing by rename means a crash leaves either the old file or the new one, never a
            // half-written one.
            File.Move(tmp, _path, overwrite: true);
        }

        public bool Delete()
        {
            var clean = true;
            // The .tmp file is deleted too, so a crash between write and move leaves nothing
            // behind.
            foreach (var p in new[] { _path, _path + ".bak", _path + ".tmp" })
            {
                try
                {
                    if (File.Exists(p))
                    {
                        File.Delete(p);
                    }
                }
                catch (IOException)
                {
                    clean = false;
                }
                catch (UnauthorizedAccessException)
                {
                    clean = false;
                }
            }
            return clean;
        }
    }

    /// <summary>In-memory store for tests: serializes through JSON in both directions so callers can't share state.</summary>
    public sealed class MemoryJournalStore : IJournalStore
    {
        private string? _json;
        public int SaveCount { get; private set; }
        public bool FailSaves { get; set; }

        public Journal? Load()
        {
            if (_json == null)
            {
                return null;
            }
            var journal = JsonSerializer.Deserialize<Journal>(_json, Journal.JsonOptions);
            // Counts as absent when the journal or its entries are null, or when entries is empty.
            return journal?.Entries?.Count > 0 ? journal : null;   // an empty journal is nothing to recover — mirror the file store
        }

        public void Save(Journal journal)
        {
            if (FailSaves)
            {
                // Simulates a write failure so tests can drive the engine's Save returning false
                // and the Checkpoint throw.
                throw new IOException("disk full");
            }
            _json = JsonSerializer.Serialize(journal, Journal.JsonOptions);
            SaveCount++;
        }

        public bool Delete()
        {
            _json = null;
            return true;
        }

        public bool HasJournal => _json != null;
    }
}
