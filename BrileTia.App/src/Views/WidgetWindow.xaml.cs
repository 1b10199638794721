using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BrileTia.App.Services;
using BrileTia.App.ViewModels;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.App.Views;

/// <summary>
/// The widget's window. It shows <see cref="WidgetViewModel"/>, keeps the layer the view-model
/// names (on top, normal, on the desktop), follows its compact and full widths, and reports the
/// size and position the user leaves it at. A user's close only asks (<see cref="CloseRequested"/>)
/// until <see cref="AllowClose"/>.
/// </summary>
public partial class WidgetWindow : Window
{
    private const int WmExitSizeMove = 0x0232;

    private readonly WidgetViewModel _vm;
    private nint _hwnd;
    private bool _allowClose;
    private WidgetLayer? _layer;
    // The owner WPF gave the window, kept while the desktop owns it.
    private nint? _ownerBeforeDesktop;
    private bool? _keyboard;
    // The width of the full face as the user last left it; the compact face is always its own width.
    private double? _fullWidth;

    public event Action? CloseRequested;
    public event Action<double, double>? SizeSaved;
    public event Action<int, int>? PositionChanged;

    public WidgetWindow(WidgetViewModel vm, int? x, int? y, double? width, double? height)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        _fullWidth = width;
        if (height is { } h) Height = h;
        if (x is { } left && y is { } top)
        {
            Left = left;
            Top = top;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ApplyWidth();
        ApplyFlow();
        SetAccentBorder(vm.ActiveMode == ModeId.Normal ? Color.FromRgb(49, 50, 54) : AccentPalette.For(vm.ActiveMode));

        // A new leaf or apps tab can change the face; the width follows the view-model.
        vm.TabChanged += ApplyWidth;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(WidgetViewModel.NeedsKeyboard) or "") ApplyKeyboard();
        };
        Loc.I.LanguageChanged += ApplyFlow;
    }

    public void SetAccentBorder(Color color) => Chrome.BorderBrush = AccentPalette.Brush(color);

    /// <summary>Creates the window handle before the window is first shown.</summary>
    public void EnsureHandleCreated() => new WindowInteropHelper(this).EnsureHandle();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        ApplyKeyboard();
        ApplyLayer(reassert: true);
    }

    /// <summary>
    /// Puts the window in the layer the view-model names: OnTop is topmost; OnDesktop is owned by
    /// the desktop, so Show desktop (Win+D) leaves it shown, and sits under every app; Normal is an
    /// ordinary window on the taskbar. Reassert applies it again even when the layer is unchanged,
    /// after the window was shown or restored.
    /// </summary>
    public void ApplyLayer(bool reassert = false)
    {
        ApplyWidth();
        var layer = _vm.Layer;
        if (layer == _layer && !reassert) return;
        _layer = layer;
        // Leaving the desktop gives back WPF's own owner before WPF is told the new layer.
        if (layer != WidgetLayer.OnDesktop && _ownerBeforeDesktop is { } owner)
        {
            NativeUi.SetOwner(_hwnd, owner);
            _ownerBeforeDesktop = null;
        }
        Topmost = layer == WidgetLayer.OnTop;
        ShowInTaskbar = layer == WidgetLayer.Normal;
        if (_hwnd == 0) return;
        if (layer == WidgetLayer.OnDesktop)
        {
            _ownerBeforeDesktop ??= NativeUi.SetOwner(_hwnd, NativeUi.DesktopOwner);
            NativeUi.SendToBottom(_hwnd);
        }
        else if (layer == WidgetLayer.OnTop) NativeUi.BringToTopmost(_hwnd);
    }

    /// <summary>
    /// Another window came to the front: a desktop widget goes back under it, an on-top one
    /// takes the top of the topmost band again.
    /// </summary>
    public void OnForegroundChanged(nint hwnd)
    {
        if (_hwnd == 0 || hwnd == _hwnd || !IsVisible) return;
        if (_layer == WidgetLayer.OnDesktop) NativeUi.SendToBottom(_hwnd);
        else if (_layer == WidgetLayer.OnTop) NativeUi.BringToTopmost(_hwnd);
    }

    /// <summary>From now on a close closes the window; the app is leaving.</summary>
    public void AllowClose()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            CloseRequested?.Invoke();
        }
        base.OnClosing(e);
    }

    private void ApplyWidth()
    {
        var width = _vm.Compact ? _vm.WindowWidth : _fullWidth ?? _vm.WindowWidth;
        if (Width != width) Width = width;
    }

    private void ApplyFlow() =>
        FlowDirection = Loc.I.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// The widget takes no focus from the app in front, except while the name box of the app
    /// picker is open: then it takes the keyboard, and the box the focus.
    /// </summary>
    private void ApplyKeyboard()
    {
        var needs = _vm.NeedsKeyboard;
        if (_hwnd == 0 || needs == _keyboard) return;
        _keyboard = needs;
        NativeUi.SetNoActivate(_hwnd, !needs);
        if (!needs) return;
        Activate();
        // The box shows once the picker's layout has run.
        Dispatcher.InvokeAsync(() => FilterBox.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>The end of a move or resize by the user is when its position and size are saved.</summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmExitSizeMove)
        {
            PositionChanged?.Invoke((int)Math.Round(Left), (int)Math.Round(Top));
            if (!_vm.Compact) _fullWidth = ActualWidth;
            SizeSaved?.Invoke(_fullWidth ?? _vm.WindowWidth, ActualHeight);
        }
        return 0;
    }

    private void OnDragArea(object sender, MouseButtonEventArgs e)
    {
        if (!_vm.Locked && e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnPlateEnter(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ModeItemViewModel plate }) _vm.BeginPreview(plate.Id);
    }

    private void OnPlateLeave(object sender, MouseEventArgs e) => _vm.EndPreview();
}

/// <summary>
/// True when the bound value reads as the parameter (an enum name, a number, True or False): as
/// Visible/Collapsed for a Visibility, as a bool otherwise. Checking a radio button writes the
/// parameter back.
/// </summary>
public sealed class Is : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var same = string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture), parameter as string, StringComparison.Ordinal);
        return targetType == typeof(Visibility) ? same ? Visibility.Visible : Visibility.Collapsed : same;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not true || parameter is not string p) return Binding.DoNothing;
        return targetType.IsEnum ? Enum.Parse(targetType, p) : System.Convert.ChangeType(p, targetType, CultureInfo.InvariantCulture);
    }
}
