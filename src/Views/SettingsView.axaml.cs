/*
 * Code-behind for a settings panel that forwards button clicks to its SettingsViewModel data
 * context or to the App. Two handlers open a single-folder picker and pass the chosen local path
 * to the view model; the others open sign-in through the App or open a web page in the default
 * browser.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns without doing anything if the control has no top level or the data context isn't a
    /// SettingsViewModel.
    /// </summary>
    private async void OnAddFolderClicked(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        if (DataContext is not SettingsViewModel vm) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add a folder for Galrorex to scan",
            AllowMultiple = false
        });

        if (folders.Count == 0) return;

        // TryGetLocalPath can return null for a folder with no local file-system path, so such
        // picks are ignored.
        var path = folders[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
        {
            await vm.AddFolderAsync(path);
        }
    }

    /// <summary>
    /// Same flow as OnAddFolderClicked, but the path becomes the download folder.
    /// </summary>
    private async void OnPickDownloadFolderClicked(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        if (DataContext is not SettingsViewModel vm) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where Galrorex saves downloads",
            AllowMultiple = false
        });

        if (folders.Count == 0) return;

        var path = folders[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
        {
            await vm.SetDownloadFolderAsync(path);
        }
    }

    private void OnAccountSignInClicked(object sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app)
        {
            app.OpenLogin();
        }
    }

    private void OnAccountManageSubscriptionClicked(object sender, RoutedEventArgs e)
    {
        var url = "https://vendor.example/dashboard";
        // UseShellExecute lets the OS open the URL with its default handler instead of running it
        // as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
}
