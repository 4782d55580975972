using System.Text.Json;

namespace JallaRel.Services.Auth;

/// <summary>
/// Keeps the signed-in session in session.json in the data folder, so it survives a restart. A
/// file that can't be read counts as no session.
/// </summary>
public class FileAuthTokenStore
{
    private readonly string _path;

    public FileAuthTokenStore()
        : this(AppPaths.DataFile("session.json"))
    {
    }

    public FileAuthTokenStore(string path)
    {
        _path = path;
    }

    public AuthSession? Load()
    {
        try
        {
            var session = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(_path));
            return string.IsNullOrEmpty(session?.AccessToken) ? null : session;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public void Save(AuthSession? session)
    {
        if (session is null)
        {
            File.Delete(_path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(session));
    }
}
