namespace JallaRel.Services;

public interface IFileScanner
{
    /// <summary>Every file under the folders, subfolders included, with one of the extensions.</summary>
    IAsyncEnumerable<string> ScanAsync(
        IReadOnlyList<string> folders,
        IReadOnlyList<string> extensions,
        CancellationToken ct = default);
}
