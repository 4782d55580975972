/*
 * Exercises DetectionViewModel against real files on disk. A shared helper builds a small folder
 * tree, saves it as the only search folder and runs one scan. Each test then checks a different
 * part of the result: the listed files, the search filter and selection labels, or the skip list
 * that is stored in settings. The tests run inside the headless Avalonia app, so commands and the
 * filtered collection view behave as they do in the UI.
 */
using Avalonia.Headless.XUnit;
using JallaRel.Models;
using JallaRel.Services;
using JallaRel.ViewModels;

namespace JallaRel.Tests;

public class DetectionTests
{
    /// <summary>
    /// The tree holds two PDFs with part numbers and one PDF without a part number. The text file
    /// holds a string shaped like a part number, so a scan that also read non-PDF files would list
    /// it.
    /// </summary>
    private static async Task<(DetectionViewModel Vm, JsonSettingsStore Store)> ScanFolder(TempDir dir)
    {
        Directory.CreateDirectory(dir.File("tree/deeper"));
        Pdf.Write(dir.File("tree/g1000.pdf"), "G1000 NXi Pilot's Guide", "Part number 190-02291-20");
        // An upper-case extension inside a nested folder checks two things: that the scan recurses
        // into subfolders and that the extension match ignores case.
        Pdf.Write(dir.File("tree/deeper/gtn.PDF"), "GTN 750Xi Pilot's Guide", "Part number 190-01007-03");
        Pdf.Write(dir.File("tree/recipe.pdf"), "Pancakes", "Flour");
        File.WriteAllText(dir.File("tree/notes.txt"), "190-02291-21");
        var store = new JsonSettingsStore(dir.File("settings.json"));
        // The scan reads its folders from the store, so the settings must be saved before the view
        // model is built.
        await store.SaveAsync(new AppSettings { SearchFolders = [dir.File("tree")] });
        var vm = new DetectionViewModel(new RecursiveFileScanner(), store);
        await vm.ScanCommand.ExecuteAsync(null);
        return (vm, store);
    }

    [AvaloniaFact]
    public async Task A_scan_lists_only_the_pdfs_with_their_titles_and_part_numbers()
    {
        using var dir = new TempDir();
        var (vm, _) = await ScanFolder(dir);

        Assert.Equal("Found 3 PDFs.", vm.StatusText);
        // Order() makes the comparison independent of scan order. The recipe entry ends in a space
        // because its part number is empty.
        Assert.Equal(
            ["g1000.pdf: G1000 NXi Pilot's Guide 190-02291-20", "gtn.PDF: GTN 750Xi Pilot's Guide 190-01007-03", "recipe.pdf: Pancakes "],
            vm.DetectedFiles.Select(f => $"{f.FileName}: {f.ExtractedTitle} {f.PossiblePartNumber}").Order());

        // A settings file that was never written gives no search folders, so the expected status
        // points the user at the setting where folders are added.
        var empty = new DetectionViewModel(new RecursiveFileScanner(), new JsonSettingsStore(dir.File("none.json")));
        await empty.ScanCommand.ExecuteAsync(null);
        Assert.Contains("Settings → Scanning", empty.StatusText);
        Assert.False(empty.HasDetectedFiles);
    }

    [AvaloniaFact]
    public async Task Search_narrows_the_list_and_select_all_checks_only_what_is_shown()
    {
        using var dir = new TempDir();
        var (vm, _) = await ScanFolder(dir);

        vm.SearchText = "190-01007";
        Assert.Equal("gtn.PDF", Assert.Single(vm.DetectedFilesView.OfType<DetectedFile>()).FileName);
        // The filter is already narrowed to one file, so Select All checks only that file and both
        // labels count 1.
        vm.SelectAllCommand.Execute(null);
        Assert.Equal(("Add 1 selected", "Skip 1"), (vm.AddSelectedLabel, vm.SkipSelectedLabel));

        vm.SearchText = "PILOT";
        Assert.Equal(2, vm.DetectedFilesView.Count);
        // A search of only whitespace counts as no filter, so all three files show again.
        vm.SearchText = "  ";
        Assert.Equal(3, vm.DetectedFilesView.Count);
        vm.DeselectAllCommand.Execute(null);
        Assert.False(vm.HasSelection);

        vm.Reset();
        Assert.Equal((false, "", null), (vm.HasDetectedFiles, vm.SearchText, vm.StatusText));
    }

    [AvaloniaFact]
    public async Task Skipped_files_stay_out_of_scans_after_a_restart_until_the_skip_list_is_reset()
    {
        using var dir = new TempDir();
        var (vm, store) = await ScanFolder(dir);
        vm.DetectedFiles.Single(f => f.FileName == "recipe.pdf").IsSelected = true;

        await vm.SkipSelectedCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.DetectedFiles.Count);
        Assert.Equal("1 file is on the skip list and left out of scans.", vm.SkippedFilesSummary);

        // A new view model over the same store stands in for a restart. It proves the skip list is
        // persisted rather than kept in memory.
        var restarted = new DetectionViewModel(new RecursiveFileScanner(), store);
        await restarted.ScanCommand.ExecuteAsync(null);
        Assert.DoesNotContain(restarted.DetectedFiles, f => f.FileName == "recipe.pdf");

        await restarted.ResetSkipListCommand.ExecuteAsync(null);
        await restarted.ScanCommand.ExecuteAsync(null);
        Assert.Equal(3, restarted.DetectedFiles.Count);
    }
}
