namespace JallaRel.Models;

/// <summary>What one update check found for one document.</summary>
public class CheckResult
{
    public DocumentStatus Status { get; set; }
    public string? LatestVersion { get; set; }
    public string? LatestDownloadUrl { get; set; }
    public string? ErrorMessage { get; set; }
}
