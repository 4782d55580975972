using JallaRel.Services.Entitlement;
using JallaRel.ViewModels;

namespace JallaRel.Services;

/// <summary>
/// The automatic check: while Settings has it on, Check All runs once the account is Entitled
/// and again every 24 hours after, never while the app is locked.
/// </summary>
public class AutoCheckScheduler
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly EntitlementService _entitlement;
    private readonly ISettingsStore _settings;
    private readonly TrackedDocumentsViewModel _tracked;
    private readonly TimeProvider _time;
    private DateTimeOffset? _lastRun;

    public AutoCheckScheduler(EntitlementService entitlement, ISettingsStore settings,
        TrackedDocumentsViewModel tracked, TimeProvider? time = null)
    {
        _entitlement = entitlement;
        _settings = settings;
        _tracked = tracked;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Runs Check All when it is due; called when the entitlement changes and on a timer.</summary>
    public async Task TickAsync()
    {
        if (_entitlement.State != EntitlementState.Entitled) return;
        if (_lastRun is { } last && _time.GetUtcNow() - last < Interval) return;
        if (!(await _settings.LoadAsync()).AutoCheckEnabled) return;
        // Not due yet when a check already runs or nothing is tracked; the next tick tries again.
        if (!_tracked.CheckAllCommand.CanExecute(null)) return;
        _lastRun = _time.GetUtcNow();
        await _tracked.CheckAllCommand.ExecuteAsync(null);
    }
}
