using CommunityToolkit.Mvvm.ComponentModel;
using JallaRel.Models;

namespace JallaRel.ViewModels;

/// <summary>
/// The single-manual form. New, it makes a document; in edit mode it writes back into the
/// document it was given.
/// </summary>
public partial class AddDocumentViewModel : ViewModelBase
{
    private readonly TrackedDocument? _editing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceUrl))]
    private string? _sourceUrl;

    [ObservableProperty]
    private string? _manualPartNumber;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string? _localFilePath;

    [ObservableProperty]
    private string? _currentLocalVersion;

    public AddDocumentViewModel()
    {
    }

    public AddDocumentViewModel(TrackedDocument document)
    {
        _editing = document;
        Name = document.Name;
        SourceUrl = document.SourceUrl;
        ManualPartNumber = document.GarminPartNumber;
        LocalFilePath = document.LocalFilePath;
        CurrentLocalVersion = document.LocalVersion;
    }

    public string WindowTitle => _editing is null ? "Add manual" : "Edit manual";

    public string SubmitButtonText => _editing is null ? "Add" : "Save";

    /// <summary>A document needs a name and a local file.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(LocalFilePath);

    public bool HasSourceUrl => !string.IsNullOrWhiteSpace(SourceUrl);

    public TrackedDocument ToDocument()
    {
        var document = _editing ?? new TrackedDocument();
        // Another manual or device makes the last check's result stale, as a relink does.
        if (document.GarminPartNumber != Blank(ManualPartNumber) || document.SourceUrl != Blank(SourceUrl))
        {
            document.Status = DocumentStatus.Unknown;
            document.LatestKnownVersion = null;
            document.LatestKnownDownloadUrl = null;
        }
        document.Name = Name.Trim();
        document.SourceUrl = Blank(SourceUrl);
        document.GarminPartNumber = Blank(ManualPartNumber);
        document.LocalFilePath = LocalFilePath;
        document.LocalVersion = Blank(CurrentLocalVersion);
        return document;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
