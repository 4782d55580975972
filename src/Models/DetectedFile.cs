using CommunityToolkit.Mvvm.ComponentModel;

namespace JallaRel.Models;

/// <summary>A PDF the detection scan found in a search folder.</summary>
public partial class DetectedFile : ObservableObject
{
    public required string FilePath { get; init; }
    public string FileName => Path.GetFileName(FilePath);
    public string? ExtractedTitle { get; init; }
    public string? PossiblePartNumber { get; init; }
    public DateTime ModifiedTimeUtc { get; init; }

    [ObservableProperty]
    private bool _isSelected;
}
