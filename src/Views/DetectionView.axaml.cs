using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using JallaRel.Models;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class DetectionView : UserControl
{
    public DetectionView()
    {
        InitializeComponent();
        KeyDown += OnViewKeyDown;
        PointerPressed += OnViewPointerPressed;
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking Escape handled stops it from bubbling to parent controls.
        if (e.Key != Key.Escape)
            return;
        if (DataContext is DetectionViewModel vm && vm.SelectedFile is not null)
            vm.SelectedFile = null;
        ClearInputFocus();
        e.Handled = true;
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any press landing outside an interactive widget clears the selected
        // file AND input focus, so an adjacent click can't trickle into the
        // textbox that had focus a moment ago.
        var source = e.Source as Visual;
        while (source != null)
        {
            // If any ancestor is interactive, that control owns the press, so selection and focus
            // stay.
            if (source is ListBoxItem or Button or TextBox or CheckBox
                or DataGridRow or DataGridColumnHeader)
                return;
            source = source.GetVisualParent();
        }

        if (DataContext is DetectionViewModel vm && vm.SelectedFile is not null)
            vm.SelectedFile = null;

        ClearInputFocus();
    }

    /// <summary>
    /// Focusing the view itself takes keyboard focus away from the search box.
    /// </summary>
    private void ClearInputFocus() => Focus();

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not DetectedFile file)
            return;

        // Clicks on a checkbox or button inside handle their own state.
        var source = e.Source as Visual;
        // The walk stops at the row border, so only elements inside this row can cancel the
        // toggle.
        while (source != null && source != border)
        {
            if (source is Button or CheckBox)
                return;
            source = source.GetVisualParent();
        }

        // A row click flips the file's check state, not the list selection.
        file.IsSelected = !file.IsSelected;
    }

    private void OnAddSelectedClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not DetectionViewModel vm)
            return;
        if (Avalonia.Application.Current is not App app)
            return;

        // Snapshot the checked paths before invoking AddDevice.
        var paths = vm.DetectedFiles.Where(f => f.IsSelected).Select(f => f.FilePath).ToList();

        // Paths come from DetectedFiles, not the DetectedFilesView the list shows. With nothing
        // checked, no dialog opens.
        if (paths.Count == 0)
            return;

        app.OpenAddDevice(prefillName: null, paths);
    }
}
