/*
 * Combines three feature view-models and mirrors the auth, entitlement and update services into
 * bindable properties. Each service event posts a UI-thread refresh that rereads the service, so
 * the shown values track the service's current state rather than the event's arguments. The lock
 * overlay text comes from the entitlement state. With the parameterless constructor no service is
 * attached, so the window stays locked on "Loading..." with an empty body.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using JallaRel.Services.Auth;
using JallaRel.Services.Entitlement;
using JallaRel.Services.Updates;

namespace JallaRel.ViewModels;

/// <summary>
/// Top-level view-model that wires the three feature view-models together.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each service is optional; a null one means its event is never subscribed and its dependent
    /// properties keep their initial values.
    /// </summary>
    private readonly AuthService? _auth;
    private readonly EntitlementService? _entitlement;
    private readonly UpdateService? _updates;

    public MainWindowViewModel()
        : this(new TrackedDocumentsViewModel(), new DetectionViewModel(), new SettingsViewModel(), null, null, null)
    {
    }

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private string? _signedInEmail;

    /// <summary>
    /// True when the user's account is not entitled to use the app. When true
    /// the main window shows a lock overlay.
    /// </summary>
    [ObservableProperty]
    private bool _isLocked = true;

    [ObservableProperty]
    private string _lockHeadline = "Loading...";

    [ObservableProperty]
    private string _lockBody = string.Empty;

    [ObservableProperty]
    private string? _lockExtraDetail;

    /// <summary>
    /// Friendly subscription status line shown in Settings.
    /// </summary>
    [ObservableProperty]
    private string? _subscriptionSummary;

    /// <summary>True when the user has a subscription record we can show.</summary>
    [ObservableProperty]
    private bool _hasSubscription;

    /// <summary>True when a new app version is ready to install.</summary>
    [ObservableProperty]
    private bool _isAppUpdateAvailable;

    [ObservableProperty]
    private string _aboutButtonTooltip = "About Galrorex";

    public MainWindowViewModel(
        TrackedDocumentsViewModel tracked,
        DetectionViewModel detection,
        SettingsViewModel settings,
        AuthService? auth,
        EntitlementService? entitlement,
        UpdateService? updates)
    {
        Tracked = tracked;
        Detection = detection;
        Settings = settings;
        _auth = auth;
        _entitlement = entitlement;
        _updates = updates;

        // Subscribing and then syncing at once makes the properties reflect the service's state at
        // construction instead of waiting for its first event.
        if (_auth is not null)
        {
            _auth.SessionChanged += SyncFromAuth;
            SyncFromAuth();
        }

        if (_entitlement is not null)
        {
            _entitlement.StateChanged += SyncFromEntitlement;
            SyncFromEntitlement();
        }

        if (_updates is not null)
        {
            _updates.StateChanged += SyncFromUpdates;
            SyncFromUpdates();
        }
    }

    private void SyncFromUpdates()
    {
        // Handlers may fire off the UI thread, so updates are posted; the service is read inside
        // the lambda, when it runs, not when the event fired.
        Dispatcher.UIThread.Post(() =>
        {
            var ready = _updates?.IsUpdateReady ?? false;
            IsAppUpdateAvailable = ready;
            // A ready update with a null AvailableVersion gives "Update available: new version".
            AboutButtonTooltip = ready
                ? "Update available: " + (_updates?.AvailableVersion ?? "new version")
                : "About Galrorex";
        });
    }

    private void SyncFromAuth()
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsSignedIn = _auth?.IsSignedIn ?? false;
            SignedInEmail = _auth?.CurrentEmail;
        });
    }

    private void SyncFromEntitlement()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var state = _entitlement?.State ?? EntitlementState.Unknown;
            var snap = _entitlement?.LastSnapshot;
            var detail = _entitlement?.LastErrorDetail;

            SubscriptionSummary = snap is null ? null : EntitlementFormatter.SummarizeFor(snap);
            // A record counts even when inactive: Subscribed false with Status "canceled" still
            // sets HasSubscription true, while a snapshot with neither leaves it false.
            HasSubscription = snap is not null && (snap.Subscribed || !string.IsNullOrEmpty(snap.Status));

            // Only Entitled unlocks and clears every lock field; every other state, including
            // values not listed, keeps the overlay shown.
            switch (state)
            {
                case EntitlementState.Entitled:
                    IsLocked = false;
                    LockHeadline = string.Empty;
                    LockBody = string.Empty;
                    LockExtraDetail = null;
                    break;
                case EntitlementState.SignedOut:
                    IsLocked = true;
                    LockHeadline = "Sign in to continue";
                    LockBody = "Galrorex needs to verify your subscription. Sign in to your account to unlock.";
                    LockExtraDetail = null;
                    break;
                case EntitlementState.NotEntitled:
                    IsLocked = true;
                    LockHeadline = "Subscribe to continue";
                    LockBody = "Your account doesn't have an active subscription. Subscribe to keep tracking your manuals.";
                    // NotEntitled and Unknown pass the snapshot and last error detail to the
                    // formatter for extra text, whereas SignedOut always clears it.
                    LockExtraDetail = EntitlementFormatter.OfflineDetail(snap, detail);
                    break;
                case EntitlementState.Unknown:
                default:
                    IsLocked = true;
                    LockHeadline = "Checking your subscription...";
                    LockBody = "One moment while Galrorex verifies your account.";
                    LockExtraDetail = EntitlementFormatter.OfflineDetail(snap, detail);
                    break;
            }
        });
    }

    public TrackedDocumentsViewModel Tracked { get; }

    /// <summary>The page the main window shows: the tracked list.</summary>
    public TrackedDocumentsViewModel CurrentPage => Tracked;

    public DetectionViewModel Detection { get; }

    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Loads run one after another, tracked documents before settings; the detection view-model is
    /// not loaded here.
    /// </summary>
    public async Task LoadAsync()
    {
        await Tracked.LoadAsync();
        await Settings.LoadAsync();
    }
}
