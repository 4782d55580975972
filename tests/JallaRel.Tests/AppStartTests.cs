/*
 * Headless tests of app start-up and of the setup, settings, history and main windows. StartApp
 * points the config folder at a temporary directory and the server addresses at a closed local
 * port, builds the app on a classic desktop lifetime, and then restores the environment. Shown
 * polls the lifetime's window list until a visible window of the wanted type appears. The first
 * test walks the real first-start path from setup to the main window, and the others drive single
 * view models against JSON stores in temporary folders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.ViewModels;
using JallaRel.Views;

namespace JallaRel.Tests;

public class AppStartTests
{
    /// <summary>
    /// Sets up the App as Program's StartWithClassicDesktopLifetime does, headless, with its data
    /// in dir and every server it talks to unreachable. Avalonia allows this once per process.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime StartApp(TempDir dir)
    {
        // The current values are saved so the loop after setup can restore them for the other
        // tests.
        string[] names = ["XDG_CONFIG_HOME", "GALROREX_GARMIN_URL", "GALROREX_AUTH_URL", "GALROREX_ENTITLEMENT_URL", "GALROREX_UPDATE_URL"];
        var saved = names.Select(Environment.GetEnvironmentVariable).ToList();
        Environment.SetEnvironmentVariable(names[0], dir.Path);
        // The range 1..4 covers indexes 1 to 3, the catalog, auth and entitlement addresses; the
        // update address is unset instead, and the first test expects "Updates not configured".
        foreach (var name in names[1..4]) Environment.SetEnvironmentVariable(name, "http://localhost:1");
        Environment.SetEnvironmentVariable(names[4], null);
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [] };
        // The variables are restored only after this call, because setup is when the app reads
        // them.
        TestAppBuilder.BuildAvaloniaApp().UseHarfBuzz().SetupWithLifetime(desktop);
        for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
        return desktop;
    }

    private static async Task<T> Shown<T>(IClassicDesktopStyleApplicationLifetime desktop) where T : Window
    {
        // Windows open asynchronously, so this polls instead of checking once.
        await Wait.Until(() => desktop.Windows.OfType<T>().Any(w => w.IsVisible));
        return desktop.Windows.OfType<T>().First(w => w.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_first_start_opens_setup_then_the_main_window_whose_shortcuts_about_and_forms_work()
    {
        using var dir = new TempDir();
        using var desktop = StartApp(dir);
        var app = (App)Application.Current!;
        var setup = await Shown<SetupWindow>(desktop);
        var wizard = (SetupViewModel)setup.DataContext!;
        // Three Next steps: past the first page, past the search-folder page once a folder is set,
        // and through the last page.
        await wizard.NextCommand.ExecuteAsync(null);
        wizard.SearchFolder = dir.Path;
        await wizard.NextCommand.ExecuteAsync(null);
        await wizard.NextCommand.ExecuteAsync(null);

        var main = await Shown<MainWindow>(desktop);
        Assert.DoesNotContain(setup, desktop.Windows);
        // With no documents tracked, the tray tooltip shows the empty wording.
        Assert.Equal("Galrorex — No documents tracked", TrayIcon.GetIcons(app)![0].ToolTipText);
        // Control is the shortcut modifier outside macOS, and the version text below is expected
        // to start with Linux.
        main.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        var settings = await Shown<SettingsWindow>(desktop);
        settings.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        Assert.DoesNotContain(settings, desktop.Windows);

        app.OpenAbout();
        var about = await Shown<AboutWindow>(desktop);
        Assert.StartsWith("Linux ", about.FindControl<TextBlock>("VersionText")!.Text);
        await Wait.Until(() => about.FindControl<TextBlock>("UpdateButtonText")!.Text == "Updates not configured");

        // Opening the add form after the main window has closed must show the main window again.
        main.Close();
        app.OpenAddSingleManual();
        await Shown<AddDocumentWindow>(desktop);
        Assert.True(main.IsVisible);
    }

    [AvaloniaFact]
    public async Task Setup_wizard_walks_its_steps_and_finish_saves_the_settings()
    {
        using var dir = new TempDir();
        var store = new JsonSettingsStore(dir.File("settings.json"));
        var vm = new SetupViewModel(store);
        var window = new SetupWindow { DataContext = vm };
        window.Show();
        var completed = false;
        vm.SetupCompleted += () => completed = true;

        // Back is disabled on the first step, and on step 2 Next stays disabled until a search
        // folder is set.
        Assert.False(vm.BackCommand.CanExecute(null));
        await vm.NextCommand.ExecuteAsync(null);
        Assert.True(vm.IsStep2);
        Assert.False(vm.NextCommand.CanExecute(null));
        vm.SearchFolder = "/manuals";
        await vm.NextCommand.ExecuteAsync(null);
        // With no download folder chosen, it defaults to the search folder.
        Assert.Equal("/manuals", vm.DownloadFolder);
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsStep2);
        await vm.NextCommand.ExecuteAsync(null);
        vm.DownloadFolder = "/downloads";
        await vm.NextCommand.ExecuteAsync(null);

        Assert.True(completed);
        var saved = await store.LoadAsync();
        // Finishing the full wizard turns auto-download on and saves the chosen folder.
        Assert.Equal((true, true, "/downloads"), (saved.HasCompletedSetup, saved.AutoDownloadEnabled, saved.DownloadFolder));
        Assert.Equal(["/manuals"], saved.SearchFolders);
    }

    [AvaloniaFact]
    public async Task Notify_only_setup_finishes_after_the_search_folder_with_no_download_folder()
    {
        using var dir = new TempDir();
        var store = new JsonSettingsStore(dir.File("settings.json"));
        // In notify-only mode the wizard ends after the search-folder step, with auto-download off
        // and no download folder saved.
        var vm = new SetupViewModel(store) { NotifyOnlyMode = true };

        await vm.NextCommand.ExecuteAsync(null);
        vm.SearchFolder = "/manuals";
        await vm.NextCommand.ExecuteAsync(null);

        var saved = await store.LoadAsync();
        Assert.Equal((true, false, null), (saved.HasCompletedSetup, saved.AutoDownloadEnabled, saved.DownloadFolder));
    }

    [AvaloniaFact]
    public async Task Settings_changes_are_kept_for_the_next_start()
    {
        using var dir = new TempDir();
        var store = new JsonSettingsStore(dir.File("settings.json"));
        await store.SaveAsync(new AppSettings { HasCompletedSetup = true });
        var vm = new SettingsViewModel(store);
        await vm.LoadAsync();

        await vm.AddFolderAsync("/one");
        await vm.AddFolderAsync("/two");
        // Only /two is expected to remain, so the uppercase repeat of /one must not survive the
        // removal of /one.
        await vm.AddFolderAsync("/ONE");
        vm.SelectedFolder = "/one";
        await vm.RemoveSelectedFolderCommand.ExecuteAsync(null);
        vm.AutoCheckEnabled = false;
        vm.AutoDownloadEnabled = true;
        await vm.SetDownloadFolderAsync("/downloads");
        // The changes reach the file in the background, so the test waits for the last one before
        // reading the settings back.
        await Wait.Until(async () => (await store.LoadAsync()).DownloadFolder == "/downloads");

        var again = new SettingsViewModel(store);
        await again.LoadAsync();
        Assert.Equal(["/two"], again.SearchFolders);
        Assert.Equal((false, true, "/downloads"), (again.AutoCheckEnabled, again.AutoDownloadEnabled, again.DownloadFolder));
        // Saving these changes must keep fields this view does not edit, such as the setup flag.
        Assert.True((await store.LoadAsync()).HasCompletedSetup);

        again.ClearDownloadFolderCommand.Execute(null);
        await Wait.Until(async () => (await store.LoadAsync()).DownloadFolder is null);
    }

    [AvaloniaFact]
    public async Task History_lists_newest_first_shows_new_entries_and_clears()
    {
        using var dir = new TempDir();
        var store = new JsonLogStore(dir.File("history.json"));
        // The two timestamps are a day apart, and the view must list the later one first.
        await store.AddAsync(new LogEntry { Message = "old", Timestamp = DateTimeOffset.Now.AddDays(-1) });
        await store.AddAsync(new LogEntry { Message = "newer" });
        var vm = new LogsViewModel(store);
        var window = new LogsWindow { DataContext = vm };
        window.Show();
        await Wait.Until(() => vm.Entries.Count == 2);
        Assert.Equal(["newer", "old"], vm.Entries.Select(e => e.Message));

        // Added after the window is shown, so the view must pick it up without the test asking for
        // a reload.
        await store.AddAsync(new LogEntry { Type = LogEntryType.DownloadCompleted, Message = "newest" });
        await Wait.Until(() => vm.Entries.Count == 3);
        Assert.Equal("newest", vm.Entries[0].Message);

        await vm.ClearCommand.ExecuteAsync(null);
        Assert.False(vm.HasEntries);
        Assert.Empty(await store.LoadAsync());
    }

    [AvaloniaFact]
    public void Closing_the_main_window_hides_it_instead_of_ending_the_app()
    {
        // Auth and entitlement are passed as null, so the window runs without sign-in services.
        var window = new MainWindow { DataContext = new MainWindowViewModel(
            new TrackedDocumentsViewModel(new JsonDocumentStore("unused.json"), new FakeUpdateChecker()),
            new DetectionViewModel(), new SettingsViewModel(), null, null, null) };
        window.Show();
        // Closing only hides the window, so the same instance can be shown again.
        window.Close();
        Assert.False(window.IsVisible);
        window.Show();
        Assert.True(window.IsVisible);
    }
}
