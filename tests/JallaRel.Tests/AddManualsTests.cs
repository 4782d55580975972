/*
 * Headless UI tests for adding manuals. They cover a folder scan matched against a faked catalog,
 * PDFs the catalog lacks or cannot be asked about, the single-manual form with its confirm dialog,
 * and editing a tracked document. Build wires the real scanner, catalog, update checker and JSON
 * stores under a temporary folder, with only HTTP faked. Click finds a button in a window's visual
 * tree by its text and raises its click event, and WaitForDialog polls for the first window the
 * form owns.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.ViewModels;
using JallaRel.Views;

namespace JallaRel.Tests;

public class AddManualsTests
{
    /// <summary>
    /// The add view and the tracked list share one catalog, so matching and update checks ask the
    /// same fake server.
    /// </summary>
    private static (AddDeviceViewModel Vm, TrackedDocumentsViewModel Tracked, JsonLogStore Log) Build(TempDir dir, FakeHttp garmin)
    {
        var log = new JsonLogStore(dir.File("history.json"));
        var catalog = new GarminCatalog(garmin.Client(), FakeGarmin.Base);
        var tracked = new TrackedDocumentsViewModel(new JsonDocumentStore(dir.File("documents.json")), new GarminUpdateChecker(catalog), log);
        return (new AddDeviceViewModel(new RecursiveFileScanner(), catalog, tracked), tracked, log);
    }

    [AvaloniaFact]
    public async Task A_folder_scan_adds_the_checked_matches_at_the_revision_their_pdf_names()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sub"));
        // Four PDFs are written: two identical copies, one in a subfolder to test recursion, and
        // one with no part number; the text file holds a part number but is not a PDF and must not
        // be counted.
        Pdf.Write(dir.File("g1000.pdf"), "G1000 NXi Pilot's Guide", "Part number 190-02291-20 Rev. B");
        Pdf.Write(dir.File("g1000-copy.pdf"), "G1000 NXi Pilot's Guide", "Part number 190-02291-20 Rev. B");
        Pdf.Write(dir.File("sub/gtn.pdf"), "GTN 750Xi 190-01007-03", "Pilot's Guide Rev. C");
        Pdf.Write(dir.File("recipe.pdf"), "Pancakes", "Flour, eggs, milk");
        File.WriteAllText(dir.File("notes.txt"), "190-02291-21");
        var (vm, tracked, log) = Build(dir, FakeGarmin.Serving(FakeGarmin.Catalog));
        var closed = false;
        vm.CloseRequested += () => closed = true;

        await vm.ScanAsync(dir.Path);

        Assert.Equal("4 PDFs · 3 matched the Garmin catalog", vm.ScanSummaryHeadline);
        // The headline's 3 matches include both identical copies, so unchecking the copy leaves 2
        // to add.
        vm.ScanItems.Single(i => i.SourcePath == dir.File("g1000-copy.pdf")).IsChecked = false;
        Assert.Equal("Add 2 manuals", vm.AddButtonLabel);

        vm.AddMatchedCommand.Execute(null);
        Assert.True(closed);
        // Checking against the fake catalog sets each status: the subfolder manual at revision C
        // has an update, and the one at B is up to date.
        await tracked.CheckAllCommand.ExecuteAsync(null);

        var added = tracked.Documents.OrderBy(d => d.GarminPartNumber).Select(d => (d.GarminPartNumber, d.LocalFilePath, d.LocalVersion, d.Status));
        Assert.Equal([("190-01007-03", dir.File("sub/gtn.pdf"), "C", DocumentStatus.UpdateAvailable),
            ("190-02291-20", dir.File("g1000.pdf"), "B", DocumentStatus.UpToDate)], added);
        // The log entry may be written after the add returns, so the test polls for it instead of
        // checking once.
        await Wait.Until(async () => (await log.LoadAsync()).Any(e => e.Type == LogEntryType.DocumentAdded));
    }

    [AvaloniaFact]
    public async Task Pdfs_the_catalog_lacks_are_said_so_and_an_unreachable_catalog_is_an_error()
    {
        using var dir = new TempDir();
        Pdf.Write(dir.File("unknown.pdf"), "Manual 190-99999-99", "text");
        var (vm, _, _) = Build(dir, FakeGarmin.Serving(FakeGarmin.Catalog));
        // ScanFilesAsync takes explicit paths instead of walking a folder.
        await vm.ScanFilesAsync([dir.File("unknown.pdf")]);
        Assert.Equal(("None of these PDFs is a Garmin manual in the catalog.", false), (vm.ProgressStatus, vm.HasError));
        // With no matches there is nothing to add, so the command is disabled.
        Assert.False(vm.AddMatchedCommand.CanExecute(null));

        // Every request fails as unreachable, and the view must show this as an error carrying the
        // connection's reason.
        var (offline, _, _) = Build(dir, new FakeHttp(_ => FakeHttp.Unreachable()));
        await offline.ScanFilesAsync([dir.File("unknown.pdf")]);
        Assert.True(offline.HasError);
        Assert.Equal("Couldn't reach Garmin's catalog: Connection refused", offline.ProgressStatus);
    }

    private static void Click(Window window, string content)
        => window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task The_single_manual_form_needs_a_name_asks_about_a_missing_source_url_and_adds()
    {
        // The dialog needs a visible owner to open as its child.
        var owner = new Window();
        owner.Show();
        var vm = new AddDocumentViewModel { LocalFilePath = "/manuals/g1000.pdf" };
        var form = new AddDocumentWindow { DataContext = vm };
        // Not awaited yet: the task completes only when the form closes with its result.
        var result = form.ShowDialog<TrackedDocument?>(owner);

        // Add with no name must leave the form open.
        Click(form, "Add");
        Assert.True(form.IsVisible);

        vm.Name = "G1000 NXi Pilot's Guide";
        Click(form, "Add");
        // A missing source URL brings up a confirm dialog owned by the form; "Add anyway" closes
        // both and completes the result.
        var confirm = Assert.IsType<ConfirmWindow>(await WaitForDialog(form));
        Click(confirm, "Add anyway");

        var added = await result;
        Assert.Equal(("G1000 NXi Pilot's Guide", "/manuals/g1000.pdf", null), (added?.Name, added?.LocalFilePath, added?.SourceUrl));
    }

    private static async Task<Window> WaitForDialog(Window owner)
    {
        await Wait.Until(() => owner.OwnedWindows.Count > 0);
        return owner.OwnedWindows[0];
    }

    [AvaloniaFact]
    public async Task Editing_a_document_writes_into_it_forgets_the_old_check_and_survives_a_restart()
    {
        using var dir = new TempDir();
        var store = new JsonDocumentStore(dir.File("documents.json"));
        var tracked = new TrackedDocumentsViewModel(store, new FakeUpdateChecker());
        var doc = new TrackedDocument { Name = "Old", LocalFilePath = "/m.pdf", GarminPartNumber = "190-01007-03", LocalVersion = "C",
            Status = DocumentStatus.UpdateAvailable, LatestKnownVersion = "D", LatestKnownDownloadUrl = "http://garmin.test/files/190-01007-03_D.pdf" };
        tracked.AddDocument(doc);

        // Editing writes into the same object rather than a copy, which Assert.Same checks.
        var edit = new AddDocumentViewModel(doc) { Name = "G1000 NXi Pilot's Guide", ManualPartNumber = "190-02291-20", CurrentLocalVersion = "B" };
        Assert.Same(doc, edit.ToDocument());
        tracked.UpdateDocument(doc);

        await Wait.Until(async () => (await store.LoadAsync()).SingleOrDefault()?.Name == "G1000 NXi Pilot's Guide");
        // A second store reads the file from scratch, as after a restart; a changed part number
        // must reset the status and clear the latest-known version and download URL.
        var reloaded = (await new JsonDocumentStore(dir.File("documents.json")).LoadAsync()).Single();
        Assert.Equal(("190-02291-20", "B", DocumentStatus.Unknown, null, null),
            (reloaded.GarminPartNumber, reloaded.LocalVersion, reloaded.Status, reloaded.LatestKnownVersion, reloaded.LatestKnownDownloadUrl));
    }
}
