/*
 * Shows the running OS and app version and drives an update button from the application's shared
 * update service. The constructor fills the version label and hooks load and close. On load the
 * window takes the service from the running App, subscribes to its StateChanged and syncs once.
 * Closing unsubscribes, so the service stops calling into a closed window. The button either
 * applies a ready update or starts a new check, and two more handlers open external links through
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JallaRel.Services.Updates;

namespace JallaRel.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Null until the window loads, and stays null if the current application is not App or App has
    /// no update service, so every use checks it.
    /// </summary>
    private UpdateService? _updates;

    public AboutWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
        VersionText.Text = $"{GetOsLabel()} {GetVersion()}";
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
        {
            _updates = app.Updates;
            if (_updates is not null) _updates.StateChanged += SyncUpdateUi;
        }
        // Runs even when there is no service, so the button still switches to its "not configured"
        // look.
        SyncUpdateUi();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (_updates is not null) _updates.StateChanged -= SyncUpdateUi;
    }

    private void SyncUpdateUi()
    {
        // Controls may only be touched on the UI thread, so posting lets this run safely when
        // StateChanged is raised from any thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (_updates is null || !_updates.IsEnabled)
            {
                UpdateButton.IsEnabled = false;
                UpdateButtonText.Text = "Updates not configured";
                UpdateStatusText.IsVisible = false;
                return;
            }

            // Hidden when the detail is null or empty, so no blank line takes space.
            UpdateStatusText.IsVisible = !string.IsNullOrEmpty(_updates.StatusDetail);
            UpdateStatusText.Text = _updates.StatusDetail;

            switch (_updates.State)
            {
                case UpdateState.Idle:
                    UpdateButton.IsEnabled = true;
                    UpdateButtonText.Text = "Check for updates";
                    break;
                case UpdateState.Checking:
                    UpdateButton.IsEnabled = false;
                    UpdateButtonText.Text = "Checking...";
                    break;
                case UpdateState.Downloading:
                    UpdateButton.IsEnabled = false;
                    UpdateButtonText.Text = "Downloading...";
                    break;
                case UpdateState.UpToDate:
                    UpdateButton.IsEnabled = true;
                    UpdateButtonText.Text = "You're up to date";
                    break;
                case UpdateState.ReadyToApply:
                    UpdateButton.IsEnabled = true;
                    UpdateButtonText.Text = $"Restart to install {_updates.AvailableVersion}";
                    break;
                case UpdateState.Error:
                    UpdateButton.IsEnabled = true;
                    UpdateButtonText.Text = "Retry update check";
                    break;
                // Disabled leaves the button exactly as the last sync set it.
                case UpdateState.Disabled:
                    break;
            }
        });
    }

    private async void OnUpdateButtonClicked(object? sender, RoutedEventArgs e)
    {
        if (_updates is null || !_updates.IsEnabled) return;
        // Only ReadyToApply restarts; every other state, including UpToDate and Error, starts a
        // fresh check.
        if (_updates.State == UpdateState.ReadyToApply)
        {
            _updates.ApplyAndRestart();
            return;
        }
        await _updates.CheckAsync();
    }

    private static string GetOsLabel()
    {
        if (OperatingSystem.IsWindows())
        {
            var build = Environment.OSVersion.Version.Build;
            // Windows 11 builds start at 22000, so for example build 19045 is labelled "Windows
            // 10", as is any older build.
            return build >= 22000 ? "Windows 11" : "Windows 10";
        }
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        // Other platforms fall back to the PlatformID enum name.
        return Environment.OSVersion.Platform.ToString();
    }

    private static string GetVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // Trim the "+<commit>" suffix the SDK adds by default so the
            // About panel only shows the semver.
            var plus = informational.IndexOf('+');
            // For example "1.2.3+abc" becomes "1.2.3"; a string starting with '+' (index 0) is
            // returned whole.
            return plus > 0 ? informational[..plus] : informational;
        }
        // Used only when the informational version is missing or empty.
        return assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    private void OnVisitWebsiteClicked(object? sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the OS open the link with its default handler.
        Process.Start(new ProcessStartInfo { FileName = "https://www.product-site.example", UseShellExecute = true });
    }

    private void OnSendFeedbackClicked(object? sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = "mailto:feedback@product-site.example?subject=Galrorex%20Updater%20feedback", UseShellExecute = true });
    }
}
