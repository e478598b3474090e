using System.Windows;
using System.Windows.Threading;
using Shorthand.Core;
using Shorthand.Ui;
using Forms = System.Windows.Forms;

namespace Shorthand;

/// <summary>
/// The start: the command line, the data, the theme, the main window, the tray icon, and the
/// keyboard engine joined to the windows, all of it only while the licence lets the app run.
/// </summary>
public partial class App : Application
{
    public static Db Data { get; private set; }
    public static Engine Engine { get; private set; }
    /// <summary>--shots: the window opens with the engine not started.</summary>
    public static bool Shots { get; private set; }
    /// <summary>--theme light|dark: the theme the settings choose is not applied.</summary>
    public static bool ThemeForced { get; private set; }

    static MainWindow _window;
    static SearchPopup _search;
    static Forms.NotifyIcon _tray;
    static Forms.ToolStripMenuItem _pauseItem;
    static DispatcherTimer _licenceLook;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) => Log.Error("UI", x.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, x) => { if (x.ExceptionObject is Exception ex) Log.Error("Unhandled", ex); };

        var args = e.Args;
        Paths.Init(args);
        Log.Write("Start " + Licensing.Version);
        Data = new Db();
        Defaults.Seed(Data);

        int theme = Array.IndexOf(args, "--theme");
        string forced = theme >= 0 && theme + 1 < args.Length && args[theme + 1] is "light" or "dark" ? args[theme + 1] : null;
        ThemeForced = forced != null;
        Kit.ApplyTheme(forced ?? Data.LoadSettings().Theme);
        Shots = args.Contains("--shots");

        Engine = new Engine(Data);
        Engine.StatusChanged += () => Dispatcher.BeginInvoke(() =>
        {
            _window?.ShowStatus();
            if (_pauseItem != null) _pauseItem.Text = Engine.Paused ? "Resume" : "Pause";
        });
        Engine.AskForm = request => Dispatcher.Invoke(() =>
        {
            var form = new FillForm(request);
            form.ShowDialog();
            Front.GiveBack(request.Target);
            return (IReadOnlyDictionary<string, string>)form.Values;
        });
        Engine.SearchRequested += target => Dispatcher.BeginInvoke(() => (_search ??= new SearchPopup()).Open(target));
        Engine.NewSnippetRequested += text => Dispatcher.BeginInvoke(() =>
        {
            ShowWindow();
            _window.NewSnippet(text);
        });

        _window = new MainWindow();
        // A window that is locked has no tray icon behind it, so it shows even with --tray.
        if (!args.Contains("--tray") || !Licensing.Full) _window.Show();
        SettingsPage.AutostartFirstRun();

        ApplyLicence();
        Licensing.Changed += () => Dispatcher.BeginInvoke(ApplyLicence);
        _licenceLook = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _licenceLook.Tick += (_, _) => ApplyLicence();
        _licenceLook.Start();
    }

    /// <summary>The window, the engine and the tray icon as the licence has it now.</summary>
    static void ApplyLicence()
    {
        bool full = Licensing.Full;
        _window.ApplyLicence();
        if (full && !Shots) Engine.Start(); else Engine.Stop();
        if (full) ShowTray();
        else
        {
            RemoveTray();
            _window.Show();
        }
    }

    static void ShowTray()
    {
        if (_tray != null) return;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Shorthand", null, (_, _) => ShowWindow());
        _pauseItem = new Forms.ToolStripMenuItem(Engine.Paused ? "Resume" : "Pause", null, (_, _) => Engine.Paused = !Engine.Paused);
        menu.Items.Add(_pauseItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit Shorthand", null, (_, _) => Quit());
        using var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/shorthand.ico")).Stream;
        _tray = new Forms.NotifyIcon { Icon = new System.Drawing.Icon(icon), Text = "Shorthand", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    static void RemoveTray()
    {
        if (_tray == null) return;
        _tray.Visible = false;
        _tray.Dispose();
        _tray = null;
        _pauseItem = null;
    }

    /// <summary>The main window, in front.</summary>
    static void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public static void Quit()
    {
        _licenceLook?.Stop();
        Engine?.Stop();
        RemoveTray();
        if (_window != null) _window.Quitting = true;
        Current.Shutdown();
    }

    /// <summary>The installer of an update is starting and needs the app gone.</summary>
    public static void QuitForUpdate()
    {
        Log.Write("Quit for an update");
        Quit();
    }
}
