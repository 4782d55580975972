/*
 * Shared fixtures for the tests: registration of the headless Avalonia app, a temporary folder for
 * each test, a fake HTTP handler, a PDF writer, a fake catalog server and a polling helper.
 * FakeGarmin.Serving builds on FakeHttp, and the other test files send every request through it,
 * so no request leaves the process. Wait.Until pumps the UI dispatcher between polls, so work that
 * was posted or never awaited can finish before an assertion runs.
 */
using System.Net;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

[assembly: AvaloniaTestApplication(typeof(JallaRel.Tests.TestAppBuilder))]

namespace JallaRel.Tests;

/// <summary>The headless test application is the real App.</summary>
public class TestAppBuilder
{
    /// <summary>
    /// The tests configure the real App, so views and resources load the same way they do in the
    /// program.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder under the system temp directory.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("jallarel-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// The delete is recursive, so it also removes any nested folders and files a test created.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Answers HTTP requests from a function, and remembers what was asked.</summary>
public class FakeHttp : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _answer;

    /// <summary>
    /// This constructor turns a synchronous answer into the asynchronous form and ignores the
    /// cancellation token.
    /// </summary>
    public FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer)
        : this((request, _) => Task.FromResult(answer(request)))
    {
    }

    public FakeHttp(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    {
        _answer = answer;
    }

    public List<string> Requests { get; } = new();

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the method, path and query are recorded, so assertions don't depend on the host.
        Requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
        return _answer(request, ct);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Status(HttpStatusCode status) => new(status);

    /// <summary>
    /// This throws instead of returning, so a handler that uses it makes every request fail the way
    /// a refused connection does.
    /// </summary>
    public static HttpResponseMessage Unreachable() => throw new HttpRequestException("Connection refused");
}

public static class Pdf
{
    /// <summary>Writes a one-page PDF with this title and first-page text.</summary>
    public static void Write(string path, string? title, string text)
    {
        var builder = new PdfDocumentBuilder();
        // A null title leaves the document information without a title, which lets tests cover
        // untitled files.
        if (title is not null) builder.DocumentInformation.Title = title;
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        System.IO.File.WriteAllBytes(path, builder.Build());
    }
}

/// <summary>Garmin's catalog as the tests need it: manuals by part number and by device, and their files.</summary>
public static class FakeGarmin
{
    public const string Base = "http://garmin.test";

    public record Entry(string PartNumber, string Title, string Revision, string Device);

    public static readonly Entry[] Catalog =
    [
        new("190-02291-20", "G1000 NXi Pilot's Guide", "B", "010-01234-00"),
        new("190-01007-03", "GTN 750Xi Pilot's Guide", "D", "010-02345-00"),
    ];

    public static FakeHttp Serving(params Entry[] manuals) => new(request =>
    {
        // The path is split into segments and matched with list patterns. Any request that matches
        // no pattern, or names an unknown manual, gets a 404.
        var parts = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        // The $$ raw string keeps the JSON braces literal and interpolates only the {{…}} parts.
        // The file URL is relative: part 190-01007-03 at revision D gives
        // /files/190-01007-03_D.pdf.
        string Listing(Entry m) => $$"""
            {"partNumber":"{{m.PartNumber}}","title":"{{m.Title}}","species":"Aviation","type":"Pilot's Guide",
             "revision":"{{m.Revision}}","url":"/files/{{m.PartNumber}}_{{m.Revision}}.pdf","devicePartNumber":"{{m.Device}}",
             "supportUrl":"{{Base}}/en-US/?partNumber={{m.Device}}"}
            """;
        if (parts is ["api", "manuals", var number] && manuals.FirstOrDefault(m => m.PartNumber == number) is { } manual)
            return FakeHttp.Json(Listing(manual));
        // A device listing returns every manual for that device as a JSON array. An unknown device
        // falls through to the 404.
        if (parts is ["api", "devices", var device, "manuals"] && manuals.Where(m => m.Device == device).ToList() is { Count: > 0 } listed)
            return FakeHttp.Json("[" + string.Join(",", listed.Select(Listing)) + "]");
        // The body is a PDF header followed by the file name, so a test can tell which file was
        // downloaded.
        if (parts is ["files", var file] && manuals.Any(m => file == $"{m.PartNumber}_{m.Revision}.pdf"))
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.7 " + file)) };
        return FakeHttp.Status(HttpStatusCode.NotFound);
    });
}

public static class Wait
{
    /// <summary>Lets posted UI work and unawaited saves run until the condition holds, or fails after 5 s.</summary>
    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        // The loop makes at most 250 rounds of 20 ms, about 5 s. Each round first runs the queued
        // UI-thread jobs.
        for (var i = 0; i < 250 && !await condition(); i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // The condition is checked once more so that a timeout fails the test instead of passing
        // silently.
        Assert.True(await condition());
    }
}
