/*
 * Checks ActivityLog against a fresh temporary folder for each test, which Dispose deletes.
 * Entries past the capacity leave memory but still reach EntryAdded and the file. Lines are
 * written in invariant form whatever the current culture. A file over 2 MiB is moved to ".old"
 * before the next line, and a path that cannot be created leaves the entry in memory only.
 */
using System.Globalization;
using BrileTia.Core.Diagnostics;

namespace BrileTia.Tests;

public sealed class ActivityLogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("briletia-").FullName;
    /// <summary>
    /// The logs folder is not created here, so the first test relies on the log making it.
    /// </summary>
    private string LogPath => Path.Combine(_dir, "logs", "activity-log.txt");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Entries_are_capped_raised_and_written_to_the_log_file_in_invariant_form()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture would print 1.5 as "1,5", yet the file must hold "1.5"; finally puts the
        // thread's culture back so other tests are not affected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
            // With capacity 2 the third Add pushes the first entry out of Entries, while the event
            // and the file still see all three.
            var log = new ActivityLog(LogPath, capacity: 2, now: () => now);
            var raised = new List<ActivityEntry>();
            log.EntryAdded += raised.Add;

            log.Add(ActivityLevel.Info, "act.app.started", "1.0.0");
            // Two arguments are joined with " | " in the file line.
            log.Add(ActivityLevel.Warning, "act.app.slowsample", 1.5, 300);
            log.Add(ActivityLevel.Success, "act.engine.activated", "Gaming");

            Assert.Equal(["act.app.slowsample", "act.engine.activated"], log.Entries.Select(e => e.Key));
            Assert.Equal(3, raised.Count);
            Assert.Equal(
                ["2026-12-14 12:00:00 [Info] act.app.started 1.0.0",
                 "2026-12-14 12:00:00 [Warning] act.app.slowsample 1.5 | 300",
                 "2026-12-14 12:00:00 [Success] act.engine.activated Gaming"],
                File.ReadAllLines(LogPath));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void A_log_file_over_2_MiB_is_moved_to_old_and_an_unwritable_path_leaves_the_log_in_memory()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.WriteAllText(LogPath + ".old", "older");
        // One byte over 2 × 1024 × 1024, so the first Add moves it over the existing ".old", which
        // then has that length, and starts a file holding one line.
        using (var big = File.Create(LogPath)) big.SetLength(2 * 1024 * 1024 + 1);

        new ActivityLog(LogPath).Add(ActivityLevel.Info, "act.app.started", "1.0.0");
        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(LogPath + ".old").Length);
        Assert.Single(File.ReadAllLines(LogPath));

        // The parent of this path is a file, so no folder can be made there.
        var underAFile = Path.Combine(LogPath, "activity-log.txt");
        var log = new ActivityLog(underAFile);
        log.Add(ActivityLevel.Info, "act.app.started", "1.0.0");
        Assert.Single(log.Entries);
        Assert.False(File.Exists(underAFile));
    }
}
