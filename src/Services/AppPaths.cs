namespace JallaRel.Services;

/// <summary>
/// Where the app keeps its files, and which server each outside service lives on. Each server
/// can be pointed elsewhere with an environment variable.
/// </summary>
public static class AppPaths
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galrorex");

    public static string DataFile(string name) => Path.Combine(DataFolder, name);

    public static string GarminUrl => Setting("GALROREX_GARMIN_URL") ?? "https://support.garmin.com";
    public static string AuthUrl => Setting("GALROREX_AUTH_URL") ?? "https://auth.galrorex.example";
    public static string EntitlementUrl => Setting("GALROREX_ENTITLEMENT_URL") ?? "https://api.galrorex.example";
    public static string? UpdateUrl => Setting("GALROREX_UPDATE_URL");

    private static string? Setting(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value.TrimEnd('/');
    }
}
