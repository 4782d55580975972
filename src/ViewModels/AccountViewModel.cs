/*
 * Mirrors the auth and entitlement services' state into bindable properties for the Account tab.
 * Sync copies sign-in state, email and the last entitlement snapshot in one pass; it runs once at
 * construction and again, posted to the UI thread, whenever either service raises its change
 * event. The commands call the services directly, and the account properties change only through
 * Sync.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Services.Auth;
using JallaRel.Services.Entitlement;

namespace JallaRel.ViewModels;

/// <summary>The Account tab of Settings: who is signed in and what their subscription is.</summary>
public partial class AccountViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly EntitlementService _entitlement;

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private string? _email;

    [ObservableProperty]
    private string _planDescription = "No active subscription";

    [ObservableProperty]
    private bool _hasActiveSubscription;

    [ObservableProperty]
    private bool _isRefreshing;

    public AccountViewModel(AuthService auth, EntitlementService entitlement)
    {
        _auth = auth;
        _entitlement = entitlement;
        // Either service may raise its event off the UI thread.
        _auth.SessionChanged += () => Dispatcher.UIThread.Post(Sync);
        _entitlement.StateChanged += () => Dispatcher.UIThread.Post(Sync);
        // Fills the properties before any event has fired.
        Sync();
    }

    private void Sync()
    {
        IsSignedIn = _auth.IsSignedIn;
        Email = _auth.CurrentEmail;
        var snapshot = _entitlement.LastSnapshot;
        PlanDescription = snapshot is null ? "No active subscription" : EntitlementFormatter.SummarizeFor(snapshot);
        // A null snapshot gives false, as does a snapshot whose Subscribed is not true.
        HasActiveSubscription = snapshot?.Subscribed == true;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            await _entitlement.RefreshAsync();
        }
        finally
        {
            // Runs even when the refresh throws, so the busy flag can't stay set; the exception
            // still propagates.
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private Task SignOutAsync() => _auth.SignOutAsync();
}
