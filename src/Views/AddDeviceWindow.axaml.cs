/*
 * Code-behind for a device-adding wizard: the folder and file pickers turn the user's choice into
 * local paths and pass them to the AddDeviceViewModel set as DataContext, which does the scanning.
 * The other handlers close the window, and one also asks the App to open the single-manual form.
 * The picker handlers return without doing anything if there is no top level, no such view model,
 * nothing picked, or no local path.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class AddDeviceWindow : Window
{
    public AddDeviceWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e) { }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();

    private async void OnPickFolderClicked(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        if (DataContext is not AddDeviceViewModel vm) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick the folder containing your manuals",
            AllowMultiple = false,
        });
        if (folders.Count == 0) return;
        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        // ScanAsync is called without await, so this handler returns while the scan may still be
        // running.
        vm.ScanAsync(path);
    }

    private async void OnPickFilesClicked(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        if (DataContext is not AddDeviceViewModel vm) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Pick one or more Garmin manuals",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
        });
        if (files.Count == 0) return;

        // Picked items without a local path are dropped, so picking three PDFs where one has no
        // local path sends two paths. The `p!` step only changes the static type.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => p!)
            .ToList();
        // If no picked file has a local path, nothing is scanned.
        if (paths.Count == 0) return;
        vm.ScanFilesAsync(paths);
    }

    /// <summary>
    /// "Advanced setup" link. Closes this wizard and opens the single-manual
    /// form window for users who want to enter metadata themselves rather
    /// than match against the catalog.
    /// </summary>
    private void OnAddSingleManualClicked(object? sender, RoutedEventArgs e)
    {
        // The wizard closes first. The single-manual form opens only when Application.Current is
        // the App type.
        Close();
        if (Application.Current is App app)
            app.OpenAddSingleManual();
    }
}
