using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using JallaRel.Models;
using JallaRel.Services;

namespace JallaRel.ViewModels;

/// <summary>
/// Backs the diagnostic log pane. Loads persisted entries on demand,
/// then subscribes to <see cref="ILogStore.EntryAdded"/> so new log lines
/// stream in at the top the moment they're recorded.
/// </summary>
public partial class LogsViewModel : ViewModelBase
{
    private readonly ILogStore _store;

    public LogsViewModel()
        : this(new JsonLogStore())
    {
    }

    /// <summary>Newest first.</summary>
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public bool HasEntries => Entries.Count > 0;

    public LogsViewModel(ILogStore store)
    {
        _store = store;
        // Subscribed before any LoadAsync, so lines added during a load are still posted to the
        // view.
        _store.EntryAdded += OnEntryAdded;
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasEntries));
            // ClearCommand's CanExecute reads HasEntries, so it has to be re-queried on every
            // collection change.
            ClearCommand.NotifyCanExecuteChanged();
        };
    }

    private void OnEntryAdded(object? sender, LogEntry entry)
    {
        // The store raises this off whatever thread originally called Add,
        // which can be a thread-pool thread. Marshal to the UI thread before
        // mutating the ObservableCollection.
        Dispatcher.UIThread.Post(() => Entries.Insert(0, entry));
    }

    /// <summary>
    /// Replaces the current view with whatever the store has on disk. Safe to
    /// call repeatedly.
    /// </summary>
    public async Task LoadAsync()
    {
        Entries.Clear();
        var loaded = await _store.LoadAsync();
        // The store's order is not relied on; sorting here keeps the newest-first rule that
        // OnEntryAdded's Insert(0) also follows.
        foreach (var entry in loaded.OrderByDescending(e => e.Timestamp))
        {
            Entries.Add(entry);
        }
    }

    [RelayCommand(CanExecute = nameof(HasEntries))]
    private async Task ClearAsync()
    {
        // The store is cleared before the view, so if ClearAsync throws, the entries stay visible.
        await _store.ClearAsync();
        Entries.Clear();
    }
}
