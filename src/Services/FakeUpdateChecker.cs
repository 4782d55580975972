using JallaRel.Models;

namespace JallaRel.Services;

/// <summary>
/// Checks without the network: a document whose file is gone is FileMissing, any other is up to
/// date at its own version.
/// </summary>
public class FakeUpdateChecker : IUpdateChecker
{
    public Task<CheckResult> CheckAsync(TrackedDocument document, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(GarminUpdateChecker.IsFileMissing(document)
            ? new CheckResult { Status = DocumentStatus.FileMissing }
            : new CheckResult { Status = DocumentStatus.UpToDate, LatestVersion = document.LocalVersion });
    }
}
