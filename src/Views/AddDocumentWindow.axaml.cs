/*
 * Dialog that collects a new document: browsing fills the view model's local file path from a
 * single-file picker, cancelling closes with a null result, and adding closes with the view
 * model's built document once its input is valid, after a confirmation when no source URL is
 * given.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JallaRel.Models;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class AddDocumentWindow : Window
{
    public AddDocumentWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
    }

    private async void OnBrowseClicked(object? sender, RoutedEventArgs e)
    {
        // With no top-level there is no storage provider, so the click does nothing.
        if (TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }

        var results = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select your local copy",
            AllowMultiple = false
            // Deliberately no file-type filter - let the user pick ANY file.
        });

        // Cancelling the picker gives zero results, and a pick without a local path leaves the
        // current path unchanged.
        if (results.Count > 0
            && DataContext is AddDocumentViewModel vm
            && results[0].TryGetLocalPath() is { } path
            && !string.IsNullOrEmpty(path))
        {
            vm.LocalFilePath = path;
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(null);

    private async void OnAddClicked(object? sender, RoutedEventArgs e)
    {
        // Invalid input leaves the dialog open.
        if (DataContext is not AddDocumentViewModel vm || !vm.IsValid)
        {
            return;
        }

        if (!vm.HasSourceUrl)
        {
            var proceed = await ConfirmWindow.ShowAsync(
                this,
                "No Source URL provided",
                "Without a Source URL, Galrorex can't check Garmin's site for newer revisions of " +
                "this document — automatic update notifications won't work for it. You can add it " +
                "now and fill in the Source URL later from the Tracked tab.",
                "Add anyway",
                "Cancel");
            // Declining returns to the dialog with its fields kept.
            if (!proceed)
            {
                return;
            }
        }

        Close(vm.ToDocument());
    }
}
