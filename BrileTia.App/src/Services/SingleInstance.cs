namespace BrileTia.App.Services;

/// <summary>
/// One running ZenteRa per Windows session, held as a named mutex in the session's Local\
/// namespace. A process that finds the instance taken hands its wish to the running one through
/// the events App listens on (Local\ZenteRa.Show, .Restore, .Quit) and does not run itself.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string Prefix = @"Local\ZenteRa";

    /// <summary>How long --quit waits for the running instance to say it is leaving.</summary>
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(30);

    private Mutex? _mutex;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// The instance when this process owns it (also for --quit and --restore with nobody else
    /// running: the caller then restores and exits itself). Otherwise null, after signalling the
    /// running instance: --quit asks it to restore and exit and waits until it is leaving, --restore
    /// asks it to restore, anything else asks it to show the widget. <paramref name="code"/> is the
    /// exit code for this process then: 0 once the signal is delivered, 3 when the instance did not
    /// start leaving in time, 1 when the signal could not be given.
    /// </summary>
    public static SingleInstance? Claim(bool wantQuit, bool wantRestore, out int code)
    {
        Mutex? mutex;
        // An instance running elevated holds a mutex an unelevated process may not even open; it is
        // taken all the same.
        try { mutex = new Mutex(false, Prefix); }
        catch (UnauthorizedAccessException) { mutex = null; }
        bool owned = false;
        try { owned = mutex?.WaitOne(0) == true; }
        // The last owner died without releasing it; the instance is free and now ours.
        catch (AbandonedMutexException) { owned = true; }
        if (owned)
        {
            code = 0;
            return new SingleInstance(mutex!);
        }
        mutex?.Dispose();
        code = Signal(wantQuit ? "Quit" : wantRestore ? "Restore" : "Show", waitForLeaving: wantQuit);
        return null;
    }

    private static int Signal(string name, bool waitForLeaving)
    {
        try
        {
            // Leaving is opened before Quit is set, so a Set that follows at once is not missed; it is
            // manual-reset and stays set once the instance has started to leave.
            using var leaving = waitForLeaving
                ? new EventWaitHandle(false, EventResetMode.ManualReset, Prefix + ".Leaving")
                : null;
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, Prefix + "." + name))
                signal.Set();
            return leaving is null || leaving.WaitOne(QuitWait) ? 0 : 3;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return 1;
        }
    }

    /// <summary>Releases the instance; a second call does nothing.</summary>
    public void Dispose()
    {
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is null) return;
        // Only the owning thread may release it; from any other thread Windows frees it when the
        // process ends.
        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        mutex.Dispose();
    }
}
