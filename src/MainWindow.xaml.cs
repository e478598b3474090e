using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Shorthand.Core;
using Shorthand.Ui;

namespace Shorthand;

/// <summary>The window that holds the app's pages, with the navigation along the side.</summary>
public sealed class MainWindow : Window
{
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll;
    readonly Border _fill;
    readonly TextBlock _title, _where, _status, _licence;
    readonly Ellipse _statusDot;
    Button _pause;
    PageBase _current;
    TrialEndedScreen _locked;

    public bool Quitting;

    public MainWindow()
    {
        Title = "Shorthand";
        Width = Math.Min(1340, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(860, SystemParameters.WorkArea.Height - 24);
        MinWidth = 1080;
        MinHeight = 620;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        SourceInitialized += (_, _) => TitleBar(this);
        Kit.ThemeChanged += () => TitleBar(this);
        Closing += (_, e) =>
        {
            // The close button hides the window to the tray. A locked window has no tray behind it to go
            // back to, so closing it quits the app.
            if (Quitting) return;
            if (Locked)
            {
                Quitting = true;
                // Quitting is set first, so any Closing raised while quitting passes straight
                // through. BeginInvoke runs App.Quit after this handler has returned.
                Dispatcher.BeginInvoke(new Action(App.Quit));
            }
            else
            {
                // Cancelling keeps the window and its pages alive, so showing it again needs no
                // rebuild.
                e.Cancel = true;
                Hide();
            }
        };
        // Same icon as the taskbar and Start menu.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                  new Uri("pack://application:,,,/Assets/shorthand.ico")); } catch { }

        // A trial past its end still opens: the app will not run, and the window is where a
        // licence is fetched or entered.
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                     HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                     Padding = new Thickness(26, 0, 14, 0) };
        _fill = new Border { Padding = new Thickness(26, 0, 26, 16) };
        _title = Kit.T("", 22, bold: true);
        _where = Kit.T("", 12.5, Kit.Dim);
        _status = Kit.T("", 12, Kit.Dim, italic: true);
        _statusDot = Kit.Dot(Kit.Grey, 9);
        _licence = Kit.T("", 12, Kit.Dim, bold: true);

        ApplyLicence();
    }

    /// <summary>True while the window holds the locked screen.</summary>
    public bool Locked => Content is TrialEndedScreen;

    /// <summary>Show the app, or, when there is no licence to run it on, the screen that says so.</summary>
    public void ApplyLicence()
    {
        if (!Licensing.Full)
        {
            _locked ??= new TrialEndedScreen();
            _locked.Render();
            // Content is assigned only when it differs, so a repeat call leaves the same element
            // in place.
            if (!ReferenceEquals(Content, _locked)) Content = _locked;
            return;
        }

        // The app is built once, so a licence that lapses and comes back finds the same pages as
        // before.
        _app ??= BuildApp();
        if (!ReferenceEquals(Content, _app)) Content = _app;
        ShowStatus();
    }

    Grid _app;

    Grid BuildApp()
    {

        Add("Snippets", "\uE8FD", new SnippetsPage());
        Add("Usage", "\uE9D2", new UsagePage());
        Add("Excluded", "\uE72E", new ExcludedPage());
        Add("Settings", "\uE713", new SettingsPage());
        Add("About", "\uE946", new AboutPage());
        Add("Licence", "\uE8D7", new LicencePage());

        // Pages that send the user to another page go through the window's navigation.
        Kit.Navigate = Go;

        // ---- navigation side
        var side = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        side.Children.Add(Logo(26));
        var name = Kit.T("Shorthand", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        side.Children.Add(name);
        var menu = new StackPanel();
        // The menu is filled from _nav, so the Add calls above decide which entries it holds.
        foreach (var rb in _nav.Values) menu.Children.Add(rb);

        var foot = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        foot.Children.Add(_statusDot);
        foot.Children.Add(_status);
        _pause = Kit.Ghost("Pause", () => { App.Engine.Paused = !App.Engine.Paused; });
        _pause.Margin = new Thickness(20, 0, 20, 12);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var root = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(side, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        DockPanel.SetDock(_pause, Dock.Bottom);
        // DockPanel docks children in the order added and lets the last one fill what is left. The
        // bottom items stack upward: foot lowest, then the licence label, then Pause. The menu
        // fills the middle.
        root.Children.Add(side);
        root.Children.Add(foot);
        root.Children.Add(_licence);
        root.Children.Add(_pause);
        root.Children.Add(menu);

        // ---- content: title, then the page
        var inner = new DockPanel { Margin = new Thickness(26, 18, 26, 12) };
        _where.VerticalAlignment = VerticalAlignment.Bottom;
        _where.Margin = new Thickness(0, 0, 0, 4);
        // This is docked right before the title is added, so the title takes the remaining width.
        DockPanel.SetDock(_where, Dock.Right);
        inner.Children.Add(_where);
        inner.Children.Add(_title);
        var body = new DockPanel();
        DockPanel.SetDock(inner, Dock.Top);
        body.Children.Add(inner);
        var host = new Grid();
        // _scroll and _fill share one cell, and Show makes exactly one of them visible.
        host.Children.Add(_scroll);
        host.Children.Add(_fill);
        body.Children.Add(host);

        var frame = new Grid { Background = Kit.Bg };
        frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        frame.ColumnDefinitions.Add(new ColumnDefinition());
        // Root and divider both sit in column 0. Aligned right, the one-unit divider marks the
        // edge between the side and the content.
        var divider = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        frame.Children.Add(root);
        frame.Children.Add(divider);
        Grid.SetColumn(body, 1);
        frame.Children.Add(body);

        // Checking a radio raises Checked, which runs Show, so the first page appears while
        // building. Its ShowStatus does nothing yet because _app is still null, and ApplyLicence
        // calls it afterwards.
        _nav["Snippets"].IsChecked = true;
        return frame;
    }

    void Add(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        var rb = new RadioButton { Content = page.Title, Tag = glyph,
                                   Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        // Radios in the "Nav" group uncheck each other. Checked fires only on a change, so
        // clicking the current page does not show it again.
        rb.Checked += (_, _) => Show(key);
        _nav[key] = rb;
    }

    /// <summary>The app's mark, as drawn at the top of the side panel.</summary>
    public static UIElement Logo(double size)
    {
        var img = new System.Windows.Controls.Image
        {
            Width = size,
            Height = size,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
        return img;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // The page may still sit in the border it was last shown in, and an element takes only one parent,
        // so take it out of its old place first.
        if (_current.Parent is Border old) old.Child = null;
        _scroll.Content = null;
        _fill.Child = null;
        if (_current.Fills)
        {
            _fill.Child = _current;
            _fill.Visibility = Visibility.Visible;
            _scroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            _scroll.Content = new Border { Child = _current, Padding = new Thickness(0, 0, 12, 26) };
            // A page shown again starts from the top, not where it was left.
            _scroll.ScrollToTop();
            _scroll.Visibility = Visibility.Visible;
            _fill.Visibility = Visibility.Collapsed;
        }
        _current.Shown();
        ShowStatus();
    }

    public void ShowStatus()
    {
        if (Locked || _app is null) return; // a licence screen has nothing in the chrome to refresh

        var lic = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(lic);
        _licence.Foreground = lic.State == Mint.Client.LicenceState.Licensed ? Kit.Dim : Kit.Accent;

        var engine = App.Engine;
        if (_pause is not null) _pause.Content = engine.Paused ? "Resume" : "Pause";

        // With App.Shots set, the chrome always shows the watching state and the count from
        // App.Data, whatever the engine reports.
        if (App.Shots)
        {
            _statusDot.Fill = Kit.Good;
            _status.Text = "Watching for abbreviations";
            _where.Text = Fmt.Count(App.Data.ActiveSnippets().Count, "snippet", "snippets") + " switched on";
            return;
        }
        if (!engine.HookInstalled)
        {
            // Either Windows refused the keyboard hook or the engine never started; both deserve a plain
            // word, not a quiet grey dot.
            _statusDot.Fill = engine.Running ? Kit.Bad : Kit.Grey;
            _status.Text = engine.Running
                ? "Windows did not let Shorthand watch the keyboard"
                : "Not running";
        }
        else if (engine.Paused)
        {
            _statusDot.Fill = Kit.Watch;
            _status.Text = "Paused: nothing expands";
        }
        else if (engine.ForegroundBlocked)
        {
            _statusDot.Fill = Kit.Watch;
            _status.Text = "The window in front runs as administrator; Shorthand cannot work in it";
        }
        else
        {
            _statusDot.Fill = Kit.Good;
            _status.Text = "Watching for abbreviations";
        }
        // Every branch but the App.Shots one reaches this, since that one returns early.
        _where.Text = Fmt.Count(engine.ActiveSnippets, "snippet", "snippets") + " switched on";
    }

    /// <summary>The keys of the registered pages.</summary>
    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        if (Locked) return; // the entries can still be there from before the licence lapsed
        // An unknown key is ignored.
        if (_nav.TryGetValue(key, out var rb)) rb.IsChecked = true;
    }

    /// <summary>Open the Snippets page with a new snippet whose replacement is already filled in.</summary>
    public void NewSnippet(string text)
    {
        if (Locked) return;
        Go("Snippets");
        // By now the Snippets radio is checked, so New works on the page in view.
        if (_pages["Snippets"] is SnippetsPage page) page.New(text);
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Tell the Desktop Window Manager to draw this window's title bar in the light or dark colour the app
    /// is in, rather than in Windows' own theme.
    /// </summary>
    public static void TitleBar(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return; // too early to tell, and not an error
            // The immersive dark bit is attribute 20 from Windows 10 1903 on and 19 before that.
            int on = Kit.IsDark ? 1 : 0;
            if (DwmSetWindowAttribute(handle, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref on, sizeof(int));
        }
        catch
        {
        }
    }
}
