/*
 * Checks PresentMonCsvParser, which turns a CSV line into a frame time in milliseconds once a
 * header has named the column. It also checks FrameStats, which keeps timed frame times and gives
 * FPS, a one-percent low and a frame count, either up to a given time or for a window between two
 * times.
 */
using BrileTia.Core.Metrics;

namespace BrileTia.Tests;

public class FpsTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void PresentMon_lines_of_a_process_become_an_fps_reading_and_a_window_of_readings()
    {
        var parser = new PresentMonCsvParser();
        var stats = new FrameStats();
        var now = T0;
        // The header has FrameTime rather than msBetweenPresents; the rows give 100 frames of 20
        // ms, then 200 of 10 ms.
        var lines = new List<string> { "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,FrameTime,CPUBusy" };
        for (var i = 0; i < 300; i++) lines.Add($"cs2.exe,300,0x1,DXGI,0,{(i < 100 ? "20.0" : "10.000")},1.5");

        // Each frame is stamped at the running sum of frame times, so the 20 ms frames end at T0 +
        // 20 ms through T0 + 2 s.
        foreach (var line in lines)
            if (parser.ParseLine(line) is { } ms)
                stats.Add(now += TimeSpan.FromMilliseconds(ms), ms);

        var reading = stats.Compute(now)!;
        Assert.Equal((100, 50, 101), (Math.Round(reading.Fps, 6), Math.Round(reading.OnePercentLow, 6), reading.Frames));
        var window = stats.Window(T0.AddSeconds(1), T0.AddSeconds(2))!;
        // Between 1 s and 2 s only 20 ms frames end, 50 of them, giving 50 FPS.
        Assert.Equal((50, 50, 50), (Math.Round(window.Fps, 6), Math.Round(window.OnePercentLow, 6), window.Frames));
    }

    [Fact]
    public void The_parser_reads_only_below_a_header_follows_a_new_one_and_skips_what_it_cannot_read()
    {
        var parser = new PresentMonCsvParser();
        // A data line before any header is ignored, and the header line itself yields nothing.
        Assert.Null(parser.ParseLine("cs2.exe,300,16.6"));
        Assert.Null(parser.ParseLine("Application,ProcessID,msBetweenPresents"));
        Assert.True(parser.HasHeader);
        Assert.Equal(16.6, parser.ParseLine("cs2.exe,300,16.6"));
        // Zero, text, a missing column and an empty line all give null.
        Assert.Null(parser.ParseLine("cs2.exe,300,0"));
        Assert.Null(parser.ParseLine("cs2.exe,300,n/a"));
        Assert.Null(parser.ParseLine("cs2.exe,300"));
        Assert.Null(parser.ParseLine(""));
        // A new header moves the column, and later lines are read by it.
        Assert.Null(parser.ParseLine("MsBetweenPresents,Application"));
        Assert.Equal(8.3, parser.ParseLine("8.3,cs2.exe"));
    }

    [Fact]
    public void Frame_stats_drop_implausible_frames_forget_old_ones_and_need_enough_of_them()
    {
        var stats = new FrameStats();
        // Zero, negative, NaN and over-5000 ms frame times are dropped, leaving nothing to
        // compute.
        foreach (var ms in new[] { 0, -5, double.NaN, 5001 }) stats.Add(T0, ms);
        Assert.Null(stats.Compute(T0));

        // Nine frames are too few for a window, and by 2 s they are too old for Compute, yet at
        // 500 ms Compute counts all nine.
        for (var i = 0; i < 9; i++) stats.Add(T0.AddMilliseconds(10 * i), 10);
        Assert.Null(stats.Window(T0, T0.AddSeconds(1)));
        Assert.Null(stats.Compute(T0.AddSeconds(2)));
        Assert.Equal(9, stats.Compute(T0.AddMilliseconds(500))!.Frames);

        stats.Add(T0.AddSeconds(91), 10);
        // A frame at 91 s leaves Compute with that frame alone.
        Assert.Equal(1, stats.Compute(T0.AddSeconds(91))!.Frames);
        Assert.Null(stats.Window(T0, T0.AddSeconds(2)));
    }
}
