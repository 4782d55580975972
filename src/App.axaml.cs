using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.Services.Auth;
using JallaRel.Services.Entitlement;
using JallaRel.Services.Updates;
using JallaRel.ViewModels;
using JallaRel.Views;

namespace JallaRel;

public partial class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private JsonSettingsStore _settingsStore = null!;
    private JsonLogStore _logStore = null!;
    private IFileScanner _scanner = null!;
    private GarminCatalog _garmin = null!;
    private MainWindowViewModel _main = null!;
    private MainWindow _mainWindow = null!;
    private AutoCheckScheduler _autoCheck = null!;
    private DispatcherTimer? _autoCheckTimer;

    public AuthService? Auth { get; private set; }

    public EntitlementService? Entitlement { get; private set; }

    public UpdateService? Updates { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The services are built only for the desktop app; the headless tests build their own.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // The main window only hides on close; Quit in the tray menu ends the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            BuildServices();
            _ = StartAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void BuildServices()
    {
        var http = new HttpClient();
        var documents = new JsonDocumentStore();
        _settingsStore = new JsonSettingsStore();
        _logStore = new JsonLogStore();
        _scanner = new RecursiveFileScanner();
        _garmin = new GarminCatalog(http);
        Auth = new AuthService(new HttpSupabaseAuthClient(http), new FileAuthTokenStore());
        Entitlement = new EntitlementService(Auth, http);
        Updates = new UpdateService();

        var tracked = new TrackedDocumentsViewModel(documents, new GarminUpdateChecker(_garmin),
            _logStore, new HttpDocumentDownloader(http), _settingsStore);
        _main = new MainWindowViewModel(tracked, new DetectionViewModel(_scanner, _settingsStore),
            new SettingsViewModel(_settingsStore, Auth, Entitlement), Auth, Entitlement, Updates);
        _mainWindow = new MainWindow { DataContext = _main };
        _autoCheck = new AutoCheckScheduler(Entitlement, _settingsStore, tracked);
        tracked.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TrackedDocumentsViewModel.AggregateStatusText))
                TrayIcon.GetIcons(this)![0].ToolTipText = "Galrorex — " + tracked.AggregateStatusText;
        };
    }

    private async Task StartAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        if (settings.HasCompletedSetup)
        {
            // Launched at login, the app starts in the tray; its Open shows the window.
            if (_desktop?.Args?.Contains(AutoLaunchService.TrayArgument) != true) ShowMainWindow();
        }
        else
        {
            var setup = new SetupViewModel(_settingsStore);
            var setupWindow = new SetupWindow { DataContext = setup };
            setup.SetupCompleted += () =>
            {
                setupWindow.Close();
                ShowMainWindow();
            };
            setupWindow.Show();
        }

        await _main.LoadAsync();

        Entitlement!.StateChanged += () => Dispatcher.UIThread.Post(RunAutoCheck);
        _autoCheckTimer = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background, (_, _) => RunAutoCheck());
        _autoCheckTimer.Start();
        await Entitlement.RefreshAsync();
        if (Updates!.IsEnabled) await Updates.CheckAsync();
    }

    private void RunAutoCheck() => _ = _autoCheck.TickAsync();

    private void ShowMainWindow()
    {
        if (_desktop is not null) _desktop.MainWindow = _mainWindow;
        MacDockIcon.SetVisible(true);
        _mainWindow.Show();
        _mainWindow.Activate();
    }

    private void OnTrayClicked(object? sender, EventArgs e) => ShowMainWindow();

    private void OnTrayOpenClicked(object? sender, EventArgs e) => ShowMainWindow();

    private void OnTrayQuitClicked(object? sender, EventArgs e) => _desktop?.Shutdown();

    /// <summary>Shows a window over the main window while that is on screen, else on its own.</summary>
    private void ShowOwned(Window window)
    {
        if (_mainWindow.IsVisible) window.Show(_mainWindow);
        else window.Show();
    }

    public void OpenSettings()
    {
        _ = _main.Settings.LoadAsync();
        new SettingsWindow { DataContext = _main.Settings }.Show();
    }

    public void OpenLogs()
    {
        new LogsWindow { DataContext = new LogsViewModel(_logStore) }.Show();
    }

    public void OpenAbout()
    {
        ShowOwned(new AboutWindow());
    }

    public void OpenLogin()
    {
        if (Auth is null) return;
        ShowOwned(new LoginWindow { DataContext = new LoginViewModel(Auth) });
    }

    public void OpenDetection()
    {
        new DetectionWindow { DataContext = _main.Detection }.Show();
    }

    public void OpenAddDevice(string? prefillName = null, IReadOnlyList<string>? paths = null)
    {
        var vm = new AddDeviceViewModel(_scanner, _garmin, _main.Tracked);
        var window = new AddDeviceWindow { DataContext = vm };
        vm.CloseRequested += window.Close;
        ShowOwned(window);
        if (paths is not null) _ = vm.ScanFilesAsync(paths);
    }

    public async void OpenAddSingleManual()
    {
        var window = new AddDocumentWindow { DataContext = new AddDocumentViewModel() };
        // A dialog needs a visible owner, and the main window may be hidden in the tray.
        ShowMainWindow();
        var result = await window.ShowDialog<TrackedDocument?>(_mainWindow);
        if (result is not null) _main.Tracked.AddDocument(result);
    }
}
