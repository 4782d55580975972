using JallaRel.Models;

namespace JallaRel.Services;

public interface IDocumentStore
{
    Task<IReadOnlyList<TrackedDocument>> LoadAsync();
    Task SaveAsync(IEnumerable<TrackedDocument> documents);
}

/// <summary>The tracked documents, kept in documents.json in the data folder.</summary>
public class JsonDocumentStore : IDocumentStore
{
    private readonly JsonFile<List<TrackedDocument>> _file;

    public JsonDocumentStore()
        : this(AppPaths.DataFile("documents.json"))
    {
    }

    public JsonDocumentStore(string path)
    {
        _file = new JsonFile<List<TrackedDocument>>(path);
    }

    public async Task<IReadOnlyList<TrackedDocument>> LoadAsync() => await _file.ReadAsync();

    /// <summary>The list is copied at the call, so later changes to it don't reach this save.</summary>
    public Task SaveAsync(IEnumerable<TrackedDocument> documents) => _file.WriteAsync(documents.ToList());
}
