/*
 * Code-behind for a list of tracked documents. It clears the selection and keyboard focus on
 * Escape or on a click outside interactive controls, and sends toolbar and row button clicks to
 * the view model, the app or dialogs. Row buttons carry their document in Tag, so row handlers act
 * on that document, not on the selection. Relinking picks a PDF, resets the status, saves, then
 * rechecks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class TrackedDocumentsView : UserControl
{
    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is TrackedDocumentsViewModel vm && vm.SelectedDocument is not null)
        {
            vm.SelectedDocument = null;
        }
        ClearInputFocus();
        // Marking Escape handled stops it from bubbling to parent controls.
        e.Handled = true;
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // If the click wasn't on a row or other interactive control, deselect.
        for (var v = e.Source as Visual; v is not null; v = v.GetVisualParent())
        {
            if (v is DataGridRow) return;
            if (v is DataGridColumnHeader) return;
            if (v is Button) return;
            if (v is TextBox) return;
            if (v is ToggleSwitch) return;
            if (v is CheckBox) return;
            if (v is RadioButton) return;
            if (v is ListBoxItem) return;
        }
        if (DataContext is TrackedDocumentsViewModel vm && vm.SelectedDocument is not null)
        {
            vm.SelectedDocument = null;
        }
        ClearInputFocus();
    }

    private void ClearInputFocus()
    {
        // Giving focus to the view itself takes it from any TextBox inside, ending text entry.
        Focus(NavigationMethod.Unspecified);
    }
    public TrackedDocumentsView()
    {
        InitializeComponent();
        KeyDown += OnViewKeyDown;
        PointerPressed += OnViewPointerPressed;
    }

    private void OnAddClicked(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
        {
            app.OpenAddDevice();
        }
    }

    private async void OnEditClicked(object? sender, RoutedEventArgs e)
    {
        // The edit dialog needs an owning Window, so under any other top level the handler does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (DataContext is not TrackedDocumentsViewModel vm) return;
        if (vm.SelectedDocument is null) return;

        var win = new AddDocumentWindow
        {
            DataContext = new AddDocumentViewModel(vm.SelectedDocument)
        };
        // Waits until the modal dialog closes; a null result leaves the stored document unchanged.
        var result = await win.ShowDialog<TrackedDocument?>(window);
        if (result is not null)
        {
            vm.UpdateDocument(result);
        }
    }

    private async void OnCheckRowClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The row template puts the row's document in Tag, so this acts on that row even when
        // another row is selected.
        if (btn.Tag is not TrackedDocument doc) return;
        if (DataContext is not TrackedDocumentsViewModel vm) return;
        await vm.CheckOneAsync(doc);
    }

    private async void OnDownloadRowClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not TrackedDocument doc) return;
        if (DataContext is not TrackedDocumentsViewModel vm) return;
        await vm.DownloadAsync(doc);
    }

    private void OnScanClicked(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
        {
            app.OpenDetection();
        }
    }

    private void OnRevealRowClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not TrackedDocument doc) return;
        FileRevealer.Reveal(doc.LocalFilePath);
    }

    private async void OnRelinkRowClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not TrackedDocument doc) return;
        if (DataContext is not TrackedDocumentsViewModel vm) return;

        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Locate the file for \"{doc.Name}\"",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }
            ]
        });
        // An empty list means the picker closed without a choice.
        if (picked.Count == 0) return;

        var newPath = picked[0].TryGetLocalPath();
        // TryGetLocalPath gives no path for items that are not local files, and such picks are
        // ignored.
        if (string.IsNullOrEmpty(newPath)) return;

        // The document is changed in place, saved through UpdateDocument, then CheckOneAsync works
        // out a new status from the new file in place of Unknown.
        doc.LocalFilePath = newPath;
        doc.Status = DocumentStatus.Unknown;
        vm.UpdateDocument(doc);
        await vm.CheckOneAsync(doc);
    }
}
