using System.ComponentModel;
using System.Diagnostics;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Metrics;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Frame rate of one process from a PresentMon console run (ETW, no injection; it needs
/// administrator rights). The user puts PresentMon next to the program or in its tools folder;
/// without it IsAvailable is false and nothing runs.
/// </summary>
public sealed class PresentMonFps : IFpsSource, IDisposable
{
    /// <summary>A session name of our own, so a run left behind by a crash is stopped at the next start.</summary>
    private const string SessionName = "ZenteRa";

    private readonly IActivityLog _log;
    private readonly string? _exe;
    private readonly FrameStats _frames = new();
    private readonly object _gate = new();
    private volatile Process? _process;
    /// <summary>The process being measured, 0 for none.</summary>
    private int _pid;

    public PresentMonFps(IActivityLog log)
    {
        _log = log;
        _exe = Find(AppContext.BaseDirectory) ?? Find(Path.Combine(AppContext.BaseDirectory, "tools"));
    }

    public bool IsAvailable => _exe is not null;

    /// <summary>
    /// Starts measuring <paramref name="pid"/>; called on every detection pass, so the same pid is a
    /// no-op. One run per process: a run that ended or failed is not started again until another
    /// process is tracked.
    /// </summary>
    public void Track(int pid)
    {
        lock (_gate)
        {
            if (_exe is null || pid == _pid) return;
            StopLocked();
            _pid = pid;
            var parser = new PresentMonCsvParser();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(_exe,
                    $"-process_id {pid} -output_stdout -session_name {SessionName} -stop_existing_session -terminate_on_proc_exit")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                },
            };
            // Lines arrive one at a time on a pool thread; each is stamped with its arrival time.
            // Lines still buffered from a run already stopped are dropped.
            process.OutputDataReceived += (_, e) =>
            {
                if (_process == process && e.Data is not null && parser.ParseLine(e.Data) is { } ms)
                    _frames.Add(DateTimeOffset.UtcNow, ms);
            };
            _process = process;
            try
            {
                process.Start();
                process.BeginOutputReadLine();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                _process = null;
                process.Dispose();
                _log.Add(ActivityLevel.Warning, "act.app.error", "PresentMon: " + ex.Message);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopLocked();
            _pid = 0;
        }
    }

    /// <summary>Null while no frame arrived in the last second.</summary>
    public FpsReading? Read() => _frames.Compute(DateTimeOffset.UtcNow);

    /// <summary>Null when fewer than ten frames fall in the span, so the comparison uses the samples.</summary>
    public FpsReading? Window(DateTimeOffset from, DateTimeOffset to) => _frames.Window(from, to);

    public void Dispose() => Stop();

    private void StopLocked()
    {
        var process = _process;
        _process = null;
        _frames.Clear();
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { /* already gone */ }
        process.Dispose();
    }

    /// <summary>The first PresentMon executable in the folder, such as PresentMon.exe or PresentMon-2.3.0-x64.exe.</summary>
    private static string? Find(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "PresentMon*.exe").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
