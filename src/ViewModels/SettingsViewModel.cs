/*
 * Loads settings from an ISettingsStore into bindable properties and a folder collection, and
 * writes them back as the user edits them. LoadAsync raises _loading while it copies stored
 * values, so the property-change hooks skip saving during a load. PersistAsync reloads the stored
 * settings, overwrites only the fields edited here, saves them and keeps the result in _settings.
 * The auto-launch toggle is sent to AutoLaunchService rather than the store. Account is built only
 * when both an auth and an entitlement service are passed in.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Services;
using JallaRel.Services.Auth;
using JallaRel.Services.Entitlement;

namespace JallaRel.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsStore _store;
    /// <summary>
    /// True only while LoadAsync copies stored values; the change hooks check it so that filling
    /// the properties does not write them straight back.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedFolderCommand))]
    private string? _selectedFolder;

    [ObservableProperty]
    private bool _autoDownloadEnabled;

    [ObservableProperty]
    private bool _autoLaunchEnabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearDownloadFolderCommand))]
    private string? _downloadFolder;

    public bool IsAutoLaunchSupported => AutoLaunchService.IsSupported;

    public bool HasDownloadFolder => !string.IsNullOrWhiteSpace(DownloadFolder);

    public bool HasFolders => SearchFolders.Count > 0;

    public AccountViewModel? Account { get; }

    public SettingsViewModel()
        : this(new JsonSettingsStore())
    {
    }

    private JallaRel.Models.AppSettings _settings = new();

    public ObservableCollection<string> SearchFolders { get; } = new();

    [ObservableProperty]
    private bool _autoCheckEnabled = true;

    public SettingsViewModel(ISettingsStore store, AuthService? auth = null, EntitlementService? entitlement = null)
    {
        _store = store;
        // HasFolders is computed from the count, so every add, remove or clear of the collection
        // must raise its change notice here.
        SearchFolders.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFolders));

        // Both services are needed; if either is null, Account stays null.
        if (auth is not null && entitlement is not null)
            Account = new AccountViewModel(auth, entitlement);
    }

    public async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _settings = await _store.LoadAsync();

            // Clearing first keeps a repeated load from adding each folder twice.
            SearchFolders.Clear();
            foreach (var f in _settings.SearchFolders)
                SearchFolders.Add(f);
            AutoDownloadEnabled = _settings.AutoDownloadEnabled;
            AutoCheckEnabled = _settings.AutoCheckEnabled;
            // Auto-launch state is read from AutoLaunchService, not from the stored settings.
            AutoLaunchEnabled = AutoLaunchService.IsEnabled;
            DownloadFolder = _settings.DownloadFolder;
            OnPropertyChanged(nameof(HasDownloadFolder));
        }
        finally
        {
            // The flag is reset even if loading throws, so later edits still persist.
            _loading = false;
        }
    }

    public async Task SetDownloadFolderAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        DownloadFolder = path;
    }

    [RelayCommand(CanExecute = nameof(HasDownloadFolder))]
    private void ClearDownloadFolder()
    {
        DownloadFolder = null;
    }

    private async Task PersistAsync()
    {
        // Reading a fresh copy keeps fields this view model never edits, such as
        // HasCompletedSetup, as they are in the store.
        var fresh = await _store.LoadAsync();
        fresh.SearchFolders = SearchFolders.ToList();
        fresh.AutoDownloadEnabled = AutoDownloadEnabled;
        fresh.AutoCheckEnabled = AutoCheckEnabled;
        // A blank or whitespace folder is stored as null.
        fresh.DownloadFolder = string.IsNullOrWhiteSpace(DownloadFolder) ? null : DownloadFolder;

        await _store.SaveAsync(fresh);

        _settings = fresh;
    }

    public async Task AddFolderAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The duplicate check ignores case, so adding "C:\Games" when "c:\games" is already listed
        // does nothing.
        if (SearchFolders.Any(f => string.Equals(f, path, System.StringComparison.OrdinalIgnoreCase)))
            return;

        SearchFolders.Add(path);
        await PersistAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedFolder))]
    private async Task RemoveSelectedFolderAsync()
    {
        if (SelectedFolder is null) return;
        SearchFolders.Remove(SelectedFolder);
        await PersistAsync();
    }

    private bool CanRemoveSelectedFolder() => SelectedFolder is not null;

    partial void OnAutoDownloadEnabledChanged(bool value)
    {
        if (_loading) return;
        _ = PersistAsync();
    }

    partial void OnAutoCheckEnabledChanged(bool value)
    {
        if (_loading) return;
        _ = PersistAsync();
    }

    /// <summary>
    /// Auto-launch is not written to the store; it is switched directly through AutoLaunchService.
    /// </summary>
    partial void OnAutoLaunchEnabledChanged(bool value)
    {
        if (_loading) return;
        if (value)
            AutoLaunchService.Enable();
        else
            AutoLaunchService.Disable();
    }

    partial void OnDownloadFolderChanged(string? value)
    {
        // Raised before the loading check so that bindings to HasDownloadFolder update during a
        // load as well.
        OnPropertyChanged(nameof(HasDownloadFolder));
        if (_loading) return;
        _ = PersistAsync();
    }
}
