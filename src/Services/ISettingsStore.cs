/*
 * Defines the settings store and its JSON-backed implementation, which hands each load and save
 * straight to one JsonFile of AppSettings; the path constructor lets another file stand in for the
 * default.
 */
using JallaRel.Models;

namespace JallaRel.Services;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync();
    Task SaveAsync(AppSettings settings);
}

/// <summary>The settings, kept in settings.json in the data folder.</summary>
public class JsonSettingsStore : ISettingsStore
{
    private readonly JsonFile<AppSettings> _file;

    public JsonSettingsStore()
        : this(AppPaths.DataFile("settings.json"))
    {
    }

    public JsonSettingsStore(string path)
    {
        _file = new JsonFile<AppSettings>(path);
    }

    /// <summary>
    /// A missing file loads as a new AppSettings instead of failing.
    /// </summary>
    public Task<AppSettings> LoadAsync() => _file.ReadAsync();

    public Task SaveAsync(AppSettings settings) => _file.WriteAsync(settings);
}
