using CommunityToolkit.Mvvm.ComponentModel;
using JallaRel.Models;
using JallaRel.Services;

namespace JallaRel.ViewModels;

/// <summary>A PDF that matched a manual in Garmin's catalog, offered for tracking.</summary>
public partial class MatchedManualViewModel : ViewModelBase
{
    private readonly GarminManual _entry;
    private readonly string? _revision;

    [ObservableProperty]
    private bool _isChecked = true;

    public MatchedManualViewModel(GarminManual entry, string sourcePath, string? revision)
    {
        _entry = entry;
        SourcePath = sourcePath;
        _revision = revision;
    }

    public string DisplayLabel => _entry.Title;
    public string EntryPartNumber => _entry.PartNumber;
    public string? EntrySpecies => _entry.Species;
    public string? EntryTypeDisplayName => _entry.Type;
    public string SourcePath { get; }

    /// <summary>
    /// Returns a new document on every call.
    /// </summary>
    public TrackedDocument ToDocument() => new()
    {
        Name = _entry.Title,
        GarminPartNumber = _entry.PartNumber,
        SourceUrl = _entry.SupportUrl,
        LocalFilePath = SourcePath,
        LocalVersion = _revision,
    };
}
