/*
 * Window code-behind that enables standard shortcuts, resets its detection view model after
 * closing, and forwards settings clicks to the running App.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class DetectionWindow : Window
{
    public DetectionWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // A null or non-DetectionViewModel DataContext is skipped, so closing then resets nothing.
        if (DataContext is DetectionViewModel vm)
            vm.Reset();
    }

    private void OnSettingsClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app)
            app.OpenSettings();
    }
}
