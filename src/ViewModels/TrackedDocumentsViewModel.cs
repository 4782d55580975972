/*
 * Keeps the list of tracked manuals for the page, filters it by search text, runs version checks
 * one document at a time and can download newer revisions. Documents feeds both the filtered
 * DocumentsView and a per-item PropertyChanged subscription. As a result, any add, remove, reset
 * or Status change refreshes the summary properties and the Check All command. Check runs share
 * the IsChecking flag and the _checkCts token source: a run sets both, CancelCheck cancels through
 * the token, and each run's finally block clears them. After results are applied the whole list is
 * saved through the document store, while log entries are started without being awaited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Models;
using JallaRel.Services;

namespace JallaRel.ViewModels
{
    public partial class TrackedDocumentsViewModel : ViewModelBase
    {
        private readonly IDocumentStore _store;
        private readonly IUpdateChecker _checker;
        private readonly ILogStore? _logStore;
        private readonly IDocumentDownloader? _downloader;
        private readonly ISettingsStore? _settingsStore;
        /// <summary>
        /// Non-null only while a check run is in progress. CheckAllAsync and CheckOneAsync use this
        /// same field, which is why CheckOneAsync refuses to start while IsChecking is set.
        /// </summary>
        private CancellationTokenSource? _checkCts;

        public ObservableCollection<TrackedDocument> Documents { get; } = new();

        /// <summary>The page's name in the main window's header.</summary>
        public string Title => "Tracked manuals";

        [ObservableProperty]
        private string searchText = string.Empty;

        partial void OnSearchTextChanged(string value)
        {
            // Refresh re-applies the Filter delegate; without it the grid would keep showing rows
            // matched against the old text.
            DocumentsView.Refresh();
        }

        /// <summary>The filtered view of <see cref="Documents"/>.</summary>
        public DataGridCollectionView DocumentsView { get; }

        /// <summary>
        /// Selection drives both HasSelection and the enabled state of RemoveSelectedCommand, so
        /// both are re-raised whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelection))]
        [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
        private TrackedDocument? selectedDocument;

        /// <summary>
        /// Toggling this re-evaluates CheckAll, which is disabled while running, and CancelCheck,
        /// which is enabled only while running.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CheckAllCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelCheckCommand))]
        private bool isChecking;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public bool HasSelection => SelectedDocument is not null;
        /// <summary>
        /// These are computed on each read and raise no change notifications of their own;
        /// NotifyAggregates raises them whenever the list or an item's Status changes.
        /// </summary>
        public bool HasDocuments => Documents.Count > 0;
        public bool HasUpdatesAvailable => Documents.Any(d => d.Status == DocumentStatus.UpdateAvailable);

        /// <summary>
        /// Only the highest-priority condition is reported: updates win over errors, and errors
        /// over unchecked items. For example, 5 documents with 1 update and 2 errors give "5
        /// documents · 1 update available", and the errors go unmentioned.
        /// </summary>
        public string AggregateStatusText
        {
            get
            {
                int total = Documents.Count;
                if (total == 0) return "No documents tracked";

                int updates = Documents.Count(d => d.Status == DocumentStatus.UpdateAvailable);
                int errors = Documents.Count(d => d.Status == DocumentStatus.Error);
                int unknown = Documents.Count(d => d.Status == DocumentStatus.Unknown);
                string noun = total == 1 ? "document" : "documents";

                if (updates > 0) return $"{total} {noun} · {updates} update{(updates == 1 ? "" : "s")} available";
                if (errors > 0) return $"{total} {noun} · {errors} error{(errors == 1 ? "" : "s")}";
                if (unknown > 0) return $"{total} {noun} · {unknown} not yet checked";
                return $"{total} {noun} · all up to date";
            }
        }

        /// <summary>
        /// Uses fixed store and checker instances and passes null for log, downloader and settings,
        /// so DownloadAsync reports that download isn't available and auto-download never runs.
        /// </summary>
        public TrackedDocumentsViewModel()
            : this(new JsonDocumentStore(), new FakeUpdateChecker(), null, null, null)
        {
        }

        /// <summary>Tracks which items we've subscribed to so we can detach
        /// them cleanly when the collection is reset.</summary>
        private readonly HashSet<TrackedDocument> _subscribedDocs = new();

        /// <summary>
        /// Documents starts empty here, so the CollectionChanged hook sees every item that is ever
        /// added and can subscribe to each one.
        /// </summary>
        public TrackedDocumentsViewModel(IDocumentStore store, IUpdateChecker checker,
            ILogStore? logStore = null, IDocumentDownloader? downloader = null,
            ISettingsStore? settingsStore = null)
        {
            _store = store;
            _checker = checker;
            _logStore = logStore;
            _downloader = downloader;
            _settingsStore = settingsStore;
            DocumentsView = new DataGridCollectionView(Documents)
            {
                Filter = MatchesSearch,
            };
            Documents.CollectionChanged += OnDocumentsChanged;
        }

        private void OnDocumentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Detach on full reset (Reload / Clear) before re-attaching.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // A Reset event carries no OldItems, so _subscribedDocs is the only record of
                // which items to unsubscribe; without this, cleared documents would keep calling
                // OnDocPropertyChanged.
                foreach (var doc in _subscribedDocs) doc.PropertyChanged -= OnDocPropertyChanged;
                _subscribedDocs.Clear();
            }

            // Remove and Replace supply OldItems. Replace supplies both lists, so in one call the
            // old item is detached and the new one attached.
            if (e.OldItems is not null)
            {
                foreach (var doc in e.OldItems.OfType<TrackedDocument>())
                {
                    doc.PropertyChanged -= OnDocPropertyChanged;
                    _subscribedDocs.Remove(doc);
                }
            }

            if (e.NewItems is not null)
            {
                foreach (var doc in e.NewItems.OfType<TrackedDocument>())
                {
                    doc.PropertyChanged += OnDocPropertyChanged;
                    // The HashSet ignores a second Add of the same instance, while += attaches the
                    // handler again each time the item is added.
                    _subscribedDocs.Add(doc);
                }
            }

            // Runs for every change kind, including Move, so the counts and CanExecute stay in
            // step with the list.
            NotifyAggregates();
        }

        private void OnDocPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Status feeds the summary properties; changes to any other property are ignored
            // here.
            if (e.PropertyName == nameof(TrackedDocument.Status))
            {
                NotifyAggregates();
            }
        }

        private void NotifyAggregates()
        {
            OnPropertyChanged(nameof(HasDocuments));
            OnPropertyChanged(nameof(HasUpdatesAvailable));
            OnPropertyChanged(nameof(AggregateStatusText));
            // CheckAll's CanExecute depends on HasDocuments, so adding the first document or
            // removing the last one must re-query it.
            CheckAllCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Blank or whitespace-only search text shows everything. Otherwise the text is matched as
        /// typed, without trimming, against six fields, and a hit in any one keeps the row.
        /// </summary>
        private bool MatchesSearch(object obj)
        {
            if (obj is not TrackedDocument doc) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            string q = SearchText;
            return Contains(doc.Name, q)
                || Contains(doc.LocalFilePath, q)
                || Contains(doc.LocalVersion, q)
                || Contains(doc.LatestKnownVersion, q)
                || Contains(doc.SourceUrl, q)
                || Contains(doc.GarminPartNumber, q);
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; null or empty fields never match.
        /// </summary>
        private static bool Contains(string? haystack, string needle)
            => !string.IsNullOrEmpty(haystack)
               && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clear raises a Reset that unsubscribes every old item. Each loaded item is then added
        /// one by one so it gets its own subscription; unlike AddDocument, this neither saves nor
        /// logs.
        /// </summary>
        public async Task LoadAsync()
        {
            Documents.Clear();
            foreach (var doc in await _store.LoadAsync())
            {
                Documents.Add(doc);
            }
        }

        public void AddDocument(TrackedDocument document)
        {
            Documents.Add(document);
            // Saving and logging are started without awaiting, so the method returns at once and
            // failures in them are not observed here.
            _ = PersistAsync();
            _ = LogAsync(new LogEntry
            {
                Type = LogEntryType.DocumentAdded,
                DocumentName = document.Name,
                Message = "Started tracking " + document.Name
                    + (string.IsNullOrEmpty(document.LocalVersion) ? "" : " (Rev " + document.LocalVersion + ")"),
            });
        }

        /// <summary>
        /// Saves the whole list and replaces nothing in it, so any changes must already be on an
        /// instance held in Documents.
        /// </summary>
        public void UpdateDocument(TrackedDocument document)
        {
            _ = PersistAsync();
        }

        [RelayCommand(CanExecute = nameof(CanModifySelected))]
        private void RemoveSelected()
        {
            // Guards direct Execute calls that bypass CanExecute.
            if (SelectedDocument is null) return;
            // Captured first so the log entry refers to this item even if SelectedDocument changes
            // once the item leaves the list.
            var removed = SelectedDocument;
            Documents.Remove(removed);
            _ = PersistAsync();
            _ = LogAsync(new LogEntry
            {
                Type = LogEntryType.DocumentRemoved,
                DocumentName = removed.Name,
                Message = "Stopped tracking " + removed.Name,
            });
        }

        private bool CanModifySelected() => SelectedDocument is not null;

        /// <summary>
        /// Checks documents sequentially, reporting progress such as "Checking X... (3/10)".
        /// Whatever happens, the finally block saves the list, clears IsChecking and disposes the
        /// token source. A canceled or failed run keeps the results already applied to earlier
        /// documents.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCheckAll))]
        private async Task CheckAllAsync()
        {
            // Guards direct calls; CanExecute already requires at least one document.
            if (Documents.Count == 0) return;

            IsChecking = true;
            _checkCts = new CancellationTokenSource();
            var ct = _checkCts.Token;

            int checkedCount = 0;
            // Snapshot the list so changes to the collection don't disturb the loop.
            var snapshot = Documents.ToList();
            try
            {
                foreach (var doc in snapshot)
                {
                    // Cancellation is checked here between documents and passed into the checker.
                    // An auto-download already under way does not receive the token.
                    ct.ThrowIfCancellationRequested();
                    StatusMessage = $"Checking {doc.Name}... ({checkedCount + 1}/{snapshot.Count})";

                    // Captured before ApplyResult overwrites them, so LogCheckResult can tell a
                    // repeat up-to-date result from a change.
                    var previousStatus = doc.Status;
                    var previousLatest = doc.LatestKnownVersion;
                    var result = await _checker.CheckAsync(doc, ct);
                    ApplyResult(doc, result);

                    LogCheckResult(doc, result, previousStatus, previousLatest);
                    await MaybeAutoDownloadAsync(doc, result);

                    // Incremented only after a document's check and optional download finish, so
                    // the cancel message counts completed documents only.
                    checkedCount++;
                }

                StatusMessage = $"Checked {checkedCount} document{(checkedCount == 1 ? "" : "s")}.";
            }
            catch (OperationCanceledException)
            {
                StatusMessage = $"Check canceled after {checkedCount} document{(checkedCount == 1 ? "" : "s")}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Check failed: " + ex.Message;
            }
            finally
            {
                // Runs after success, cancel or failure alike, so statuses applied so far are
                // saved.
                await PersistAsync();
                IsChecking = false;
                _checkCts?.Dispose();
                _checkCts = null;
            }
        }

        private bool CanCheckAll() => !IsChecking && HasDocuments;

        [RelayCommand(CanExecute = nameof(CanCancelCheck))]
        private void CancelCheck() => _checkCts?.Cancel();

        private bool CanCancelCheck() => IsChecking;

        /// <summary>
        /// Shares IsChecking and the token source with CheckAllAsync, so a call made during a run
        /// returns without doing anything, and CancelCheck stops this check too. It saves only
        /// after a successful check, then may auto-download.
        /// </summary>
        public async Task CheckOneAsync(TrackedDocument document)
        {
            if (IsChecking) return;

            IsChecking = true;
            _checkCts = new CancellationTokenSource();
            var ct = _checkCts.Token;

            StatusMessage = $"Checking {document.Name}...";

            try
            {
                var previousStatus = document.Status;
                var previousLatest = document.LatestKnownVersion;
                var result = await _checker.CheckAsync(document, ct);
                ApplyResult(document, result);
                LogCheckResult(document, result, previousStatus, previousLatest);

                // Unknown and any other status fall through to the generic message.
                StatusMessage = result.Status switch
                {
                    DocumentStatus.UpToDate       => $"{document.Name}: up to date.",
                    DocumentStatus.UpdateAvailable => $"{document.Name}: update available — latest is {result.LatestVersion}.",
                    DocumentStatus.FileMissing    => $"{document.Name}: file no longer found on disk.",
                    DocumentStatus.Error          => $"{document.Name}: {result.ErrorMessage}",
                    _ => $"{document.Name}: checked.",
                };

                await PersistAsync();
                await MaybeAutoDownloadAsync(document, result);
            }
            catch (OperationCanceledException)
            {
                StatusMessage = "Check canceled.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Check failed: " + ex.Message;
            }
            finally
            {
                IsChecking = false;
                _checkCts?.Dispose();
                _checkCts = null;
            }
        }

        /// <summary>
        /// Copies the result's latest version and URL even when they are null, and stamps the check
        /// time. LocalVersion and LocalFilePath are left unchanged.
        /// </summary>
        private static void ApplyResult(TrackedDocument doc, CheckResult result)
        {
            doc.Status = result.Status;
            doc.LatestKnownVersion = result.LatestVersion;
            doc.LatestKnownDownloadUrl = result.LatestDownloadUrl;
            doc.LastCheckedUtc = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Downloads the latest available version of the document (from the
        /// last known check result) into the configured download folder.
        /// </summary>
        public async Task DownloadAsync(TrackedDocument document)
        {
            // Without a downloader, the method only sets a message.
            if (_downloader is null)
            {
                StatusMessage = $"{document.Name}: download isn't available.";
                return;
            }

            if (string.IsNullOrWhiteSpace(document.LatestKnownDownloadUrl))
            {
                StatusMessage = $"{document.Name}: looking up latest version…";
                // No cached URL — run a check first so we have something to download.
                try
                {
                    // No cancellation token is passed, and IsChecking is not set. The result is
                    // applied but not logged, and it is saved only if the download below succeeds.
                    var result = await _checker.CheckAsync(document);
                    ApplyResult(document, result);
                }
                catch (Exception ex)
                {
                    StatusMessage = $"{document.Name}: couldn't fetch download URL — {ex.Message}";
                    return;
                }

                if (string.IsNullOrWhiteSpace(document.LatestKnownDownloadUrl))
                {
                    StatusMessage = $"{document.Name}: no download URL available from Garmin.";
                    return;
                }
            }

            // The folder is read from settings on every call, so a changed folder takes effect on
            // the next download.
            var destination = await GetDownloadFolderAsync();
            StatusMessage = $"Downloading {document.Name}...";

            try
            {
                var download = await _downloader.DownloadAsync(document.LatestKnownDownloadUrl, destination);
                document.LocalFilePath = download.FilePath;
                // An empty known version keeps the existing LocalVersion rather than blanking it.
                if (!string.IsNullOrEmpty(document.LatestKnownVersion))
                    document.LocalVersion = document.LatestKnownVersion;
                // Marked up to date without a fresh check, since the file just fetched is the
                // latest known version.
                document.Status = DocumentStatus.UpToDate;
                document.LastCheckedUtc = DateTimeOffset.UtcNow;

                StatusMessage = $"{document.Name}: downloaded to {download.FilePath}";
                // Not awaited, so a failed log write can't turn a finished download into a failure.
                _ = LogAsync(new LogEntry
                {
                    Type = LogEntryType.DownloadCompleted,
                    DocumentName = document.Name,
                    Message = $"Downloaded Rev {document.LocalVersion} to {download.FilePath}",
                    DownloadUrl = document.LatestKnownDownloadUrl,
                });
                // Saved only on success; on failure the document keeps what ApplyResult set but is
                // not saved here.
                await PersistAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"{document.Name}: download failed — {ex.Message}";
                // Download failures are logged under the CheckFailed entry type.
                _ = LogAsync(new LogEntry
                {
                    Type = LogEntryType.CheckFailed,
                    DocumentName = document.Name,
                    Message = "Download failed: " + ex.Message,
                });
            }
        }

        /// <summary>
        /// Uses the settings folder when it is set and non-blank; otherwise it falls back to
        /// Downloads under the user profile, e.g. &lt;profile&gt;\Downloads on Windows.
        /// </summary>
        private async Task<string> GetDownloadFolderAsync()
        {
            if (_settingsStore is not null)
            {
                var settings = await _settingsStore.LoadAsync();
                if (!string.IsNullOrWhiteSpace(settings.DownloadFolder))
                    return settings.DownloadFolder;
            }

            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
        }

        private async Task<bool> IsAutoDownloadEnabledAsync()
        {
            // Without a settings store, auto-download is off.
            if (_settingsStore is null) return false;
            var settings = await _settingsStore.LoadAsync();
            return settings.AutoDownloadEnabled;
        }

        /// <summary>
        /// Needs all three conditions: an UpdateAvailable result, a non-blank URL in that result,
        /// and the setting turned on. Settings are checked last, so they are loaded only when a
        /// download is possible.
        /// </summary>
        private async Task MaybeAutoDownloadAsync(TrackedDocument doc, CheckResult result)
        {
            if (result.Status != DocumentStatus.UpdateAvailable) return;
            if (string.IsNullOrWhiteSpace(result.LatestDownloadUrl)) return;
            if (!await IsAutoDownloadEnabledAsync()) return;
            await DownloadAsync(doc);
        }

        /// <summary>
        /// Logs the result of a version check. A document that was already
        /// up to date and still is gets no entry.
        /// </summary>
        private void LogCheckResult(TrackedDocument doc, CheckResult result,
            DocumentStatus previousStatus, string? previousLatest)
        {
            if (result.Status == DocumentStatus.UpToDate &&
                previousStatus == DocumentStatus.UpToDate)
            {
                return;
            }

            // Unknown and any other status produce no entry. An UpToDate result after a different
            // previous status, such as Error, is still logged.
            LogEntry? entry = result.Status switch
            {
                DocumentStatus.UpdateAvailable => new LogEntry
                {
                    Type = LogEntryType.UpdateAvailable,
                    DocumentName = doc.Name,
                    Message = string.IsNullOrEmpty(doc.LocalVersion)
                        ? "Update available: Rev " + result.LatestVersion
                        : $"Update available: Rev {result.LatestVersion} (you have Rev {doc.LocalVersion})",
                    DownloadUrl = result.LatestDownloadUrl,
                },
                DocumentStatus.UpToDate => new LogEntry
                {
                    Type = LogEntryType.UpToDate,
                    DocumentName = doc.Name,
                    Message = "Up to date (Rev " + result.LatestVersion + ")",
                },
                DocumentStatus.Error => new LogEntry
                {
                    Type = LogEntryType.CheckFailed,
                    DocumentName = doc.Name,
                    Message = result.ErrorMessage ?? "Check failed",
                },
                DocumentStatus.FileMissing => new LogEntry
                {
                    Type = LogEntryType.CheckFailed,
                    DocumentName = doc.Name,
                    Message = "File no longer at " + doc.LocalFilePath,
                },
                _ => null,
            };

            if (entry != null)
            {
                _ = LogAsync(entry);
            }
        }

        /// <summary>
        /// With no log store, logging completes immediately and does nothing.
        /// </summary>
        private Task LogAsync(LogEntry entry)
            => _logStore is null ? Task.CompletedTask : _logStore.AddAsync(entry);

        /// <summary>
        /// Saves the whole list, not just the changed item.
        /// </summary>
        private Task PersistAsync() => _store.SaveAsync(Documents);
    }
}
