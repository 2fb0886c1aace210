/*
 * Hosts a preview pane in a separate window whose toolbar buttons and keys mostly raise events
 * (refresh, dock, device choice, element mode) for the main window rather than acting themselves.
 * The main window reports state back through SetMode, SetDevice and SetFile. Window position,
 * size, maximized state and the always-on-top choice are read from SettingsService.Current at
 * construction and written back when the window closes or the toggle is clicked. Full screen hides
 * the header and border and remembers the previous window state so it can be restored.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>
/// Separat, dockbart förhandsgranskningsfönster.
/// Lägesknappar för att markera och redigera element i förhandsgranskningen,
/// samt helskärm (F11), uppdatering (F5) och alltid överst.
/// </summary>
public partial class PreviewWindow : Window
{
    /// <summary>
    /// True only while SetDevice sets the radio buttons, so that Device_Checked does not send the
    /// mirrored device back out as a DeviceChosen request.
    /// </summary>
    private bool _syncing;
    private bool _fullScreen;
    private WindowState _stateBeforeFullScreen;
    /// <summary>
    /// Holds the last mode passed to SetMode, which lets each toggle compute its request: clicking
    /// Select while in "select" asks for "off".
    /// </summary>
    private string _mode = "off"; // aktuellt element-läge, för toggle-styrning

    public PreviewWindow()
    {
        InitializeComponent();
        // LoadBounds runs after InitializeComponent because it reads MinWidth, MinHeight and Width
        // from the XAML.
        var s = SettingsService.Current;
        TopmostToggle.IsChecked = s.PreviewTopmost;
        Topmost = s.PreviewTopmost;
        LoadBounds();
    }

    public event Action? RefreshRequested;
    public event Action? DockRequested;
    public event Action<string>? DeviceChosen;

    /// <summary>Förfrågan om element-läge (select/edit/off); lägesändringen
    /// kommer tillbaka som <see cref="SetMode"/>.</summary>
    public event Action<string>? ModeChosen;

    /// <summary>Lägesknapparnas visuella tillstånd (anropas av huvudfönstret).</summary>
    public void SetMode(string mode)
    {
        // Raises no event, so calling it from a ModeChosen handler cannot loop; any mode other
        // than "select" or "edit" unchecks both toggles.
        _mode = mode;
        SelectModeToggle.IsChecked = mode == "select";
        EditModeToggle.IsChecked = mode == "edit";
    }

    /// <summary>
    /// Only a request; the mode takes effect once the main window calls SetMode.
    /// </summary>
    private void SelectMode_Click(object sender, RoutedEventArgs e)
        => ModeChosen?.Invoke(_mode == "select" ? "off" : "select");

    private void EditMode_Click(object sender, RoutedEventArgs e)
        => ModeChosen?.Invoke(_mode == "edit" ? "off" : "edit");

    /// <summary>Förhandsgranskningspanelen i fönstret.</summary>
    public PreviewPane Pane => PreviewArea;

    /// <summary>Signalerar att fönstret stängs som del av programavslutningen.</summary>
    public bool ClosingForShutdown { get; set; }

    /// <summary>Visar vilken fil som just nu förhandsgranskas (och om den är uppkopplad live).</summary>
    public void SetFile(string? fileName, bool live)
    {
        FileText.Text = fileName ?? "Ingen fil";
        Title = fileName is null ? "Förhandsgranskning – WebForge" : $"{fileName} – Förhandsgranskning";
        LiveBadge.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Speglar responsiv vy från mitten-vyn.</summary>
    public void SetDevice(string tag, string label)
    {
        _syncing = true;
        DeviceDesktop.IsChecked = tag == "Desktop";
        DeviceTablet.IsChecked = tag == "Tablet";
        DeviceMobile.IsChecked = tag == "Mobile";
        DeviceLabel.Text = label;
        _syncing = false;
    }

    private void LoadBounds()
    {
        var s = SettingsService.Current;

        var virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

        // använd sparad plats om den är rimlig och ligger på (minst delvis) synlig skärm
        if (s.PreviewWidth >= MinWidth && s.PreviewHeight >= MinHeight)
        {
            var saved = new Rect(s.PreviewLeft, s.PreviewTop, s.PreviewWidth, s.PreviewHeight);
            // The test area is a strip 30 high along the saved top edge, inset 40 on each side.
            // With Left 100 and Width 800 it spans x 140 to 860. Math.Max(1, …) keeps the strip at
            // least 1 wide when the saved width is 80 or less.
            if (virtualScreen.IntersectsWith(new Rect(saved.Left + 40, saved.Top, Math.Max(1, saved.Width - 80), 30)))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = saved.Left; Top = saved.Top; Width = saved.Width; Height = saved.Height;
                return;
            }
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        // A virtual screen more than 100 wider than the primary screen is treated as having an
        // extra monitor. A negative VirtualScreenLeft means that monitor lies left of the primary
        // one, so the window goes 60 in from its left edge; otherwise it goes just right of the
        // primary screen.
        if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth + 100)
        {
            // det finns en extra bildskärm – placera förhandsgranskningen där
            Left = SystemParameters.VirtualScreenLeft < 0
                ? SystemParameters.VirtualScreenLeft + 60
                : SystemParameters.PrimaryScreenWidth + 60;
            Top = 60;
        }
        else
        {
            // en skärm: placera som högerspalt över arbetsytan
            Left = Math.Max(0, SystemParameters.WorkArea.Right - Width - 20);
            Top = 40;
        }
    }

    // ------------------------------------------------------------------
    // Fönsterlivscykel
    // ------------------------------------------------------------------
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        NativeMethods.ApplyTitleBar(this);
        if (SettingsService.Current.PreviewMaximized) WindowState = WindowState.Maximized;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Leaving full screen first means the stored state and bounds describe the window as it
        // was before full screen, not the borderless maximized one.
        if (_fullScreen) ExitFullScreen();
        var s = SettingsService.Current;
        // When the window is maximized or minimized, RestoreBounds supplies its normal size, and
        // an empty rectangle leaves the previously saved bounds unchanged.
        var b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (!b.IsEmpty)
        {
            s.PreviewLeft = b.Left; s.PreviewTop = b.Top; s.PreviewWidth = b.Width; s.PreviewHeight = b.Height;
        }
        s.PreviewMaximized = WindowState == WindowState.Maximized;
        SettingsService.Save(false);
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so these keys are caught before the focused child sees them; Escape
    /// is only consumed while in full screen.
    /// </summary>
    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F5:
                RefreshRequested?.Invoke();
                e.Handled = true;
                break;
            case Key.F11:
                if (_fullScreen) ExitFullScreen(); else EnterFullScreen();
                e.Handled = true;
                break;
            case Key.Escape:
                if (_fullScreen) { ExitFullScreen(); e.Handled = true; }
                break;
        }
    }

    /// <summary>Helskärm: döljer rubrikraden och maximerar fönstret utan ram.</summary>
    private void EnterFullScreen()
    {
        // Captured before any change so ExitFullScreen can return to Normal or Maximized as it
        // was.
        _stateBeforeFullScreen = WindowState;
        _fullScreen = true;
        Header.Visibility = Visibility.Collapsed;
        WindowStyle = WindowStyle.None;
        // Passing through Normal makes the next assignment a real state change, so the maximize is
        // applied again under the borderless style.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;  // lämna ev. maximerat tillstånd först
        WindowState = WindowState.Maximized;
    }

    private void ExitFullScreen()
    {
        _fullScreen = false;
        Header.Visibility = Visibility.Visible;
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = _stateBeforeFullScreen;
    }

    private void Device_Checked(object sender, RoutedEventArgs e)
    {
        // Also fires when SetDevice checks a button, which _syncing filters out; the button's Tag
        // must be a string such as "Desktop".
        if (_syncing || sender is not RadioButton r || r.Tag is not string tag) return;
        DeviceChosen?.Invoke(tag);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshRequested?.Invoke();

    private void DevTools_Click(object sender, RoutedEventArgs e)
        => Pane.OpenDevTools();

    private void FullScreen_Click(object sender, RoutedEventArgs e) => EnterFullScreen();

    private void Dock_Click(object sender, RoutedEventArgs e) => DockRequested?.Invoke();

    private void Topmost_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and comparing with true treats null as off.
        Topmost = TopmostToggle.IsChecked == true;
        SettingsService.Current.PreviewTopmost = Topmost;
        SettingsService.Save(false);
    }
}
