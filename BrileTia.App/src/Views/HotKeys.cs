using System.Windows.Interop;

namespace BrileTia.App.Views;

/// <summary>
/// The global hot keys of opt.hotkeys, registered on the widget's window: Ctrl+Alt+N shows or
/// hides the widget, Ctrl+Alt+G turns the boost on or off, Ctrl+Alt+F1..F4 pick the four modes.
/// Released on Dispose.
/// </summary>
public sealed class HotKeys : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    private const uint VkN = 0x4E, VkG = 0x47, VkF1 = 0x70;

    private readonly nint _hwnd;
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = [];

    public HotKeys(WidgetWindow window, Action toggleWidget, Action toggleBoost, Action<int> selectModeByIndex)
    {
        _hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(WndProc);
        Register(1, VkN, toggleWidget);
        Register(2, VkG, toggleBoost);
        // F1..F4 are the plates' positions 1..4.
        for (int i = 1; i <= 4; i++)
        {
            int index = i;
            Register(2 + i, VkF1 + (uint)i - 1, () => selectModeByIndex(index));
        }
    }

    /// <summary>A key another program already holds is skipped; the others still work.</summary>
    private void Register(int id, uint vk, Action action)
    {
        if (NativeUi.RegisterHotKey(_hwnd, id, ModControl | ModAlt | ModNoRepeat, vk)) _actions[id] = action;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotKey && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            action();
        }
        return 0;
    }

    public void Dispose()
    {
        foreach (var id in _actions.Keys) NativeUi.UnregisterHotKey(_hwnd, id);
        _actions.Clear();
        _source.RemoveHook(WndProc);
    }
}
