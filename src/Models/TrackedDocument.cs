using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JallaRel.Models;

public enum DocumentStatus
{
    Unknown,
    UpToDate,
    UpdateAvailable,
    FileMissing,
    Error,
}

/// <summary>
/// A Garmin manual the user tracks: where it came from, the copy on disk and what the last check
/// found.
/// </summary>
public partial class TrackedDocument : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>The device's Garmin support page; its ?partNumber= names the device.</summary>
    [ObservableProperty]
    private string? _sourceUrl;

    /// <summary>The manual's own part number, e.g. 190-02291-20.</summary>
    [ObservableProperty]
    private string? _garminPartNumber;

    [ObservableProperty]
    private string? _localFilePath;

    [ObservableProperty]
    private string? _localVersion;

    [ObservableProperty]
    private string? _latestKnownVersion;

    [ObservableProperty]
    private string? _latestKnownDownloadUrl;

    [ObservableProperty]
    private DateTimeOffset? _lastCheckedUtc;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsError))]
    [NotifyPropertyChangedFor(nameof(IsUnknown))]
    [NotifyPropertyChangedFor(nameof(IsFileMissing))]
    private DocumentStatus _status;

    [JsonIgnore] public bool IsUpToDate => Status == DocumentStatus.UpToDate;
    [JsonIgnore] public bool IsUpdateAvailable => Status == DocumentStatus.UpdateAvailable;
    [JsonIgnore] public bool IsError => Status == DocumentStatus.Error;
    [JsonIgnore] public bool IsUnknown => Status == DocumentStatus.Unknown;
    [JsonIgnore] public bool IsFileMissing => Status == DocumentStatus.FileMissing;
}
