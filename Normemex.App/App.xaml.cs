using System.Windows;
using Normemex.Core;
using Forms = System.Windows.Forms;

namespace Normemex.App;

/// <summary>
/// The program: opens the catalog, lives in the tray, and opens the windows the others ask for.
/// </summary>
public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    AppModel _m = null!;
    MainWindow _main = null!;
    SearchPanel _panel = null!;
    Forms.NotifyIcon _tray = null!;
    bool _toldTray;
    SettingsWindow? _settings;
    PeopleWindow? _people;
    DuplicatesWindow? _duplicates;
    SelectsWindow? _selects;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Set before the catalog opens, so its first reads are watched too.
        UiWatch.OnUiThread = Dispatcher.CheckAccess;
        _m = new AppModel(new Catalog(CatalogPaths.Default));

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Normemex", null, (_, _) => ShowLibrary());
        menu.Items.Add("Search…", null, (_, _) => _panel.ShowCentered());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        using (var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/icon-64.png")).Stream)
        using (var bitmap = new System.Drawing.Bitmap(icon))
            _tray = new Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon()), Text = "Normemex",
                ContextMenuStrip = menu, Visible = true,
            };
        _tray.DoubleClick += (_, _) => ShowLibrary();

        _m.Notify += Balloon;
        _m.NewDrive += v => new NewDriveWindow(_m, v).Show();
        _m.SameDriveQuestion += (v, candidate, similarity) => new SameDriveWindow(_m, v, candidate, similarity).Show();
        _m.UpdateAvailable += (info, _) => new UpdateWindow(_m, info).Show();

        _main = new MainWindow(_m);
        _panel = new SearchPanel(_m);
        _m.Start();
        _main.Show();
        WhatsNewWindow.ShowIfUpdated(_m);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray.Dispose();
        _m.Dispose();
        base.OnExit(e);
    }

    /// <summary>Shutting down closes the main window, which must not then say it is still running.</summary>
    public void Quit()
    {
        _toldTray = true;
        Shutdown();
    }

    void Balloon(string title, string text) => _tray.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None);

    /// <summary>Said once a run: closing the window does not quit.</summary>
    public void WindowClosedToTray()
    {
        if (_toldTray) return;
        _toldTray = true;
        Balloon("Normemex is still running", "It keeps cataloging drives as you plug them in. Quit from this icon's menu.");
    }

    public void ShowLibrary()
    {
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>A folder opens at itself, a file at its folder with it selected.</summary>
    public void ShowLibraryAt(EntryItem item)
    {
        _m.ShowInLibrary(item);
        ShowLibrary();
    }

    public void ShowSettings(string page) => Open(ref _settings, () => new SettingsWindow(_m, page));
    public void ShowPeople() => Open(ref _people, () => new PeopleWindow(_m));
    public void ShowDuplicates() => Open(ref _duplicates, () => new DuplicatesWindow(_m));
    public void ShowSelects() => Open(ref _selects, () => new SelectsWindow(_m));

    /// <summary>
    /// Marking plays the clip, so its drive must be plugged in now (the row may be older than the
    /// plug); without Pro the Selects window says what selects are.
    /// </summary>
    public void MarkInOut(EntryItem item)
    {
        if (!_m.IsPro) { ShowSelects(); return; }
        if (_m.Catalog.Drive(item.Drive.Id) is { } drive && item.File.FullPath(drive) is { } path)
            new MarkWindow(_m, item, path).Show();
        else Balloon($"Plug in {item.Drive.Name}", $"Marking in and out plays {item.Name}, so its drive has to be plugged in.");
    }

    /// <summary>One window of each kind: a second ask brings the open one forward.</summary>
    static void Open<T>(ref T? window, Func<T> make) where T : Window
    {
        if (window is not { IsVisible: true }) { window = make(); window.Show(); }
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
