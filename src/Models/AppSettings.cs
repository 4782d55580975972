namespace JallaRel.Models;

public class AppSettings
{
    public bool HasCompletedSetup { get; set; }
    public List<string> SearchFolders { get; set; } = new();
    public bool AutoCheckEnabled { get; set; } = true;
    public bool AutoDownloadEnabled { get; set; }
    public string? DownloadFolder { get; set; }

    /// <summary>Paths the detection scan leaves out.</summary>
    public List<string> SkippedFiles { get; set; } = new();
}
