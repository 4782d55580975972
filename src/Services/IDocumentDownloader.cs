namespace JallaRel.Services;

public record DownloadResult(string FilePath);

public interface IDocumentDownloader
{
    Task<DownloadResult> DownloadAsync(string url, string folder, CancellationToken ct = default);
}

/// <summary>
/// Saves the file at a URL into a folder, under the URL's own file name. An HTTP failure throws
/// before anything is written.
/// </summary>
public class HttpDocumentDownloader : IDocumentDownloader
{
    private readonly HttpClient _http;

    public HttpDocumentDownloader(HttpClient http)
    {
        _http = http;
    }

    public async Task<DownloadResult> DownloadAsync(string url, string folder, CancellationToken ct = default)
    {
        var uri = new Uri(url);
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)));
        await using (var file = File.Create(path))
        {
            await response.Content.CopyToAsync(file, ct);
        }
        return new DownloadResult(path);
    }
}
