using JallaRel.Models;

namespace JallaRel.Services;

public interface ILogStore
{
    /// <summary>Raised after each entry is stored, on the thread that added it.</summary>
    event EventHandler<LogEntry>? EntryAdded;

    Task<IReadOnlyList<LogEntry>> LoadAsync();
    Task AddAsync(LogEntry entry);
    Task ClearAsync();
}

/// <summary>The history log, kept in history.json in the data folder.</summary>
public class JsonLogStore : ILogStore
{
    private readonly JsonFile<List<LogEntry>> _file;

    public JsonLogStore()
        : this(AppPaths.DataFile("history.json"))
    {
    }

    public JsonLogStore(string path)
    {
        _file = new JsonFile<List<LogEntry>>(path);
    }

    public event EventHandler<LogEntry>? EntryAdded;

    public async Task<IReadOnlyList<LogEntry>> LoadAsync() => await _file.ReadAsync();

    public async Task AddAsync(LogEntry entry)
    {
        await _file.UpdateAsync(entries => entries.Add(entry));
        EntryAdded?.Invoke(this, entry);
    }

    public Task ClearAsync() => _file.WriteAsync(new List<LogEntry>());
}
