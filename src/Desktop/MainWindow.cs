/*
 * Hosts the dashboard web application inside a WPF window. An embedded WebView2 browser shows the
 * dashboard, a toolbar holds external-browser, overlay-URL, reload, log-toggle and optional
 * account actions, and a bottom pane shows log lines. A DispatcherTimer polls the UiLogSink every
 * 250 ms and appends the lines on the UI thread, keeping at most 3000 of them. On Loaded, the host
 * start and the WebView2 setup run at the same time, and the browser navigates only when both
 * succeed. Closing is held back until the host has stopped, within a 10-second timeout, and the
 * host stopping on its own also closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using evneRix.Account;
using evneRix.Config;

namespace evneRix.Desktop;

/// <summary>
/// The evnerix.live Windows host: the dashboard server running behind a
/// WPF window, with the race-control dashboard embedded next to a live log
/// panel. F5 reloads the dashboard, and the window's close button shuts
/// everything down gracefully.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The host is used throughout the window: its services supply AccountService, its Lifetime
    /// closes the window, and it is started and stopped from here.
    /// </summary>
    private readonly WebApplication _app;
    private readonly DashboardOptions _dashboard;
    private readonly UiLogSink _logs;
    /// <summary>
    /// This control exists from construction, but CoreWebView2 stays null until InitWebViewAsync
    /// completes, which is why the Reload calls use ?..
    /// </summary>
    private readonly WebView2 _web = new();

    // Dark slate theme colours.
    static readonly Brush Background0 = Freeze(new SolidColorBrush(Color.FromRgb(0x0d, 0x11, 0x17)));
    static readonly Brush Background1 = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22)));
    static readonly Brush Border0 = Freeze(new SolidColorBrush(Color.FromRgb(0x30, 0x36, 0x3d)));
    static readonly Brush Text0 = Freeze(new SolidColorBrush(Color.FromRgb(0xc9, 0xd1, 0xd9)));
    static readonly Brush TextMuted = Freeze(new SolidColorBrush(Color.FromRgb(0x8b, 0x94, 0x9e)));
    static readonly Brush Warn = Freeze(new SolidColorBrush(Color.FromRgb(0xe3, 0xb3, 0x41)));
    static readonly Brush Error = Freeze(new SolidColorBrush(Color.FromRgb(0xf8, 0x51, 0x49)));

    /// <summary>
    /// This is the upper bound on log pane items. With 3000 items already shown, adding one more
    /// makes AddLogLine remove item 0.
    /// </summary>
    private const int MaxLogLines = 3000;

    private readonly ListBox _logList = new();
    private readonly TextBlock _status = new();
    private readonly DispatcherTimer _logTimer;
    /// <summary>
    /// The log row starts at 180 px with a 60 px floor. ToggleLog zeroes both when hiding the pane,
    /// so this same instance must be the row added to the grid.
    /// </summary>
    private readonly RowDefinition _logRow = new() { Height = new GridLength(180), MinHeight = 60 };
    private readonly RowDefinition _splitterRow = new() { Height = new GridLength(5) };
    /// <summary>
    /// This remembers the row height while the log is hidden, so showing it again restores any size
    /// the user dragged with the splitter.
    /// </summary>
    private GridLength _lastLogHeight = new(180);
    /// <summary>
    /// _closing is set once when shutdown begins and blocks re-entry. _stopped means the host has
    /// stopped, so the next Closing pass may proceed.
    /// </summary>
    private bool _closing;
    private bool _stopped;

    public MainWindow(WebApplication app, DashboardOptions dashboard, UiLogSink logs)
    {
        _app = app;
        _dashboard = dashboard;
        _logs = logs;

        Title = $"evnerix.live {AccountService.DisplayVersion} – Race Control";
        Width = 1600;
        Height = 960;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Background0;

        Content = BuildLayout();

        // The timer runs at Background priority on this window's dispatcher. Log lines written
        // from any thread therefore reach the ListBox only on the UI thread, in batches rather
        // than one UI call per line.
        _logTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => PumpLogs(), Dispatcher);
        _logTimer.Start();

        // Startup waits for Loaded so the window and its WebView2 control are in the visual tree
        // before initialisation.
        Loaded += async (_, _) => await StartAsync();

        // The host can stop on its own – close the window then instead of
        // leaving a UI with nothing behind it.
        app.Lifetime.ApplicationStopping.Register(() => Dispatcher.BeginInvoke(() =>
        {
            // The callback runs off the UI thread, hence BeginInvoke. When the user started the
            // close, _closing is already true and no second Close is issued.
            if (!_closing)
                Close();
        }));
    }

    // -- layout ------------------------------------------------------------

    private UIElement BuildLayout()
    {
        // The grid has four rows: the toolbar sized to its content, the browser taking the
        // remaining space with a 200 px floor, the 5 px splitter, and the log pane. ToggleLog
        // resizes the last two.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // toolbar
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 }); // browser
        root.RowDefinitions.Add(_splitterRow);
        root.RowDefinitions.Add(_logRow);

        // ----- toolbar -----
        var bar = new DockPanel { LastChildFill = true, Background = Background1, Height = 34 };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
        buttons.Children.Add(MakeButton("Open in browser", "Open the dashboard in your default browser",
            (_, _) => OpenExternal(_dashboard.Url)));
        buttons.Children.Add(MakeButton("Copy overlay URL", "Copy the OBS browser-source URL to the clipboard",
            (_, _) => CopyOverlayUrl()));
        buttons.Children.Add(MakeButton("Reload", "Reload the dashboard (F5)",
            (_, _) => _web.CoreWebView2?.Reload()));
        buttons.Children.Add(MakeButton("Log", "Show or hide the log pane", (_, _) => ToggleLog()));
        // GetRequiredService throws if AccountService is not registered. The account button is
        // added only when IsHosted is true.
        var account = _app.Services.GetRequiredService<AccountService>();
        if (account is { IsHosted: true })
            buttons.Children.Add(MakeAccountButton(account));
        // The buttons are docked right and added before the status text, so with LastChildFill the
        // status TextBlock fills the remaining width on the left.
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);

        _status.Foreground = TextMuted;
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new Thickness(10, 0, 0, 0);
        _status.Text = "Starting…";
        bar.Children.Add(_status);

        var barBorder = new Border { Child = bar, BorderBrush = Border0, BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(barBorder, 0);
        root.Children.Add(barBorder);

        // ----- embedded browser -----
        _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x0d, 0x11, 0x17);
        Grid.SetRow(_web, 1);
        root.Children.Add(_web);

        // ----- splitter + log -----
        var splitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Border0,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Rows,
        };
        // PreviousAndNext resizes the browser row above and the log row below. Because both rows
        // have a MinHeight, dragging stops at 200 px and at 60 px.
        Grid.SetRow(splitter, 2);
        root.Children.Add(splitter);

        _logList.Background = Background0;
        _logList.Foreground = Text0;
        _logList.BorderThickness = new Thickness(0);
        _logList.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _logList.FontSize = 12;
        _logList.SelectionMode = SelectionMode.Extended;
        // Disabling horizontal scrolling makes each TextBlock wrap at the pane width instead of
        // growing sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(_logList, ScrollBarVisibility.Disabled);
        // Ctrl+C copies the selected lines, the same as the Copy menu item.
        _logList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                CopySelectedLogLines();
        };
        var copyItem = new MenuItem { Header = "Copy" };
        copyItem.Click += (_, _) => CopySelectedLogLines();
        var clearItem = new MenuItem { Header = "Clear" };
        // Clear removes only the displayed items. Later ticks keep adding new lines from the sink.
        clearItem.Click += (_, _) => _logList.Items.Clear();
        _logList.ContextMenu = new ContextMenu { Items = { copyItem, clearItem } };
        Grid.SetRow(_logList, 3);
        root.Children.Add(_logList);

        return root;
    }

    /// <summary>
    /// This is the shared factory that gives every toolbar button the same colours, spacing and
    /// hand cursor.
    /// </summary>
    private static Button MakeButton(string text, string tip, RoutedEventHandler onClick)
    {
        Button button = new()
        {
            Content = text,
            ToolTip = tip,
            Margin = new Thickness(3, 4, 3, 4),
            Padding = new Thickness(10, 0, 10, 0),
            Foreground = Text0,
            Background = Background0,
            BorderBrush = Border0,
            Cursor = Cursors.Hand,
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Builds a button whose menu shows usage and billing actions. The local SetPlan updates the
    /// items and the tooltip in place, so a refresh result relabels everything without rebuilding
    /// the menu.
    /// </summary>
    private Button MakeAccountButton(AccountService account)
    {
        // MakeButton needs a handler here. The handler that opens the menu is attached further
        // down, once the menu exists.
        Button button = MakeButton(account.Current?.Email ?? "Account", FormatUsage(account.Current), (_, _) => { });
        MenuItem usage = new()
        {
            Header = FormatUsage(account.Current),
            IsEnabled = false
        };
        MenuItem league = new()
        {
            Header = "Upgrade to League: 8 hours a month, $25…",
        };
        // Each billing item goes through OpenBillingLinkAsync, so a failed link request shows a
        // warning dialog instead of escaping the async handler.
        league.Click += async (_, _) => await OpenBillingLinkAsync(() =>
            account.GetCheckoutLinkAsync("league", CancellationToken.None));
        MenuItem multi = new()
        {
            Header = "Upgrade to Multi-series: 20 hours a month, $49…",
        };
        multi.Click += async (_, _) => await OpenBillingLinkAsync(() =>
            account.GetCheckoutLinkAsync("multiseries", CancellationToken.None));
        MenuItem manage = new() { Header = "Manage subscription…" };
        manage.Click += async (_, _) => await OpenBillingLinkAsync(() =>
            account.GetPortalLinkAsync(CancellationToken.None));
        MenuItem signOut = new() { Header = "Sign out and close" };
        signOut.Click += async (_, _) =>
        {
            // Close runs only after sign-out completes, and it starts the normal host shutdown in
            // OnClosing.
            await account.SignOutAsync();
            Close();
        };
        void SetPlan(AccountInfo? information)
        {
            // Paid accounts see only Manage. Unpaid accounts, or a null AccountInfo, see both
            // upgrade offers instead.
            bool standard = information?.Paid == true;
            league.Visibility = multi.Visibility = standard ? Visibility.Collapsed : Visibility.Visible;
            manage.Visibility = standard ? Visibility.Visible : Visibility.Collapsed;
            usage.Header = FormatUsage(information);
            button.ToolTip = (string)usage.Header;
        }
        // The initial state comes from the cached Current value, before any refresh.
        SetPlan(account.Current);
        button.ContextMenu = new ContextMenu
        {
            Items =
            {
                usage,
                new Separator(),
                league,
                multi,
                manage,
                signOut,
            }
        };
        // The menu opens at once with the cached state and is then refreshed. The await resumes on
        // the UI thread, so SetPlan relabels the open menu. If the refresh fails, the cached
        // labels stay.
        button.Click += async (_, _) =>
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
            try
            {
                SetPlan(await account.RefreshAsync(CancellationToken.None));
            }
            catch { }
        };
        return button;
    }

    /// <summary>
    /// Example: with UsedHours 3.5 and IncludedHours 8 the text reads "…: 3.5 of 8 broadcast hours
    /// used this month", since "0.#" keeps at most one decimal. With OverageHours 2 the second
    /// wording is used instead.
    /// </summary>
    private static string FormatUsage(AccountInfo? information)
    {
        if (information is null)
            return "evnerix.live account";
        // PlanName is preferred, then Plan, then a fixed text.
        string plan = information.PlanName ?? information.Plan ?? "No plan";
        if (information.OverageHours <= 0)
            return $"{plan}: {information.UsedHours:0.#} of {information.IncludedHours:0.#} broadcast hours used this month";
        return $"{plan}: all {information.IncludedHours:0.#} hours used, "
            + $"plus {information.OverageHours:0.#} extra (of up to {information.MaxOverageHours:0.#}) at $3 an hour";
    }

    /// <summary>
    /// A failure to fetch the link is shown as a warning dialog owned by this window. A link that
    /// fails to open is only logged, by OpenExternal.
    /// </summary>
    private async Task OpenBillingLinkAsync(Func<Task<string>> getLink)
    {
        try
        {
            OpenExternal(await getLink());
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "evnerix.live",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // -- startup / shutdown --------------------------------------------------

    private async Task StartAsync()
    {
        // Task.Run keeps the host's startup work off the UI thread while the WebView2 setup, which
        // runs on the UI thread, proceeds at the same time.
        Task hostTask = Task.Run(() => _app.StartAsync());
        Task<bool> webStart = InitWebViewAsync();

        try
        {
            await hostTask;
        }
        catch (Exception exception)
        {
            // On host failure the method returns without awaiting webStart, so the browser is
            // never pointed at the dashboard.
            _status.Text = "Failed to start – see the log";
            _status.Foreground = Error;
            MessageBox.Show(this,
                $"evnerix.live could not start:\n\n{exception.Message}", "evnerix.live",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _status.Text = $"Running  ·  Dashboard {_dashboard.Url}  ·  OBS overlay {OverlayUrl}";

        // Navigation waits for the host, so the URL answers, and for the WebView2 core. A false
        // result means the setup failed and was already logged.
        if (await webStart)
            _web.CoreWebView2.Navigate(_dashboard.Url);
    }

    private async Task<bool> InitWebViewAsync()
    {
        try
        {
            // The browser profile is kept in a fixed per-user folder, for example
            // %LOCALAPPDATA%\evneRix\WebView2.
            string profileFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "evneRix", "WebView2");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profileFolder);
            await _web.EnsureCoreWebView2Async(environment);
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // The disk cache is cleared on each start, so the dashboard loads its files from the
            // host instead of from copies cached by an earlier run.
            await _web.CoreWebView2.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.DiskCache);

            // External links open in the default browser rather than
            // replacing the dashboard.
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled without supplying a window suppresses the popup, and
                // the URI goes to the default browser instead.
                e.Handled = true;
                OpenExternal(e.Uri);
            };
            return true;
        }
        catch (Exception exception)
        {
            // The failure is written straight to the pane, including the full exception text,
            // because this code runs on the UI thread.
            AddLogLine(new LogLine(DateTime.Now, Microsoft.Extensions.Logging.LogLevel.Error, "MainWindow",
                "The embedded dashboard could not start (is the WebView2 runtime installed?). " +
                $"Use \"Open in browser\" instead.{Environment.NewLine}{exception}"));
            return false;
        }
    }

    // -- toolbar actions ---------------------------------------------------

    /// <summary>The OBS overlay page on the dashboard server.</summary>
    private string OverlayUrl => _dashboard.Url.TrimEnd('/') + "/overlay.html";

    private void CopyOverlayUrl()
    {
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard. Here that
            // failure is logged as a warning, not shown as a dialog.
            Clipboard.SetText(OverlayUrl);
            _status.Text = $"Copied {OverlayUrl}";
        }
        catch (Exception exception)
        {
            AddLogLine(new LogLine(DateTime.Now, Microsoft.Extensions.Logging.LogLevel.Warning, "MainWindow",
                $"Could not copy to the clipboard: {exception.Message}"));
        }
    }

    private void OpenExternal(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AddLogLine(new LogLine(DateTime.Now, Microsoft.Extensions.Logging.LogLevel.Warning, "MainWindow",
                $"Could not open {url}: {exception.Message}"));
        }
    }

    /// <summary>
    /// Hiding saves the height and drops MinHeight to 0, since the 60 px floor would otherwise keep
    /// the row visible, then collapses the splitter. Showing restores all three values.
    /// </summary>
    private void ToggleLog()
    {
        if (_logList.Visibility == Visibility.Visible)
        {
            _lastLogHeight = _logRow.Height;
            _logList.Visibility = Visibility.Collapsed;
            _logRow.MinHeight = 0;
            _logRow.Height = new GridLength(0);
            _splitterRow.Height = new GridLength(0);
        }
        else
        {
            _logList.Visibility = Visibility.Visible;
            _logRow.MinHeight = 60;
            _logRow.Height = _lastLogHeight;
            _splitterRow.Height = new GridLength(5);
        }
    }

    // -- log panel -----------------------------------------------------------

    private void PumpLogs()
    {
        // This runs on each timer tick, and an empty batch returns before any scrolling.
        List<LogLine> lines = _logs.Drain();
        if (lines.Count == 0)
            return;

        // Scrolling is done once per batch instead of once per line.
        foreach (LogLine line in lines)
            AddLogLine(line, scroll: false);

        // Stay pinned to the newest line unless someone has selected lines.
        ScrollLogToEnd();
    }

    private void AddLogLine(LogLine line, bool scroll = true)
    {
        // Critical, and any value above Error such as None, falls into "crit".
        string level = line.Level switch
        {
            Microsoft.Extensions.Logging.LogLevel.Trace => "trce",
            Microsoft.Extensions.Logging.LogLevel.Debug => "dbug",
            Microsoft.Extensions.Logging.LogLevel.Information => "info",
            Microsoft.Extensions.Logging.LogLevel.Warning => "warn",
            Microsoft.Extensions.Logging.LogLevel.Error => "fail",
            _ => "crit"
        };

        // Example: an Information line at 14:05:09 in category Host reads "14:05:09 info Host: …"
        // in Text0. Warning lines use Warn, Error and above use Error, and Trace and Debug are
        // muted.
        TextBlock item = new()
        {
            Text = $"{line.Time:HH:mm:ss} {level} {line.Category}: {line.Message}",
            TextWrapping = TextWrapping.Wrap,
            Foreground = line.Level switch
            {
                >= Microsoft.Extensions.Logging.LogLevel.Error => Error,
                Microsoft.Extensions.Logging.LogLevel.Warning => Warn,
                <= Microsoft.Extensions.Logging.LogLevel.Debug => TextMuted,
                _ => Text0,
            },
        };
        _logList.Items.Add(item);
        // Trimming from the front keeps the newest lines.
        while (_logList.Items.Count > MaxLogLines)
            _logList.Items.RemoveAt(0);
        if (scroll)
            ScrollLogToEnd();
    }

    private void ScrollLogToEnd()
    {
        // A selection pauses auto-scroll so the user can read or copy lines. ^1 is the last item.
        if (_logList.SelectedItems.Count == 0 && _logList.Items.Count > 0)
            _logList.ScrollIntoView(_logList.Items[^1]);
    }

    private void CopySelectedLogLines()
    {
        // Only TextBlock items are taken. With nothing selected the text is empty and nothing is
        // copied.
        string text = string.Join(Environment.NewLine, _logList.SelectedItems.OfType<TextBlock>().Select(t => t.Text));
        if (text.Length == 0)
            return;
        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
            // Clipboard busy; ignore.
        }
    }

    // -- input ---------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Reload is skipped until the WebView2 core exists.
        if (e.Key == Key.F5)
        {
            _web.CoreWebView2?.Reload();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    // -- shutdown ------------------------------------------------------------

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing runs twice. The first pass cancels the close and stops the host, then the
        // Close() at the end triggers a second pass that finds _stopped set and lets the window
        // close.
        base.OnClosing(e);
        if (_stopped)
            return;                 // second pass after a completed shutdown
        e.Cancel = true;            // hold the window open while the host stops

        // Any further close attempts during shutdown are cancelled and ignored.
        if (_closing)
            return;
        _closing = true;
        // Disabling the window blocks input while the host stops.
        IsEnabled = false;
        _status.Text = "Shutting down…";

        // The token limits StopAsync to 10 seconds, and the source is disposed when the method
        // returns.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // Task.Run keeps the stop off the dispatcher. The await resumes on the UI thread
            // before the timer and browser below are touched.
            await Task.Run(() => _app.StopAsync(timeout.Token));
        }
        catch (Exception)
        {
            // The host is done either way; close anyway.
        }
        _stopped = true;
        _logTimer.Stop();
        // The browser is disposed only after the host has stopped and before the final Close.
        _web.Dispose();
        Close();
    }

    /// <summary>
    /// Frozen brushes are read-only and usable from any thread, which these shared static brushes
    /// rely on.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
