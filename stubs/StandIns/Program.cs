// Stand-in for the three outside services the app talks to: Garmin's support site (/garmin),
// the Supabase-style sign-in service (/auth) and the subscription service (/entitlement).
// It serves what the README describes from the files in data/, and is not the real services.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

// Reads its data folder from assembly metadata and maps every route onto one web app; sign-in
// tokens live only in memory, so a restart forgets them.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataFolder = typeof(Manual).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "DataFolder").Value!;
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
List<T> Read<T>(string file) => JsonSerializer.Deserialize<DataFile<T>>(File.ReadAllText(Path.Combine(dataFolder, file)), json)!.Items;

// ---- Garmin's support site: manuals.json is read again on every request. ----
string Root(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/garmin";
object Listing(Manual m, HttpRequest request) => new
{
    m.PartNumber, m.Title, m.Species, m.Type, m.Revision,
    Url = $"{Root(request)}/files/{m.PartNumber}_{m.Revision}.pdf",
    m.DevicePartNumber,
    SupportUrl = $"{Root(request)}/en-US/?partNumber={m.DevicePartNumber}",
};

app.MapGet("/garmin/api/manuals/{partNumber}", (string partNumber, HttpRequest request) =>
    Read<Manual>("manuals.json").FirstOrDefault(m => m.PartNumber == partNumber) is { } manual
        ? Results.Json(Listing(manual, request))
        : Results.NotFound());

app.MapGet("/garmin/api/devices/{devicePartNumber}/manuals", (string devicePartNumber, HttpRequest request) =>
{
    var manuals = Read<Manual>("manuals.json").Where(m => m.DevicePartNumber == devicePartNumber).ToList();
    return manuals.Count == 0 ? Results.NotFound() : Results.Json(manuals.Select(m => Listing(m, request)));
});

app.MapGet("/garmin/files/{file}", (string file) =>
{
    var manual = Read<Manual>("manuals.json").FirstOrDefault(m => file == $"{m.PartNumber}_{m.Revision}.pdf");
    return manual is null ? Results.NotFound() : Results.File(ManualPdf(manual), "application/pdf", file);
});

// ---- Sign-in service (GoTrue REST): users.json, tokens kept in memory. ----
var sessions = new ConcurrentDictionary<string, string>();   // access token -> email
var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh token -> email

IResult Refused(string description) => Results.Json(
    new Dictionary<string, string> { ["error"] = "invalid_grant", ["error_description"] = description },
    statusCode: 400);

IResult Issue(string email)
{
    // Tokens are random hex strings, not the signed JWTs the real sign-in service issues, and
    // nothing here ever expires them despite expires_in.
    string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    var access = NewToken();
    var refresh = NewToken();
    sessions[access] = email;
    refreshTokens[refresh] = email;
    return Results.Json(new Dictionary<string, object>
    {
        ["access_token"] = access,
        ["token_type"] = "bearer",
        ["expires_in"] = 3600,
        ["refresh_token"] = refresh,
        ["user"] = new Dictionary<string, string> { ["email"] = email },
    });
}

app.MapPost("/auth/auth/v1/token", (string grant_type, JsonElement body) =>
{
    string? Field(string name) => body.TryGetProperty(name, out var v) ? v.GetString() : null;
    if (grant_type == "password")
    {
        var user = Read<User>("users.json").FirstOrDefault(u =>
            string.Equals(u.Email, Field("email"), StringComparison.OrdinalIgnoreCase) && u.Password == Field("password"));
        if (user is null) return Refused("Invalid login credentials");
        return user.Confirmed ? Issue(user.Email) : Refused("Email not confirmed");
    }
    if (grant_type == "refresh_token")
    {
        // A refresh token is used once; renewing hands out a new pair.
        return Field("refresh_token") is { } token && refreshTokens.TryRemove(token, out var email)
            ? Issue(email)
            : Refused("Invalid Refresh Token: Refresh Token Not Found");
    }
    return Results.Json(new Dictionary<string, string> { ["error"] = "unsupported_grant_type" }, statusCode: 400);
});

string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..] : null;
}

app.MapPost("/auth/auth/v1/logout", (HttpRequest request) =>
{
    // Only the access token is dropped; the real service's logout also revokes refresh tokens,
    // while here the refresh token still renews.
    if (Bearer(request) is { } token) sessions.TryRemove(token, out _);
    return Results.NoContent();
});

// ---- Subscription service: always unpaid; 401 for a token the sign-in stand-in didn't issue. ----
app.MapGet("/entitlement/v1/entitlement", (HttpRequest request) =>
    Bearer(request) is { } token && sessions.ContainsKey(token)
        ? Results.Json(new Dictionary<string, object?>
        {
            ["subscribed"] = false,
            ["status"] = "",
            ["plan"] = null,
            ["valid_until"] = null,
            ["cancel_at_period_end"] = false,
        })
        : Results.Json(new Dictionary<string, string> { ["error"] = "unauthorized" }, statusCode: 401));

app.Run();

// A one-page PDF whose title is the manual's and whose page names its part number and revision.
static byte[] ManualPdf(Manual manual)
{
    var builder = new PdfDocumentBuilder();
    builder.DocumentInformation.Title = manual.Title;
    var font = builder.AddStandard14Font(Standard14Font.Helvetica);
    var page = builder.AddPage(PageSize.Letter);
    page.AddText(manual.Title, 18, new PdfPoint(60, 700), font);
    page.AddText($"Part number {manual.PartNumber}", 12, new PdfPoint(60, 670), font);
    page.AddText($"Rev. {manual.Revision}", 12, new PdfPoint(60, 652), font);
    return builder.Build();
}

record Manual(string PartNumber, string Title, string Species, string Type, string Revision, string DevicePartNumber);

record User(string Email, string Password, bool Confirmed);

record DataFile<T>(List<T> Items);
