/*
 * Drives the add-manuals window: ScanAsync collects the PDFs under a folder and hands the paths to
 * ScanFilesAsync, which reads each file off the UI thread, looks up the part number it names in
 * the catalog and adds a row for each hit. Each row's PropertyChanged is wired as it is added, so
 * checking or unchecking one refreshes the Add label and the command's CanExecute. AddMatched
 * passes the checked rows to the tracked list and raises CloseRequested.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Services;

namespace JallaRel.ViewModels;

/// <summary>
/// "Add manuals": reads each chosen PDF, finds the Garmin manual part number it names and looks
/// it up in Garmin's catalog; the checked matches go to the tracked list.
/// </summary>
public partial class AddDeviceViewModel : ViewModelBase
{
    private readonly IFileScanner _scanner;
    private readonly GarminCatalog _catalog;
    private readonly TrackedDocumentsViewModel _tracked;

    [ObservableProperty]
    private string? _chosenDirectory;

    /// <summary>A scan has started, so the window shows the matches instead of the picker.</summary>
    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string? _progressStatus;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _scanSummaryHeadline;

    public AddDeviceViewModel(IFileScanner scanner, GarminCatalog catalog, TrackedDocumentsViewModel tracked)
    {
        _scanner = scanner;
        _catalog = catalog;
        _tracked = tracked;
        // Any collection change, Clear included, refreshes the label and command, since the number
        // of checked rows may have changed.
        ScanItems.CollectionChanged += (_, e) =>
        {
            foreach (var item in e.NewItems?.OfType<MatchedManualViewModel>() ?? [])
                item.PropertyChanged += (_, _) => OnCheckedChanged();
            OnCheckedChanged();
        };
    }

    /// <summary>Raised once the checked matches are added, so the window closes.</summary>
    public event Action? CloseRequested;

    public ObservableCollection<MatchedManualViewModel> ScanItems { get; } = new();

    private int CheckedCount => ScanItems.Count(i => i.IsChecked);

    /// <summary>
    /// Example: 0 checked gives "Add", 1 gives "Add 1 manual", 3 gives "Add 3 manuals".
    /// </summary>
    public string AddButtonLabel => CheckedCount switch
    {
        0 => "Add",
        1 => "Add 1 manual",
        var n => $"Add {n} manuals",
    };

    private void OnCheckedChanged()
    {
        OnPropertyChanged(nameof(AddButtonLabel));
        AddMatchedCommand.NotifyCanExecuteChanged();
    }

    public async Task ScanAsync(string folder)
    {
        ChosenDirectory = folder;
        IsScanning = true;
        var paths = new List<string>();
        // The whole scan finishes before matching starts, so the progress text knows the total.
        await foreach (var path in _scanner.ScanAsync([folder], [".pdf"]))
            paths.Add(path);
        await ScanFilesAsync(paths);
    }

    public async Task ScanFilesAsync(IReadOnlyList<string> paths)
    {
        IsScanning = true;
        IsRunning = true;
        HasError = false;
        // Drops the previous run's rows so a rescan starts empty.
        ScanItems.Clear();
        int done = 0;
        try
        {
            foreach (var path in paths)
            {
                // Example: the third of five files shows "(3/5)"; done counts files already
                // handled.
                ProgressStatus = $"Matching {Path.GetFileName(path)}... ({done + 1}/{paths.Count})";
                // PDF parsing runs on the thread pool to keep the window responsive; Read swallows
                // its own parse errors, so an unreadable PDF is judged by its file name alone.
                var info = await Task.Run(() => PdfManualReader.Read(path));
                // A file naming no part number skips the catalog call, and a part number the
                // catalog returns null for adds no row.
                var entry = info.PartNumber is null ? null : await _catalog.GetManualAsync(info.PartNumber);
                if (entry is not null) ScanItems.Add(new MatchedManualViewModel(entry, path, info.Revision));
                done++;
            }
            ProgressStatus = paths.Count == 0 ? "No PDFs found here."
                : ScanItems.Count == 0 ? "None of these PDFs is a Garmin manual in the catalog."
                : "Uncheck any manual you don't want to track.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network errors and timeouts or cancellations are caught here; any other
            // exception propagates after finally runs.
            HasError = true;
            ProgressStatus = "Couldn't reach Garmin's catalog: " + ex.Message;
        }
        finally
        {
            IsRunning = false;
            // Runs on success or failure; e.g. 4 PDFs with 2 matches gives "4 PDFs · 2 matched the
            // Garmin catalog", and on an error the PDF count still includes files never read.
            ScanSummaryHeadline = $"{Plural(paths.Count, "PDF")} · {ScanItems.Count} matched the Garmin catalog";
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddMatched))]
    private void AddMatched()
    {
        foreach (var item in ScanItems.Where(i => i.IsChecked))
            _tracked.AddDocument(item.ToDocument());
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Re-evaluated only when OnCheckedChanged notifies the command.
    /// </summary>
    private bool CanAddMatched() => CheckedCount > 0;

    private static string Plural(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";
}
