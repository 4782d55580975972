/*
 * Tests TrackedDocumentsViewModel and the services around it against the fake catalog. The areas
 * covered are per-document status after a full check, downloads (manual, automatic and failed),
 * cancellation partway through a run, search and removal, relinking a moved file, revealing its
 * folder, the checker's error messages, and the rules that decide when AutoCheckScheduler runs.
 * Setup wires real JSON stores in a temporary folder, and one client from the supplied FakeHttp
 * serves both the catalog and the downloader. Many assertions reload a store from disk to prove
 * that a change was saved, not just held in memory.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.Services.Entitlement;
using JallaRel.ViewModels;
using JallaRel.Views;

namespace JallaRel.Tests;

public class TrackedTests
{
    /// <summary>
    /// The device goes in the partNumber query of a support URL. The checker test at the end
    /// expects an error when a source URL lacks this query.
    /// </summary>
    private static string Support(string device) => FakeGarmin.Base + "/en-US/?partNumber=" + device;

    private sealed class Setup : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly JsonLogStore Log;
        public readonly JsonSettingsStore Settings;
        public readonly JsonDocumentStore Documents;
        public readonly TrackedDocumentsViewModel Tracked;

        public Setup(FakeHttp garmin, bool autoDownload = false)
        {
            Log = new JsonLogStore(Dir.File("history.json"));
            Settings = new JsonSettingsStore(Dir.File("settings.json"));
            // Settings are saved and waited on before the view model is built, so the download
            // folder and the auto-download flag are already stored.
            Settings.SaveAsync(new AppSettings { DownloadFolder = Dir.File("downloads"), AutoDownloadEnabled = autoDownload }).Wait();
            Documents = new JsonDocumentStore(Dir.File("documents.json"));
            var http = garmin.Client();
            Tracked = new TrackedDocumentsViewModel(Documents, new GarminUpdateChecker(new GarminCatalog(http, FakeGarmin.Base)),
                Log, new HttpDocumentDownloader(http), Settings);
        }

        /// <summary>
        /// A null device leaves SourceUrl null. With fileExists false the path points at no file,
        /// which leads to FileMissing. Documents are added straight to the view model's collection.
        /// </summary>
        public TrackedDocument Track(string name, string? partNumber, string? device, string? version, bool fileExists = true)
        {
            var file = Dir.File(name + ".pdf");
            if (fileExists) File.WriteAllText(file, "%PDF");
            var doc = new TrackedDocument { Name = name, GarminPartNumber = partNumber, LocalVersion = version,
                SourceUrl = device is null ? null : Support(device), LocalFilePath = file };
            Tracked.Documents.Add(doc);
            return doc;
        }

        public void Dispose() => Dir.Dispose();
    }

    [AvaloniaFact]
    public async Task Check_all_gives_each_document_its_status_and_logs_it()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        // The local version "Rev. b" against the catalog's "B" expects the comparison to accept a
        // prefix and a different letter case as the same revision.
        var current = s.Track("current", "190-02291-20", "010-01234-00", "Rev. b");
        var behind = s.Track("behind", "190-01007-03", "010-02345-00", "C");
        var missing = s.Track("missing", "190-02291-20", "010-01234-00", "B", fileExists: false);
        // Without a source URL no device can be looked up, so the check is expected to end in
        // Error.
        var noSource = s.Track("no source", "190-02291-20", null, "B");

        await s.Tracked.CheckAllCommand.ExecuteAsync(null);

        Assert.Equal(
            [DocumentStatus.UpToDate, DocumentStatus.UpdateAvailable, DocumentStatus.FileMissing, DocumentStatus.Error],
            new[] { current, behind, missing, noSource }.Select(d => d.Status));
        // The stored download URL is absolute: the catalog base joined to the listing's relative
        // file path.
        Assert.Equal(("D", FakeGarmin.Base + "/files/190-01007-03_D.pdf"), (behind.LatestKnownVersion, behind.LatestKnownDownloadUrl));
        Assert.Equal("4 documents · 1 update available", s.Tracked.AggregateStatusText);
        Assert.Equal("Checked 4 documents.", s.Tracked.StatusMessage);
        // The log entries land after the command returns, so the test polls until all four are
        // written.
        await Wait.Until(async () => (await s.Log.LoadAsync()).Count == 4);
        Assert.Contains(await s.Log.LoadAsync(), e => e.Type == LogEntryType.UpdateAvailable && e.Message == "Update available: Rev D (you have Rev C)");
        // Index 1 is "behind", because the document store keeps the order in which documents were
        // tracked.
        Assert.Equal(DocumentStatus.UpdateAvailable, (await s.Documents.LoadAsync())[1].Status);
    }

    [AvaloniaFact]
    public async Task Download_saves_the_new_revision_into_the_download_folder()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        var behind = s.Track("behind", "190-01007-03", "010-02345-00", "C");
        // The check runs first so that the latest version and download URL are filled in before
        // the download.
        await s.Tracked.CheckOneAsync(behind);

        await s.Tracked.DownloadAsync(behind);

        var saved = Path.Combine(s.Dir.File("downloads"), "190-01007-03_D.pdf");
        Assert.True(File.Exists(saved));
        // A successful download moves the document to the new file, takes the new revision as
        // local and marks it up to date.
        Assert.Equal((saved, "D", DocumentStatus.UpToDate), (behind.LocalFilePath, behind.LocalVersion, behind.Status));
        Assert.Contains(await s.Log.LoadAsync(), e => e.Type == LogEntryType.DownloadCompleted);
        Assert.Equal("D", Assert.Single(await s.Documents.LoadAsync()).LocalVersion);
    }

    [AvaloniaFact]
    public async Task With_auto_download_on_a_check_that_finds_an_update_downloads_it()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog), autoDownload: true);
        var behind = s.Track("behind", "190-01007-03", "010-02345-00", "C");

        // Only a check is run, so the download file existing afterwards can only come from
        // auto-download.
        await s.Tracked.CheckOneAsync(behind);

        Assert.True(File.Exists(Path.Combine(s.Dir.File("downloads"), "190-01007-03_D.pdf")));
        Assert.Equal(("D", DocumentStatus.UpToDate), (behind.LocalVersion, behind.Status));
    }

    [AvaloniaFact]
    public async Task A_failed_download_is_reported_and_leaves_the_document_as_it_was()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        var behind = s.Track("behind", "190-01007-03", "010-02345-00", "C");
        // The fake serves no file by this name, so the download gets a 404.
        behind.LatestKnownDownloadUrl = FakeGarmin.Base + "/files/gone.pdf";
        behind.Status = DocumentStatus.UpdateAvailable;
        var file = behind.LocalFilePath;

        await s.Tracked.DownloadAsync(behind);

        Assert.StartsWith("behind: download failed", s.Tracked.StatusMessage);
        Assert.Equal((file, "C", DocumentStatus.UpdateAvailable), (behind.LocalFilePath, behind.LocalVersion, behind.Status));
        // The download folder may never have been created. Either way, no file may be left in it.
        Assert.False(Directory.Exists(s.Dir.File("downloads")) && Directory.EnumerateFiles(s.Dir.File("downloads")).Any());
        Assert.Contains(await s.Log.LoadAsync(), e => e.Type == LogEntryType.CheckFailed && e.Message!.StartsWith("Download failed"));
    }

    [AvaloniaFact]
    public async Task Cancel_ends_a_run_after_the_documents_already_checked()
    {
        var reached = new TaskCompletionSource();
        var garmin = FakeGarmin.Serving(FakeGarmin.Catalog);
        // Every request is forwarded to the normal fake except those for the second document's
        // device. Those signal `reached` and then wait until the token is canceled, so the cancel
        // arrives while the second document is being checked.
        var blocking = new FakeHttp(async (request, ct) =>
        {
            if (!request.RequestUri!.AbsolutePath.Contains("010-02345-00"))
                return await garmin.Client().SendAsync(new HttpRequestMessage(request.Method, request.RequestUri), ct);
            reached.SetResult();
            await Task.Delay(Timeout.Infinite, ct);
            return FakeHttp.Status(HttpStatusCode.OK);
        });
        using var s = new Setup(blocking);
        s.Track("first", "190-02291-20", "010-01234-00", "B");
        var second = s.Track("second", "190-01007-03", "010-02345-00", "C");
        s.Track("third", "190-02291-20", "010-01234-00", "B");

        var run = s.Tracked.CheckAllCommand.ExecuteAsync(null);
        await reached.Task;
        s.Tracked.CancelCheckCommand.Execute(null);
        await run;

        // Only the first document finished. The second stays Unknown and the third is never
        // started.
        Assert.Equal("Check canceled after 1 document.", s.Tracked.StatusMessage);
        Assert.Equal(DocumentStatus.Unknown, second.Status);
        Assert.False(s.Tracked.IsChecking);
    }

    [AvaloniaFact]
    public async Task Search_narrows_the_list_and_remove_takes_the_selected_document_out_and_logs_it()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        s.Track("G1000 NXi Pilot's Guide", "190-02291-20", "010-01234-00", "B");
        var gtn = s.Track("GTN 750Xi Pilot's Guide", "190-01007-03", "010-02345-00", "C");

        // The search text matches part of a part number, not a name.
        s.Tracked.SearchText = "01007";
        Assert.Equal([gtn], s.Tracked.DocumentsView.Cast<TrackedDocument>());
        s.Tracked.SelectedDocument = gtn;
        s.Tracked.RemoveSelectedCommand.Execute(null);

        // Removal logs and saves without the command awaiting it, so the test polls for the log
        // entry.
        await Wait.Until(async () => (await s.Log.LoadAsync()).Any(e => e.Message == "Stopped tracking GTN 750Xi Pilot's Guide"));
        Assert.Equal(["G1000 NXi Pilot's Guide"], (await s.Documents.LoadAsync()).Select(d => d.Name));
    }

    [AvaloniaFact]
    public async Task A_relinked_file_is_checked_again_and_reveal_opens_the_files_folder()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        var doc = s.Track("moved", "190-02291-20", "010-01234-00", "B", fileExists: false);
        await s.Tracked.CheckOneAsync(doc);
        Assert.Equal(DocumentStatus.FileMissing, doc.Status);

        // What the row's relink handler does with the file the user picked.
        var found = s.Dir.File("found.pdf");
        File.WriteAllText(found, "%PDF");
        doc.LocalFilePath = found;
        doc.Status = DocumentStatus.Unknown;
        // UpdateDocument saves the new path. The store reload below checks that it was written.
        s.Tracked.UpdateDocument(doc);
        await s.Tracked.CheckOneAsync(doc);
        Assert.Equal((found, DocumentStatus.UpToDate), (doc.LocalFilePath, doc.Status));
        Assert.Equal(found, (await s.Documents.LoadAsync()).Single().LocalFilePath);

        var bin = Directory.CreateDirectory(s.Dir.File("bin")).FullName;
        // A fake xdg-open placed first on PATH writes its arguments to the file "opened", so the
        // reveal button can be checked without opening a file manager.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > {s.Dir.File("opened")}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The original PATH is restored in finally, so later tests in the same process see it
        // unchanged.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var window = new Window { Content = new TrackedDocumentsView { DataContext = s.Tracked } };
            window.Show();
            // The button is found by its tooltip text. Raising Click runs the same handler a
            // user's click would.
            window.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Show in Finder")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The expected argument is the folder that holds the file, not the file itself.
        await Wait.Until(() => File.Exists(s.Dir.File("opened")) && File.ReadAllText(s.Dir.File("opened")) == s.Dir.Path + "\n");
    }

    /// <summary>
    /// A plain Fact is enough here, because only the checker and catalog are used and no UI runs.
    /// </summary>
    [Fact]
    public async Task The_checker_turns_each_failure_into_an_error_and_only_cancellation_throws()
    {
        var checker = new GarminUpdateChecker(new GarminCatalog(FakeGarmin.Serving(FakeGarmin.Catalog).Client(), FakeGarmin.Base));
        // A null device gives a source URL with no partNumber query.
        async Task<string?> ErrorOf(string? device, string part)
            => (await checker.CheckAsync(new TrackedDocument { SourceUrl = device is null ? "https://example.com/manual" : Support(device), GarminPartNumber = part })).ErrorMessage;

        Assert.Contains("no ?partNumber=", await ErrorOf(null, "190-02291-20"));
        Assert.Contains("doesn't know the device 010-99999-00", await ErrorOf("010-99999-00", "190-02291-20"));
        // This device exists in the catalog but does not list this manual, so the error names the
        // manual.
        Assert.Contains("doesn't list manual 190-01007-03", await ErrorOf("010-01234-00", "190-01007-03"));

        // Every request throws, so the checker's handling of an unreachable server is exercised.
        var offline = new GarminUpdateChecker(new GarminCatalog(new FakeHttp(_ => FakeHttp.Unreachable()).Client(), FakeGarmin.Base));
        var result = await offline.CheckAsync(new TrackedDocument { SourceUrl = Support("010-01234-00"), GarminPartNumber = "190-02291-20" });
        Assert.Equal((DocumentStatus.Error, "Couldn't reach Garmin: Connection refused"), (result.Status, result.ErrorMessage));

        // A token that is already canceled must surface as OperationCanceledException. It must not
        // be turned into an Error result like the failures above.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.CheckAsync(
            new TrackedDocument { SourceUrl = Support("010-01234-00"), GarminPartNumber = "190-02291-20" }, new CancellationToken(true)));
    }

    /// <summary>
    /// A time provider whose current time the test sets directly, so it can move across the daily
    /// interval.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [AvaloniaFact]
    public async Task Automatic_checks_run_only_while_entitled_and_switched_on_and_then_once_a_day()
    {
        using var s = new Setup(FakeGarmin.Serving(FakeGarmin.Catalog));
        var doc = s.Track("current", "190-02291-20", "010-01234-00", "B");
        var servers = new Servers();
        var (_, entitlement) = await servers.SignedInAsync(s.Dir.File("session.json"));
        var clock = new Clock();
        var scheduler = new AutoCheckScheduler(entitlement, s.Settings, s.Tracked, clock);

        // Subscribed is still off at this point, so the first tick is expected to check nothing.
        await scheduler.TickAsync();
        Assert.Null(doc.LastCheckedUtc);

        servers.Subscribed = true;
        await entitlement.RefreshAsync();
        await scheduler.TickAsync();
        Assert.NotNull(doc.LastCheckedUtc);

        doc.LastCheckedUtc = null;
        // 23 hours after the last check is inside a day, so no check runs.
        clock.Now += TimeSpan.FromHours(23);
        await scheduler.TickAsync();
        Assert.Null(doc.LastCheckedUtc);
        // At 25 hours a check is due, but auto-check is switched off, so nothing runs.
        clock.Now += TimeSpan.FromHours(2);
        await s.Settings.SaveAsync(new AppSettings { AutoCheckEnabled = false });
        await scheduler.TickAsync();
        Assert.Null(doc.LastCheckedUtc);
        await s.Settings.SaveAsync(new AppSettings { AutoCheckEnabled = true });
        // Switching auto-check back on runs the due check at once, so the skipped tick did not use
        // up the daily check.
        await scheduler.TickAsync();
        Assert.NotNull(doc.LastCheckedUtc);
    }
}
