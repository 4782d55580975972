using JallaRel.Models;
using JallaRel.Services;

namespace JallaRel.Tests;

public class StoreTests
{
    [Fact]
    public async Task Documents_and_settings_come_back_as_they_were_saved()
    {
        using var dir = new TempDir();
        var checkedAt = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        await new JsonDocumentStore(dir.File("documents.json")).SaveAsync([
            new TrackedDocument { Name = "G1000", GarminPartNumber = "190-02291-20", LocalVersion = "B",
                Status = DocumentStatus.UpdateAvailable, LastCheckedUtc = checkedAt, LatestKnownDownloadUrl = "http://x/y.pdf" },
        ]);
        await new JsonSettingsStore(dir.File("settings.json")).SaveAsync(new AppSettings
        {
            HasCompletedSetup = true, SearchFolders = ["/manuals"], AutoCheckEnabled = false, SkippedFiles = ["/a.pdf"],
        });

        var doc = Assert.Single(await new JsonDocumentStore(dir.File("documents.json")).LoadAsync());
        Assert.Equal(("G1000", "190-02291-20", "B", DocumentStatus.UpdateAvailable, checkedAt, "http://x/y.pdf"),
            (doc.Name, doc.GarminPartNumber, doc.LocalVersion, doc.Status, doc.LastCheckedUtc, doc.LatestKnownDownloadUrl));
        Assert.True(doc.IsUpdateAvailable);
        var settings = await new JsonSettingsStore(dir.File("settings.json")).LoadAsync();
        Assert.Equal((true, false), (settings.HasCompletedSetup, settings.AutoCheckEnabled));
        Assert.Equal(["/manuals"], settings.SearchFolders);
        Assert.Equal(["/a.pdf"], settings.SkippedFiles);
    }

    [Fact]
    public async Task A_missing_file_reads_as_defaults_and_a_broken_one_throws_without_being_overwritten()
    {
        using var dir = new TempDir();
        var settings = await new JsonSettingsStore(dir.File("none.json")).LoadAsync();
        Assert.Equal((false, true), (settings.HasCompletedSetup, settings.AutoCheckEnabled));
        Assert.Empty(await new JsonDocumentStore(dir.File("none.json")).LoadAsync());

        File.WriteAllText(dir.File("documents.json"), "{ not json");
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => new JsonDocumentStore(dir.File("documents.json")).LoadAsync());
        Assert.Equal("{ not json", File.ReadAllText(dir.File("documents.json")));
    }

    [Fact]
    public async Task Log_adds_that_nobody_awaits_are_all_kept_and_each_is_announced()
    {
        using var dir = new TempDir();
        var store = new JsonLogStore(dir.File("history.json"));
        var announced = 0;
        store.EntryAdded += (_, _) => Interlocked.Increment(ref announced);

        await Task.WhenAll(Enumerable.Range(0, 40).Select(i => Task.Run(() =>
            store.AddAsync(new LogEntry { Type = LogEntryType.UpToDate, Message = "entry " + i }))));

        var entries = await new JsonLogStore(dir.File("history.json")).LoadAsync();
        Assert.Equal(40, entries.Select(e => e.Message).Distinct().Count());
        Assert.Equal(40, announced);
        await store.ClearAsync();
        Assert.Empty(await store.LoadAsync());
    }
}
