/*
 * Code-behind for the setup window, which hands user choices to the SetupViewModel in DataContext.
 * Two mode buttons toggle auto-download, and two folder pickers write the chosen local path into
 * the view model. Closing the window while the view model reports setup as incomplete shuts the
 * whole app down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class SetupWindow : Window
{
    public SetupWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing the window before setup has finished quits the app.
        // Closes caused by the app shutting down are left alone.
        if (e.CloseReason == WindowCloseReason.ApplicationShutdown)
            return;

        // Any other DataContext, or a finished setup, lets the close proceed as a normal window
        // close.
        if (DataContext is SetupViewModel vm && !vm.IsCompleted)
        {
            // Shutdown(0) applies only under the classic desktop lifetime; in any other lifetime
            // the window just closes.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                lt.Shutdown(0);
        }
    }

    /// <summary>
    /// Sets the mode to downloading; OnNotifyModeClicked sets the same flag to false.
    /// </summary>
    private void OnDownloadModeClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetupViewModel vm)
            vm.AutoDownloadEnabled = true;
    }

    private void OnNotifyModeClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetupViewModel vm)
            vm.AutoDownloadEnabled = false;
    }

    private async void OnPickSearchFolderClicked(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || DataContext is not SetupViewModel vm) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick the folder where your documents live",
            AllowMultiple = false
        });

        // A cancelled picker returns an empty list, leaving SearchFolder unchanged.
        if (folders.Count > 0)
        {
            // TryGetLocalPath gives null for a folder without a local file-system path, which is
            // then ignored.
            var path = folders[0].TryGetLocalPath();
            if (path != null) vm.SearchFolder = path;
        }
    }

    /// <summary>
    /// Works like the search-folder picker but writes DownloadFolder instead.
    /// </summary>
    private async void OnPickDownloadFolderClicked(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || DataContext is not SetupViewModel vm) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick the folder where Galrorex should save downloads",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            var path = folders[0].TryGetLocalPath();
            if (path != null) vm.DownloadFolder = path;
        }
    }
}
