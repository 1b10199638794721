using BrileTia.App.Services;
using BrileTia.Core.Modes;
using Forms = System.Windows.Forms;

namespace BrileTia.App.Views;

/// <summary>
/// The notification-area icon. A left click shows or hides the widget; its menu offers show/hide,
/// boost on/off, the modes (the active one checked) and exit. The tooltip names the active mode.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _show, _boost, _exit;
    private readonly List<(ModeId Mode, Forms.ToolStripMenuItem Item)> _modes = [];
    private ModeId _mode;

    public TrayIcon(Action onToggleWidget, Action onToggleBoost, Action<ModeId> onChooseMode, Action onExit)
    {
        var menu = new Forms.ContextMenuStrip();
        _show = new Forms.ToolStripMenuItem("", null, (_, _) => onToggleWidget());
        _boost = new Forms.ToolStripMenuItem("", null, (_, _) => onToggleBoost());
        _exit = new Forms.ToolStripMenuItem("", null, (_, _) => onExit());
        menu.Items.Add(_show);
        menu.Items.Add(_boost);
        menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var mode in ModeCatalog.All)
        {
            var item = new Forms.ToolStripMenuItem("", null, (_, _) => onChooseMode(mode));
            _modes.Add((mode, item));
            menu.Items.Add(item);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(_exit);

        // No art of its own: the system's application icon.
        _icon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) onToggleWidget(); };
        RefreshTexts();
        _icon.Visible = true;
        Loc.I.LanguageChanged += RefreshTexts;
    }

    public void SetMode(ModeId mode)
    {
        _mode = mode;
        foreach (var (m, item) in _modes) item.Checked = m == mode;
        _icon.Text = Loc.Format("tray.tooltip", Loc.Get("mode." + mode));
    }

    private void RefreshTexts()
    {
        _show.Text = Loc.Get("tray.show");
        _boost.Text = Loc.Get("tray.boost");
        _exit.Text = Loc.Get("tray.exit");
        foreach (var (m, item) in _modes) item.Text = Loc.Get("mode." + m);
        _icon.ContextMenuStrip!.RightToLeft = Loc.I.IsArabic ? Forms.RightToLeft.Yes : Forms.RightToLeft.No;
        SetMode(_mode);
    }

    /// <summary>Hidden before it is disposed, so no ghost icon stays in the notification area.</summary>
    public void Dispose()
    {
        Loc.I.LanguageChanged -= RefreshTexts;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
