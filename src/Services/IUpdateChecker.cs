using JallaRel.Models;

namespace JallaRel.Services;

public interface IUpdateChecker
{
    /// <summary>
    /// Checks one document. Its own failures come back as an Error result; only cancellation
    /// throws.
    /// </summary>
    Task<CheckResult> CheckAsync(TrackedDocument document, CancellationToken ct = default);
}
