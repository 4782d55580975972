/*
 * Runs a first-run setup wizard whose length depends on the download mode: step 2 needs a search
 * folder, and a third step asking for a download folder exists only when auto-download is on.
 * CurrentStep and AutoDownloadEnabled drive every derived flag and label, and their attributes
 * re-raise those properties and re-check the Next and Back commands. NextAsync either advances or,
 * on the last step, calls FinishAsync, which merges the choices into the stored settings, marks
 * setup complete and raises SetupCompleted.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Services;

namespace JallaRel.ViewModels;

public partial class SetupViewModel : ViewModelBase
{
    private readonly ISettingsStore _store;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(IsStep3))]
    [NotifyPropertyChangedFor(nameof(StepLabel))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private int _currentStep = 1;

    /// <summary>
    /// Switching mode changes TotalSteps, so the label, last-step flag, button text and Next
    /// command all need refreshing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotifyOnlyMode))]
    [NotifyPropertyChangedFor(nameof(TotalSteps))]
    [NotifyPropertyChangedFor(nameof(StepLabel))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _autoDownloadEnabled = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string? _searchFolder;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string? _downloadFolder;

    /// <summary>
    /// An inverted view of AutoDownloadEnabled; its change notices come from that field's
    /// attributes.
    /// </summary>
    public bool NotifyOnlyMode
    {
        get => !AutoDownloadEnabled;
        set => AutoDownloadEnabled = !value;
    }

    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    /// <summary>
    /// In notify-only mode the download-folder step is dropped: on step 2, StepLabel reads "Step 2
    /// of 2", IsLastStep is true and the button says "Finish".
    /// </summary>
    public int TotalSteps => AutoDownloadEnabled ? 3 : 2;

    public string StepLabel => $"Step {CurrentStep} of {TotalSteps}";

    public bool IsLastStep => CurrentStep == TotalSteps;

    public string NextButtonText => IsLastStep ? "Finish" : "Next";

    public bool IsCompleted { get; private set; }

    public event Action? SetupCompleted;

    public SetupViewModel()
        : this(new JsonSettingsStore())
    {
    }

    public SetupViewModel(ISettingsStore store)
    {
        _store = store;
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        if (IsLastStep)
        {
            await FinishAsync();
            return;
        }

        // Moving from step 2 to step 3 pre-fills an empty download folder with the search folder,
        // so picking "D:\Games" in step 2 shows "D:\Games" in step 3 with Next already enabled.
        if (CurrentStep == 2)
        {
            if (AutoDownloadEnabled && string.IsNullOrWhiteSpace(DownloadFolder))
            {
                DownloadFolder = SearchFolder;
            }
        }

        CurrentStep++;
    }

    /// <summary>
    /// In notify-only mode step 2 is the last step, so the search-folder rule also gates Finish
    /// there.
    /// </summary>
    private bool CanGoNext()
    {
        if (IsStep1) return true;
        if (IsStep2) return !string.IsNullOrWhiteSpace(SearchFolder);
        if (IsStep3) return !string.IsNullOrWhiteSpace(DownloadFolder);
        return false;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        if (CurrentStep > 1) CurrentStep--;
    }

    private bool CanGoBack() => CurrentStep > 1;

    private async Task FinishAsync()
    {
        // Loads the stored settings first so that fields the wizard does not set keep their
        // values.
        var settings = await _store.LoadAsync();

        settings.AutoDownloadEnabled = AutoDownloadEnabled;

        // A blank search folder leaves the stored list unchanged; otherwise the list is replaced
        // by this single folder.
        if (!string.IsNullOrWhiteSpace(SearchFolder))
        {
            settings.SearchFolders = [SearchFolder];
        }

        // Notify-only mode stores no download folder, even if one was entered before switching
        // modes.
        settings.DownloadFolder = AutoDownloadEnabled ? DownloadFolder : null;
        settings.HasCompletedSetup = true;

        await _store.SaveAsync(settings);
        // Set only after the save completes, so if the save throws, IsCompleted stays false and
        // SetupCompleted is not raised.
        IsCompleted = true;
        SetupCompleted?.Invoke();
    }
}
