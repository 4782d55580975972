using Velopack;
using Velopack.Locators;

namespace JallaRel.Services.Updates;

public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    UpToDate,
    ReadyToApply,
    Error,
    Disabled,
}

/// <summary>
/// The app's own updates, through Velopack with the feed in GALROREX_UPDATE_URL. It works only
/// when a feed is set and the app runs from a Velopack install.
/// </summary>
public class UpdateService
{
    private readonly UpdateManager? _manager;
    private UpdateInfo? _ready;

    public UpdateService()
        : this(AppPaths.UpdateUrl)
    {
    }

    public UpdateService(string? feed, IVelopackLocator? locator = null)
    {
        if (!string.IsNullOrWhiteSpace(feed)) _manager = new UpdateManager(feed, null, locator);
        State = IsEnabled ? UpdateState.Idle : UpdateState.Disabled;
    }

    public event Action? StateChanged;

    public bool IsEnabled => _manager?.IsInstalled == true;

    public UpdateState State { get; private set; }

    /// <summary>The error of the last check, if it failed.</summary>
    public string? StatusDetail { get; private set; }

    public string? AvailableVersion { get; private set; }

    public bool IsUpdateReady => State == UpdateState.ReadyToApply;

    /// <summary>Looks for a newer release and downloads it, so it is ready to apply.</summary>
    public async Task CheckAsync()
    {
        if (_manager is null || !IsEnabled || State is UpdateState.Checking or UpdateState.Downloading) return;
        SetState(UpdateState.Checking, null);
        try
        {
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null)
            {
                SetState(UpdateState.UpToDate, null);
                return;
            }
            AvailableVersion = info.TargetFullRelease.Version.ToString();
            SetState(UpdateState.Downloading, null);
            await _manager.DownloadUpdatesAsync(info);
            _ready = info;
            SetState(UpdateState.ReadyToApply, null);
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Error, ex.Message);
        }
    }

    /// <summary>Quits, installs the downloaded release and starts it.</summary>
    public void ApplyAndRestart()
    {
        if (_manager is not null && _ready is not null)
            _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    private void SetState(UpdateState state, string? detail)
    {
        State = state;
        StatusDetail = detail;
        StateChanged?.Invoke();
    }
}
