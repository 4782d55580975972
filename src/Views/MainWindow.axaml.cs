/*
 * Routes menu and lock-screen button clicks to the running App, which opens the settings, logs,
 * about and login windows, signs out, or refreshes the entitlement. A comma shortcut also opens
 * settings. Closing the window hides it unless the application is shutting down. Two buttons open
 * web pages with the system's default handler.
 */
using System;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JallaRel.Services;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        KeyDown += OnWindowKeyDown;
        Closing += OnClosing;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // macOS uses the Command key (Meta) and other platforms use Control.
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // The exact match means that holding extra modifiers, such as Shift, does not trigger the
        // shortcut.
        if (e.Key == Key.OemComma && e.KeyModifiers == modifier)
        {
            if (Avalonia.Application.Current is App app)
            {
                app.OpenSettings();
                // The key is marked handled only when the App was found, so otherwise it keeps
                // routing.
                e.Handled = true;
            }
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Any close reason other than application shutdown is cancelled, so the process stays
        // alive with the window hidden.
        if (e.CloseReason == WindowCloseReason.ApplicationShutdown) return;
        e.Cancel = true;
        Hide();
        MacDockIcon.SetVisible(false);
    }

    private void OnSettingsClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app) app.OpenSettings();
    }

    private void OnLogsClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app) app.OpenLogs();
    }

    private void OnAboutClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app) app.OpenAbout();
    }

    private void OnSignInClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app) app.OpenLogin();
    }

    private async void OnSignOutClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing when Auth is null.
        if (Avalonia.Application.Current is App app && app.Auth != null)
            await app.Auth.SignOutAsync();
    }

    private void OnManageSubscriptionClicked(object? sender, RoutedEventArgs e)
    {
        const string manageUrl = "https://subscriptions.example/dashboard";
        // UseShellExecute is required so the operating system opens the address in its default
        // handler rather than trying to run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = manageUrl, UseShellExecute = true });
    }

    private void OnLockSubscribeClicked(object? sender, RoutedEventArgs e)
    {
        const string pricingUrl = "https://subscriptions.example/pricing";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = pricingUrl, UseShellExecute = true });
    }

    private void OnLockSignInClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App app) app.OpenLogin();
    }

    private async void OnLockRefreshClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing when Entitlement is null.
        if (Avalonia.Application.Current is App app && app.Entitlement != null)
            await app.Entitlement.RefreshAsync();
    }
}
