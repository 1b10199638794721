namespace BrileTia.App.Views;

/// <summary>
/// Calls back with the new foreground window each time it changes, until disposed. The hook is
/// out of context, so the callback runs on the thread that created the watcher (the UI thread),
/// from its message loop.
/// </summary>
public sealed class ForegroundWatcher : IDisposable
{
    private const uint EventSystemForeground = 0x0003, WinEventOutOfContext = 0;

    // Held in a field: the hook calls through this delegate, so it must live as long as the hook.
    private readonly NativeUi.WinEventProc _proc;
    private nint _hook;

    public ForegroundWatcher(Action<nint> onForegroundChanged)
    {
        _proc = (_, _, hwnd, _, _, _, _) => onForegroundChanged(hwnd);
        _hook = NativeUi.SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _proc, 0, 0, WinEventOutOfContext);
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        NativeUi.UnhookWinEvent(_hook);
        _hook = 0;
    }
}
