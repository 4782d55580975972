/*
 * Builds a list of PDFs found under the saved search folders and leaves out paths on the saved
 * skip list. A grid view over that list filters rows as the search text changes. ScanAsync loads
 * the settings, streams paths from the scanner, and reads each PDF's title and part number on a
 * worker thread, updating a status line as it goes. CancelScan and Reset stop a scan through the
 * shared token source, which exists only while a scan runs. Each added file is watched so the
 * checked count and button labels follow its checkbox, and the skip commands write the skip list
 * back through the settings store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Models;
using JallaRel.Services;

namespace JallaRel.ViewModels;

/// <summary>
/// The detection window: scans the Settings search folders for PDFs, leaving out the skip list,
/// and lets the user pick which to add or skip.
/// </summary>
public partial class DetectionViewModel : ViewModelBase
{
    private readonly IFileScanner _scanner;
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Non-null only while a scan runs; ScanAsync's finally block disposes it and sets it back to
    /// null, so a cancel outside a scan does nothing.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private DetectedFile? _selectedFile;

    [ObservableProperty]
    private string? _statusText;

    /// <summary>
    /// Changing this re-queries both commands, so Scan and Cancel are never enabled together.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelScanCommand))]
    private bool _isScanning;

    /// <summary>
    /// The two derived skip-list properties have no field of their own, so they are re-announced
    /// whenever the count changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkippedFiles))]
    [NotifyPropertyChangedFor(nameof(SkippedFilesSummary))]
    private int _skippedCount;

    public DetectionViewModel()
        : this(new RecursiveFileScanner(), new JsonSettingsStore())
    {
    }

    public DetectionViewModel(IFileScanner scanner, ISettingsStore settingsStore)
    {
        _scanner = scanner;
        _settingsStore = settingsStore;
        // The view wraps the live collection, so adds and removals show at once, but the filter
        // runs again only on Refresh.
        DetectedFilesView = new DataGridCollectionView(DetectedFiles) { Filter = MatchesSearch };
        DetectedFiles.CollectionChanged += (_, e) =>
        {
            // NewItems is null for removals and for Clear, so the empty fallback avoids a null
            // enumeration; each added file is hooked so its checkbox changes reach
            // NotifySelection.
            foreach (var file in e.NewItems?.OfType<DetectedFile>() ?? [])
                file.PropertyChanged += OnFilePropertyChanged;
            OnPropertyChanged(nameof(HasDetectedFiles));
            // Adding or removing a checked file changes the checked count, so the labels are
            // refreshed here as well.
            NotifySelection();
        };
    }

    public ObservableCollection<DetectedFile> DetectedFiles { get; } = new();

    /// <summary>DetectedFiles filtered by SearchText.</summary>
    public DataGridCollectionView DetectedFilesView { get; }

    public bool HasDetectedFiles => DetectedFiles.Count > 0;

    /// <summary>
    /// Counts every file, including rows the search hides, and is recomputed on each read.
    /// </summary>
    private int CheckedCount => DetectedFiles.Count(f => f.IsSelected);

    public bool HasSelection => CheckedCount > 0;

    public string AddSelectedLabel => $"Add {CheckedCount} selected";

    public string SkipSelectedLabel => $"Skip {CheckedCount}";

    public bool HasSkippedFiles => SkippedCount > 0;

    public string SkippedFilesSummary => SkippedCount == 1
        ? "1 file is on the skip list and left out of scans."
        : $"{SkippedCount} files are on the skip list and left out of scans.";

    /// <summary>
    /// The filter reads SearchText only when it runs, so the view must be refreshed after each
    /// change.
    /// </summary>
    partial void OnSearchTextChanged(string value) => DetectedFilesView.Refresh();

    private void OnFilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DetectedFile.IsSelected)) NotifySelection();
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(AddSelectedLabel));
        OnPropertyChanged(nameof(SkipSelectedLabel));
    }

    /// <summary>The same rule as the tracked list: a case-insensitive substring of any field.</summary>
    private bool MatchesSearch(object obj)
    {
        if (obj is not DetectedFile file) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        // A null field fails the == true test; for example, "gtn" still matches a file whose path
        // ends in gtn.pdf even when its title is null.
        return new[] { file.FileName, file.ExtractedTitle, file.PossiblePartNumber, file.FilePath }
            .Any(field => field?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true);
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Cleared before anything else, so a rescan never mixes old and new rows, even when it
        // stops early because no folders are set.
        DetectedFiles.Clear();
        var settings = await _settingsStore.LoadAsync();
        // Read from the saved settings on every scan, so the summary matches the list on disk.
        SkippedCount = settings.SkippedFiles.Count;
        if (settings.SearchFolders.Count == 0)
        {
            StatusText = "No search folders yet. Add one in Settings → Scanning, then scan again.";
            return;
        }

        // Set only after the folder check, so the early return above leaves both commands in their
        // idle state.
        IsScanning = true;
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        // Skip-list paths match regardless of case, the same comparer SkipSelectedAsync uses when
        // it adds them.
        var skipped = new HashSet<string>(settings.SkippedFiles, StringComparer.OrdinalIgnoreCase);
        try
        {
            await foreach (var path in _scanner.ScanAsync(settings.SearchFolders, [".pdf"], ct))
            {
                if (skipped.Contains(path)) continue;
                // The count is taken before this file is added, so the first message reads "0 PDFs
                // found so far".
                StatusText = $"Scanning... {DetectedFiles.Count} PDFs found so far.";
                // Reading runs on the thread pool so the caller isn't blocked, and the token keeps
                // it from starting once the scan is canceled.
                var info = await Task.Run(() => PdfManualReader.Read(path), ct);
                DetectedFiles.Add(new DetectedFile
                {
                    FilePath = path,
                    ExtractedTitle = info.Title,
                    PossiblePartNumber = info.PartNumber,
                    ModifiedTimeUtc = File.GetLastWriteTimeUtc(path),
                });
            }
            // Example: one file gives "Found 1 PDF.", and three give "Found 3 PDFs."
            StatusText = DetectedFiles.Count == 1 ? "Found 1 PDF." : $"Found {DetectedFiles.Count} PDFs.";
        }
        catch (OperationCanceledException)
        {
            // Files found before the cancel stay in the list.
            StatusText = $"Scan canceled after {DetectedFiles.Count} PDFs.";
        }
        finally
        {
            // Runs on success, on cancel and on any other exception, so Scan is re-enabled and the
            // token source never outlives the scan.
            IsScanning = false;
            _scanCts.Dispose();
            _scanCts = null;
        }
    }

    private bool CanScan() => !IsScanning;

    [RelayCommand(CanExecute = nameof(IsScanning))]
    private void CancelScan() => _scanCts?.Cancel();

    /// <summary>Checks the files the search shows.</summary>
    [RelayCommand]
    private void SelectAll()
    {
        // Enumerates the filtered view, so only rows that match the search get checked; the rows
        // are copied to a list before any of them changes.
        foreach (var file in DetectedFilesView.OfType<DetectedFile>().ToList())
            file.IsSelected = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        // Unlike SelectAll, this unchecks every file, including the ones the search hides.
        foreach (var file in DetectedFiles)
            file.IsSelected = false;
    }

    /// <summary>Puts the checked files on the skip list in the settings and drops them from the list.</summary>
    [RelayCommand]
    private async Task SkipSelectedAsync()
    {
        var chosen = DetectedFiles.Where(f => f.IsSelected).ToList();
        // With nothing checked, the settings are neither read nor written.
        if (chosen.Count == 0) return;
        var settings = await _settingsStore.LoadAsync();
        // The union drops duplicates regardless of case, so a path already on the list, in any
        // casing, adds nothing.
        settings.SkippedFiles = settings.SkippedFiles
            .Union(chosen.Select(f => f.FilePath), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Saved before the rows are removed, so if the save throws, the list stays unchanged.
        await _settingsStore.SaveAsync(settings);
        foreach (var file in chosen)
            DetectedFiles.Remove(file);
        // Taken from the merged list: for example, 2 saved paths plus 3 chosen ones with 1 overlap
        // give 4.
        SkippedCount = settings.SkippedFiles.Count;
    }

    [RelayCommand]
    private async Task ResetSkipListAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        // Only the saved list is emptied; files left out of the current results come back on the
        // next scan.
        settings.SkippedFiles.Clear();
        await _settingsStore.SaveAsync(settings);
        SkippedCount = 0;
    }

    /// <summary>Called when the window closes: stops a scan and empties the list, search and status.</summary>
    public void Reset()
    {
        // Only signals the scan; ScanAsync's own catch and finally blocks handle the status and
        // the disposal.
        _scanCts?.Cancel();
        DetectedFiles.Clear();
        SearchText = string.Empty;
        StatusText = null;
    }
}
