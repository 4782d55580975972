using System.Text.Json;
using System.Text.Json.Serialization;

namespace JallaRel.Services;

/// <summary>
/// One JSON file that the stores read and write. Every read and write goes through one gate, so
/// writes that nobody awaits still land one after another and none is lost. A missing file reads
/// as a new value; a file that isn't valid JSON throws rather than being overwritten.
/// </summary>
public sealed class JsonFile<T> where T : new()
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonFile(string path)
    {
        FilePath = path;
    }

    public string FilePath { get; }

    public Task<T> ReadAsync() => UnderGateAsync(ReadUnlockedAsync);

    public Task WriteAsync(T value) => UnderGateAsync(async () =>
    {
        await WriteUnlockedAsync(value).ConfigureAwait(false);
        return value;
    });

    /// <summary>Reads, changes and writes back the file as one step.</summary>
    public Task UpdateAsync(Action<T> change) => UnderGateAsync(async () =>
    {
        var value = await ReadUnlockedAsync().ConfigureAwait(false);
        change(value);
        await WriteUnlockedAsync(value).ConfigureAwait(false);
        return value;
    });

    private async Task<T> UnderGateAsync(Func<Task<T>> action)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<T> ReadUnlockedAsync()
    {
        if (!File.Exists(FilePath)) return new T();
        using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options).ConfigureAwait(false) ?? new T();
    }

    private async Task WriteUnlockedAsync(T value)
    {
        var folder = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, value, Options).ConfigureAwait(false);
    }
}
