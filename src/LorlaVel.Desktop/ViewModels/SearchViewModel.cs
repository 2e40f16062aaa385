/*
 * Drives a search list over history items and, while the vault is unlocked, private vault items,
 * together with a "frequent" list and an OCR view for image items. Edits to the query, type filter
 * or source filter go through QueryChanged. QueryChanged starts a 120 ms debounce in
 * FilterAfterTypingAsync, which then calls LoadAsync. LoadAsync reuses cached snapshots unless
 * told to reload, ranks and filters rows on the thread pool, and discards its result if a newer
 * load, a vault lock or a query change happened meanwhile. Selection changes reset or restore OCR
 * state and re-acquire the history preview protection. Image recognition runs through the injected
 * delegate, and its results are ignored once ocrRequest has moved on.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorlaVel.Core.Policies;
using LorlaVel.Core.Search;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Core.Models;
using System.Windows.Input;

namespace LorlaVel.Desktop.ViewModels;

internal sealed partial class SearchViewModel : ObservableObject {
    /// <summary>
    /// Debounce after each query or filter edit; every new edit cancels the previous wait, so only
    /// the last edit inside the window triggers a load.
    /// </summary>
    private static readonly TimeSpan QueryDelay = TimeSpan.FromMilliseconds(120);
    private readonly Services.HistoryService history;
    private readonly VaultService vault;
    private readonly Func<AppSettings>? getSettings;
    /// <summary>
    /// Incremented by every LoadAsync and by ClearPrivateResults; a load whose captured value no
    /// longer matches drops its results.
    /// </summary>
    private int refreshVersion;
    /// <summary>
    /// Incremented only on lock, so vault reads started before a lock are neither cached nor
    /// applied.
    /// </summary>
    private int vaultVersion;
    /// <summary>
    /// Incremented on each selection change so LoadAsync can tell whether the user moved the
    /// selection while it was loading.
    /// </summary>
    private int selectionVersion;
    /// <summary>
    /// Handle from history.Protect for the previewed history item; disposed and replaced whenever
    /// the preview or the selection changes.
    /// </summary>
    private IDisposable? previewProtection;
    private bool previewActive;
    private string? selectionBeforeFold;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FrequentSelection), nameof(ListSelection))]
    private bool selectionFromFrequent;
    /// <summary>
    /// Cached reads; null forces LoadAsync to read again even when reloadSnapshots is false.
    /// </summary>
    private IReadOnlyList<HistoryItem>? historySnapshot;
    private IReadOnlyList<VaultItem>? vaultSnapshot;
    private CancellationTokenSource? queryDelay;
    private readonly Func<string, string, CancellationToken, Task<Services.OcrTextResult>> recognizeImage;
    /// <summary>
    /// Bumped for each recognition and each ClearOcr; a recognition compares its own value against
    /// it to detect that it is stale.
    /// </summary>
    private int ocrRequest;

    internal SearchViewModel(Services.HistoryService history, VaultService vault, Func<AppSettings>? getSettings = null, Func<string, string, CancellationToken, Task<Services.OcrTextResult>>? recognizeImage = null) {
        this.history = history;
        this.vault = vault;
        this.getSettings = getSettings;
        // Without an injected delegate, recognition goes to a WindowsOcrService instance.
        this.recognizeImage = recognizeImage ?? new Services.WindowsOcrService().RecognizeAsync;
    }

    /// <summary>
    /// CanSuggestFavorite reads settings on every get, so raising the change makes bindings
    /// re-evaluate it after settings change.
    /// </summary>
    internal void RefreshSettings() => OnPropertyChanged(nameof(CanSuggestFavorite));

    /// <summary>
    /// Skips any pending debounce and re-reads both history and vault instead of using the cached
    /// snapshots.
    /// </summary>
    internal Task RefreshAsync() {
        CancelPendingQuery();
        return LoadAsync(reloadSnapshots: true);
    }

/// <summary>
/// Runs the query immediately, without waiting for the debounce, using the cached snapshots.
/// </summary>
internal Task CompleteQueryAsync() {
        CancelPendingQuery();
        return LoadAsync(reloadSnapshots: false);
    }

    /// <summary>
    /// Only the history cache is dropped; the vault snapshot is kept until a reload or a lock.
    /// </summary>
    internal void MarkHistoryChanged() => historySnapshot = null;

    [RelayCommand]
    private async Task IgnoreSuggestionAsync() {
        var item = Selected?.History;
        if (item is null) return;
        try {
            await history.IgnoreSuggestionAsync(item.Id);
            await RefreshAsync();
        } catch (Exception error) when (Services.OperationError.IsStorageFailure(error)) {
            Status = Localization.UiText.Get("Error");
        }
    }

    private async Task FilterAfterTypingAsync() {
        CancelPendingQuery();
        var delay = new CancellationTokenSource();
        queryDelay = delay;
        // A cancelled wait means a newer edit superseded this one, so it returns without loading.
        try { await Task.Delay(QueryDelay, delay.Token); } catch (OperationCanceledException) { return; }
        await LoadAsync(reloadSnapshots: false);
    }

    private void CancelPendingQuery() {
        if (queryDelay is null) return;
        queryDelay.Cancel();
        queryDelay.Dispose();
        queryDelay = null;
    }

    private async Task LoadAsync(bool reloadSnapshots) {
        // Criteria are captured before any await so this load filters by the values current at its
        // start.
        var criteria = new { search = Query.Trim(), type = TypeFilter, source = SourceFilter };
        var version = ++refreshVersion;
        var vaultBefore = vaultVersion;
        var selectedBefore = Selected?.Id;
        var selectionBefore = selectionVersion;
        // These captured counters let the stale check after the awaits detect changes made during
        // the load.
        var queryRevisionBefore = QueryRevision;
        IsLoading = true;
        IsLoadFailed = false;
        try {
            var items = historySnapshot;
            if (reloadSnapshots || items is null) {
                items = await history.ReadAsync();
                historySnapshot = items;
            }
            IReadOnlyList<VaultItem> privateItems = Array.Empty<VaultItem>();
            if (vault.IsUnlocked) {
                var cachePrivate = vaultSnapshot;
                if (reloadSnapshots || cachePrivate is null) {
                    cachePrivate = await Task.Run(vault.Read);
                    // The vault read is cached only if no lock happened during the read and the
                    // vault is still open; the check at the stale test also discards the read for
                    // this load if a lock occurred.
                    if (vaultBefore == vaultVersion && vault.IsUnlocked) vaultSnapshot = cachePrivate;
                }
                privateItems = cachePrivate;
            }
            // Ranking and filtering run off the UI thread; rows hold both history and private
            // entries.
            var rows = await Task.Run(() => BuildRows(items, privateItems, criteria.search).Where(row => MatchesFilters(row, criteria.type, criteria.source)).ToList());
            var matchingIds = rows.Select(row => row.Id).ToHashSet();
            // Frequent rows come only from history items and are limited to ids that passed search
            // and filters, so the fold follows the current query.
            var frequent = await Task.Run(() => BuildFrequentRows(items).Where(row => matchingIds.Contains(row.Id)).ToList());
            // Returning here leaves Results, Selected and IsLoading to the newer load or to the
            // lock path.
            if (version != refreshVersion || vaultBefore != vaultVersion || queryRevisionBefore != QueryRevision) return;
            // One "all" entry, then one per source executable grouped case-insensitively; items
            // without an executable form the "" group, shown as unknown source, and other labels
            // read as source name, a dot, then the executable.
            SourceChoices = [new(null, Localization.UiText.Get("FilterAll")), .. items.GroupBy(item => item.SourceExecutable ?? "", StringComparer.OrdinalIgnoreCase).Select(group => new SourceChoice(group.Key, group.Key.Length == 0 ? Localization.UiText.Get("UnknownSource") : (group.First().Source ?? group.Key) + " · " + group.Key))];
            // restoreQueryId, set when a query is cleared, wins; otherwise the selection from
            // before the load is kept, unless the user selected something else during the load.
            var preferred = restoreQueryId ?? (selectionVersion == selectionBefore ? selectedBefore : Selected?.Id);
            Results = rows;
            FrequentResults = frequent;
            Selected = FindSelection(rows, frequent, preferred) ?? DefaultSelection(rows, criteria.search);
            // The representation saved before the query is reapplied only to the restored item,
            // and extracted text only if OCR text is present for it.
            if (restoreQueryId is not null && Selected?.Id == restoreQueryId && (beforeQueryRepresentation == ContentRepresentation.Original || HasOcrText)) ActiveRepresentation = beforeQueryRepresentation;
            restoreQueryId = null;
            IsVaultUnlocked = vault.IsUnlocked;
            VaultLabel = Localization.UiText.Get(vault.IsUnlocked ? "VaultOpen" : "VaultLocked");
            // Only a previous Error status is cleared; other status text is left as is.
            if (Status == Localization.UiText.Get("Error")) Status = "";
        } catch (Exception error) when (Services.OperationError.IsVaultFailure(error)) {
            if (version == refreshVersion) {
                Status = Localization.UiText.Get("Error");
                IsLoadFailed = true;
            }
            // A failed private-vault load must not blank out the public history
            // that loaded successfully or erase the current query state.
        } finally {
            // Only the latest load clears the flag, so an older load finishing late cannot hide a
            // newer one's loading state.
            if (version == refreshVersion) IsLoading = false;
        }
    }

    public bool CanSuggestFavorite {
        get {
            // No suggestion while loading; settings checks apply only when a settings provider was
            // given.
            var item = IsLoading ? null : Selected?.History;
            if (item is null) return false;
            if (getSettings is not null) {
                var settings = getSettings();
                if (!settings.HistoryEnabled) return false;
                if (IsSuggestionBlockedByExclusions(item, settings.ExcludedApplications)) return false;
            }
            return HistoryHeat.SuggestFavorite(item, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null);
        }
    }

    /// <summary>
    /// Compares file names without extension, ignoring case, so an exclusion of "Editor.EXE" blocks
    /// a source "editor.exe". Any exclusion entry blocks an item with no source executable, while
    /// an empty exclusion list blocks nothing.
    /// </summary>
    private static bool IsSuggestionBlockedByExclusions(HistoryItem item, IEnumerable<string> exclusions) {
        foreach (var exclusion in exclusions) {
            if (item.SourceExecutable is null) return true;
            var exclusionName = Path.GetFileNameWithoutExtension(exclusion);
            var sourceName = Path.GetFileNameWithoutExtension(item.SourceExecutable);
            if (string.Equals(exclusionName, sourceName, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    public bool CanExcludeSource => CanTake && Selected?.History?.SourceExecutable is not null;

    /// <summary>
    /// Deactivating hides revealed private content and clears OCR; activating reloads OCR text
    /// stored on the selected item. Both paths re-evaluate command state and protection.
    /// </summary>
    internal void SetPreviewActive(bool active) {
        previewActive = active;
        if (!active) {
            IsPrivateRevealed = false;
            ClearOcr();
        } else {
            RestoreStoredOcr();
        }
        RecognizeImageCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCopyOcrText));
        UpdatePreviewProtection();
    }

    /// <summary>
    /// The old handle is disposed before a new one is acquired; only history items in an active
    /// preview are protected, never private items.
    /// </summary>
    private void UpdatePreviewProtection() {
        previewProtection?.Dispose();
        previewProtection = previewActive && Selected?.History is { } item
            ? history.Protect(item.Id)
            : null;
    }

    /// <summary>
    /// Precedence runs failure, then loading with nothing shown, then no matches for an active
    /// query, then empty.
    /// </summary>
    public string EmptyText => Localization.UiText.Get(IsLoadFailed ? "Error" : IsLoading && Results.Count == 0 ? "Loading" : HasQuery ? "NoMatches" : "Empty");
    public string VaultActionLabel => Localization.UiText.Get(IsVaultUnlocked ? "Lock" : "Unlock");
    public string SearchPlaceholder => Localization.UiText.Get(IsVaultUnlocked ? "PopupSearchPrivate" : "PopupSearch");
    /// <summary>
    /// While loading, the selection stays usable only if previous results are still displayed.
    /// </summary>
    public bool CanTake => Selected is not null && (!IsLoading || Results.Count > 0);
    public bool CanFavorite => CanTake && Selected?.History is not null;
    public bool CanMovePrivate => CanTake && Selected?.History?.Kind == CapturedItem.TextKind;

    public string ResultsHeading => Localization.UiText.Get(HasQuery ? "SearchResults" : "GroupRecent");
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FrequentSelection))]
    private IReadOnlyList<SearchResult> frequentResults = [];

    /// <summary>
    /// Both lists share one Selected; SelectionFromFrequent decides which list shows it, and the
    /// other returns null. A null set is ignored so that a list clearing its own selection cannot
    /// clear Selected.
    /// </summary>
    public SearchResult? FrequentSelection {
        get => SelectionFromFrequent && Selected is not null
            ? FrequentResults.FirstOrDefault(row => row.Id == Selected.Id)
            : null;
        set {
            if (value is null) return;
            SelectionFromFrequent = true;
            Selected = value;
        }
    }

    /// <summary>
    /// Settings are read on each get, with defaults when no provider was supplied.
    /// </summary>
    public bool ReduceMotion => getSettings?.Invoke().ReduceMotion ?? false;
    public string FrequentEffect => getSettings?.Invoke().FrequentEffect ?? FrequentEffects.Fold;
    /// <summary>
    /// Mirror of FrequentSelection for the main result list.
    /// </summary>
    public SearchResult? ListSelection {
        get => SelectionFromFrequent || Selected is null ? null : Results.FirstOrDefault(row => row.Id == Selected.Id);
        set {
            if (value is null) return;
            SelectionFromFrequent = false;
            Selected = value;
        }
    }

/// <summary>
/// Loading changes every availability flag, because CanTake depends on IsLoading.
/// </summary>
[ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognizeImage),
        nameof(CanCopyOcrText))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeImageCommand))]
    [NotifyPropertyChangedFor(nameof(CanFavorite),
        nameof(CanMovePrivate),
        nameof(CanExcludeSource),
        nameof(EmptyText),
        nameof(CanTake),
        nameof(CanSuggestFavorite))]
    private bool isLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognizeImage),
        nameof(CanCopyOcrText))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeImageCommand))]
    [NotifyPropertyChangedFor(nameof(CanFavorite),
        nameof(CanMovePrivate),
        nameof(CanExcludeSource),
        nameof(EmptyText),
        nameof(CanTake))]
    private bool isLoadFailed;
    [ObservableProperty]
    private string query = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListSelection))]
    private IReadOnlyList<SearchResult> results = [];
    [ObservableProperty]
    private bool isVaultUnlocked;
    [ObservableProperty]
    private bool isFrequentFoldOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTake), nameof(CanFavorite), nameof(CanSuggestFavorite), nameof(CanExcludeSource), nameof(CanMovePrivate), nameof(FrequentSelection), nameof(ListSelection))]
    private SearchResult? selected;
    [ObservableProperty]
    private string status = "";
    [ObservableProperty]
    private string vaultLabel = Localization.UiText.Get("VaultLocked");
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrText), nameof(CanCopyOcrText), nameof(CanTakeText))]
    private string ocrText = "";
    [ObservableProperty]
    private string ocrMessage = "";
    /// <summary>
    /// Identifies which item and content version OcrText belongs to; a selection with a different
    /// id or version clears OCR.
    /// </summary>
    private string? ocrSourceId;
    private string? ocrContentVersion;
    [ObservableProperty]
    private IReadOnlyList<SourceChoice> sourceChoices = [];
    [ObservableProperty]
    private bool isPrivateRevealed;
    /// <summary>
    /// Recognized text whose save failed, kept with its item id and content version for
    /// RetryOcrSave.
    /// </summary>
    private (long Id, string Version, string Text)? unsavedOcr;
    [ObservableProperty]
    private bool canRetryOcrSave;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTakeText), nameof(IsOriginalImage))]
    private ContentRepresentation activeRepresentation;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognizeImage),
        nameof(CanCopyOcrText))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeImageCommand))]
    private bool isRecognizing;
    /// <summary>
    /// Selection and representation recorded when a query becomes active, restored once the query
    /// is cleared again.
    /// </summary>
    private string? beforeQueryId;
    private ContentRepresentation beforeQueryRepresentation = ContentRepresentation.Original;
    private bool wasFinding;
    private string? restoreQueryId;
    /// <summary>
    /// Last selected history item, used as the fallback selection after the vault is locked.
    /// </summary>
    private string? lastPublicId;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilters), nameof(HasQuery), nameof(FrequentEmptyText))]
    private EntryTypeFilter typeFilter;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilters), nameof(HasQuery), nameof(FrequentEmptyText))]
    private string? sourceFilter;

    /// <summary>
    /// Incremented on every query or filter change; LoadAsync discards results computed under an
    /// older revision.
    /// </summary>
    public int QueryRevision { get; private set; }
    public bool HasFilters => TypeFilter != EntryTypeFilter.All || SourceFilter is not null;
    public bool HasQuery => HasFilters || !string.IsNullOrWhiteSpace(Query);
    public bool HasTypeFilter => TypeFilter != EntryTypeFilter.All;
    public bool HasSourceFilter => SourceFilter is not null;
    public string TypeFilterLabel => Localization.UiText.Get("FilterType") + ": " + Localization.UiText.Get("Filter" + TypeFilter);
    /// <summary>
    /// An empty SourceFilter stands for items without a source executable.
    /// </summary>
    public string SourceFilterLabel => Localization.UiText.Get("FilterSource") + ": " + (SourceFilter == "" ? Localization.UiText.Get("UnknownSource") : SourceFilter);
    public string FrequentEmptyText => Localization.UiText.Get(HasQuery ? "NoFrequentMatches" : "FrequentEmpty");

    /// <summary>
    /// Builds a new array on each get, with labels from the current localization.
    /// </summary>
    public IReadOnlyList<TypeChoice> TypeChoices => Enum.GetValues<EntryTypeFilter>()
        .Select(value => new TypeChoice(value, Localization.UiText.Get("Filter" + value)))
        .ToArray();

    /// <summary>
    /// Records the selection only on the switch from no query to a query, and schedules its restore
    /// only on the switch back. For example, select item A and type a search: beforeQueryId becomes
    /// A. Clearing the search sets restoreQueryId to A, and the next load reselects A if it is
    /// still in the rows. The fold closes without restoring, and the debounced load is started
    /// without awaiting it.
    /// </summary>
    private void QueryChanged() {
        QueryRevision++;
        if (HasQuery && !wasFinding) {
            beforeQueryId = Selected?.Id;
            beforeQueryRepresentation = ActiveRepresentation;
        } else if (!HasQuery && wasFinding) {
            restoreQueryId = beforeQueryId;
        }
        wasFinding = HasQuery;
        OnPropertyChanged(nameof(HasQuery));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(QueryRevision));
        OnPropertyChanged(nameof(HasTypeFilter));
        OnPropertyChanged(nameof(HasSourceFilter));
        OnPropertyChanged(nameof(TypeFilterLabel));
        OnPropertyChanged(nameof(SourceFilterLabel));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(ResultsHeading));
        OnPropertyChanged(nameof(FrequentEmptyText));
        CloseFrequentFold(restoreSelection: false);
        _ = FilterAfterTypingAsync();
    }

    [RelayCommand]
    private void SelectType(TypeChoice choice) => TypeFilter = TypeFilter == choice.Key ? EntryTypeFilter.All : choice.Key;

    [RelayCommand]
    private void SelectSource(SourceChoice choice) => SourceFilter = SourceFilter == choice.Key ? null : choice.Key;

    [RelayCommand]
    private void ClearTypeFilter() => TypeFilter = EntryTypeFilter.All;

    [RelayCommand]
    private void ClearSourceFilter() => SourceFilter = null;

    [RelayCommand]
    private void ClearQuery() => Query = "";

    [RelayCommand]
    private Task RetryLoadAsync() => RefreshAsync();

    [RelayCommand]
    private void ClearFilters() {
        TypeFilter = EntryTypeFilter.All;
        SourceFilter = null;
    }

    /// <summary>
    /// Image and Text need a history row, and Text excludes code and links. For the source filter,
    /// private rows count as having source "", so they match only the unknown-source choice.
    /// </summary>
    private static bool MatchesFilters(SearchResult row, EntryTypeFilter type, string? source) {
        var typeMatch = type switch {
            EntryTypeFilter.All => true,
            EntryTypeFilter.Private => row.IsPrivate,
            EntryTypeFilter.Image => row.History?.Kind == CapturedItem.ImageKind,
            EntryTypeFilter.Code => row.IsCode,
            EntryTypeFilter.Link => row.IsLink,
            EntryTypeFilter.Text => row.History?.Kind == CapturedItem.TextKind && !row.IsCode && !row.IsLink,
            _ => false
        };
        if (!typeMatch) return false;
        return source is null || string.Equals(row.History?.SourceExecutable ?? "", source, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rows with a zero match rank are dropped; the rest are sorted by rank descending, with ties
    /// ordered by ordinal id so the order is stable across loads.
    /// </summary>
    private static List<SearchResult> BuildRows(IReadOnlyList<HistoryItem> items, IReadOnlyList<VaultItem> privateItems, string search) {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return items.Select(item => new SearchResult(item)).Concat(privateItems.Select(item => new SearchResult(null, item)))
            .Select(row => (Row: ExplainMatch(row, search), Rank: row.History is not null ? HistoryOrder.Rank(row.History, search, now, Localization.UiText.Get("ImageKind")) : HistoryOrder.Rank(row.Private!, search)))
            .Where(item => item.Rank.Match > 0)
            .OrderByDescending(item => item.Rank).ThenBy(item => item.Row.Id, StringComparer.Ordinal)
            .Select(item => item.Row)
            .ToList();
    }

    /// <summary>
    /// Uses the first of custom name, text and OCR text that contains the query, ignoring case. The
    /// snippet starts up to 16 characters before the match and is at most 80 long, with line breaks
    /// turned into spaces: a match at index 40 gives characters 24 to 103, and a match at index 5
    /// starts at 0. Private rows and an empty query get no summary.
    /// </summary>
    private static SearchResult ExplainMatch(SearchResult row, string query) {
        if (query.Length == 0 || row.IsPrivate) return row;
        foreach (var (value, prefix) in new[] { (row.History?.CustomName, "MatchName"), (row.History?.Text, "MatchContent"), (row.History?.OcrText, "MatchImageText") }) {
            var index = value?.IndexOf(query, StringComparison.OrdinalIgnoreCase) ?? -1;
            if (index < 0) continue;
            var start = Math.Max(0, index - 16);
            var snippet = value!.Substring(start, Math.Min(value.Length - start, 80)).Replace('\r', ' ').Replace('\n', ' ');
            return row with { MatchSummary = Localization.UiText.Get(prefix) + ": " + snippet };
        }
        return row;
    }

    private static List<SearchResult> BuildFrequentRows(IReadOnlyList<HistoryItem> items) {
        return HistoryOrder.ArrangeFrequent(items, null).Select(item => new SearchResult(item)).ToList();
    }

    /// <summary>
    /// Falls back to the frequent rows only while the fold is open.
    /// </summary>
    private SearchResult? FindSelection(IReadOnlyList<SearchResult> rows, IReadOnlyList<SearchResult> frequent, string? id) {
        var found = rows.FirstOrDefault(candidate => candidate.Id == id);
        if (found is not null || !IsFrequentFoldOpen) {
            return found;
        }
        return frequent.FirstOrDefault(candidate => candidate.Id == id);
    }

    /// <summary>
    /// A second open keeps the selection that was saved by the first.
    /// </summary>
    internal void OpenFrequentFold() {
        if (IsFrequentFoldOpen) {
            return;
        }
        selectionBeforeFold = Selected?.Id;
        IsFrequentFoldOpen = true;
    }

    /// <summary>
    /// Restore order: the current item if it is in Results, then the item saved at open. If nothing
    /// was saved, the selection becomes null. If the saved item is gone, the first row is used.
    /// </summary>
    internal void CloseFrequentFold(bool restoreSelection) {
        if (!IsFrequentFoldOpen) {
            return;
        }

        IsFrequentFoldOpen = false;
        SelectionFromFrequent = false;
        if (!restoreSelection) {
            return;
        }

        var currentSelection = Results.FirstOrDefault(row => row.Id == Selected?.Id);
        if (currentSelection is not null) {
            Selected = currentSelection;
            return;
        }

        var savedSelection = Results.FirstOrDefault(row => row.Id == selectionBeforeFold);
        if (savedSelection is not null || selectionBeforeFold is null) {
            Selected = savedSelection;
            return;
        }

        if (Selected is null || !Results.Contains(Selected)) {
            Selected = Results.FirstOrDefault();
        }
    }

    /// <summary>
    /// Starts at the first frequent row when the selection is not in that list, and clamps at the
    /// ends: with 5 rows, index 4 plus 1 stays at 4.
    /// </summary>
    internal void MoveFrequentSelection(int offset) {
        if (FrequentResults.Count == 0) {
            return;
        }

        SelectionFromFrequent = true;
        var index = Selected is null
            ? -1
            : FrequentResults.ToList().FindIndex(row => row.Id == Selected.Id);
        if (index < 0) {
            Selected = FrequentResults[0];
            return;
        }

        var target = Math.Clamp(index + offset, 0, FrequentResults.Count - 1);
        Selected = FrequentResults[target];
    }

    /// <summary>
    /// The search text is not used; the first ranked row is chosen.
    /// </summary>
    private static SearchResult? DefaultSelection(IReadOnlyList<SearchResult> rows, string search) => rows.FirstOrDefault();

    /// <summary>
    /// Looks in Results first, then in the frequent rows.
    /// </summary>
    private SearchResult? FindRow(string id) => Results.FirstOrDefault(row => row.Id == id) ?? FrequentResults.FirstOrDefault(row => row.Id == id);

    internal void ClearPrivateResults() {
        // Locking invalidates every private read, search result and textual preview.
        IsPrivateRevealed = false;
        // Bumping both counters makes every in-flight load discard its results. Since their
        // finally blocks then skip it, IsLoading is cleared here.
        vaultVersion++;
        refreshVersion++;
        vaultSnapshot = null;
        IsLoading = false;
        Results = Results.Where(row => row.Private is null).ToList();
        // Ids starting with "v:" are treated as private, so they are not restored after the query
        // clears.
        if (beforeQueryId?.StartsWith("v:", StringComparison.Ordinal) == true) beforeQueryId = null;
        Selected = Results.FirstOrDefault(row => row.Id == Selected?.Id) ?? Results.FirstOrDefault(row => row.Id == lastPublicId);
        IsVaultUnlocked = false;
        VaultLabel = Localization.UiText.Get("VaultLocked");
        // Resetting the type filter triggers QueryChanged and a new load.
        if (TypeFilter == EntryTypeFilter.Private) TypeFilter = EntryTypeFilter.All;
    }

    internal void MoveSelection(int offset) {
        // With no selection IndexOf gives -1, so an offset of 1 lands on the first row; empty
        // results give index 0 and a null selection.
        var index = Math.Clamp(Results.ToList().IndexOf(Selected!) + offset, 0, Math.Max(0, Results.Count - 1));
        Selected = Results.ElementAtOrDefault(index);
    }

    [RelayCommand]
    private async Task FavoriteAsync(SearchResult? target) {
        // The target is looked up again by id so the toggle uses the current favorite state rather
        // than a stale row's.
        var item = (target is null ? Selected : FindRow(target.Id))?.History;
        if (item is null || IsLoading || IsLoadFailed) return;
        try {
            await history.FavoriteAsync(item.Id, !item.IsFavorite);
            await RefreshAsync();
        } catch (Exception error) when (Services.OperationError.IsVaultFailure(error)) {
            Status = Localization.UiText.Get("Error");
        }
    }

    [RelayCommand]
    private void RevealPrivate() {
        // Each reveal toggle also touches the vault.
        if (Selected?.IsPrivate is true && vault.IsUnlocked) {
            vault.Touch();
            IsPrivateRevealed = !IsPrivateRevealed;
        }
    }

    public bool IsOriginalImage => IsImageSelected && ActiveRepresentation == ContentRepresentation.Original;
    /// <summary>
    /// Non-image rows can always be taken as text when CanTake holds; images only when extracted
    /// text is shown and present.
    /// </summary>
    public bool CanTakeText => CanTake && (!IsImageSelected || ActiveRepresentation == ContentRepresentation.ExtractedText && HasOcrText);
    internal string? CurrentText => ActiveRepresentation == ContentRepresentation.ExtractedText
        ? OcrText
        : Selected?.Private?.Value ?? Selected?.History?.Text;

    internal string? CurrentImagePath => IsOriginalImage ? Selected?.History?.ImagePath : null;

    [RelayCommand]
    private void ShowOriginal() => ActiveRepresentation = ContentRepresentation.Original;

    [RelayCommand]
    private void ShowExtractedText() {
        if (HasOcrText) ActiveRepresentation = ContentRepresentation.ExtractedText;
    }
    internal int OcrVersion => Volatile.Read(ref ocrRequest);
    public bool IsImageSelected => Selected?.History is { Kind: CapturedItem.ImageKind } item && item.ImagePath is not null;
    public bool CanRecognizeImage => previewActive && CanTake && IsImageSelected && !IsRecognizing;
    public bool HasOcrText => OcrText.Length > 0;
    /// <summary>
    /// Copy needs the OCR text to belong to the currently selected item.
    /// </summary>
    public bool CanCopyOcrText => previewActive && CanTake && IsImageSelected && Selected?.Id == ocrSourceId && HasOcrText && !IsRecognizing;

    internal void ClearOcr() {
        // Incrementing first makes any running recognition ignore its result before the command is
        // cancelled.
        Interlocked.Increment(ref ocrRequest);
        ocrSourceId = null;
        ocrContentVersion = null;
        unsavedOcr = null;
        CanRetryOcrSave = false;
        RecognizeImageCommand.Cancel();
        OcrText = "";
        ActiveRepresentation = ContentRepresentation.Original;
        OcrMessage = "";
        IsRecognizing = false;
        OnPropertyChanged(nameof(CanCopyOcrText));
        RecognizeImageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRecognizeImage), IncludeCancelCommand = true)]
    private async Task RecognizeImageAsync(CancellationToken cancellationToken) {
        // Needs an image item with both a path and a content version.
        if (Selected?.History is not { Kind: CapturedItem.ImageKind, ImagePath: { } path, ContentVersion: { } version } item) return;
        var request = Interlocked.Increment(ref ocrRequest);
        ocrSourceId = Selected.Id;
        ocrContentVersion = version;
        OcrMessage = Localization.UiText.Get("OcrRecognizing");
        IsRecognizing = true;
        // The item stays protected for the whole recognition, independent of preview protection.
        using var protection = history.Protect(item.Id);
        try {
            var result = await recognizeImage(path, null, cancellationToken);
            // Results from a superseded request, or arriving after the preview closed, are
            // dropped.
            if (request != ocrRequest || !previewActive) return;
            if (cancellationToken.IsCancellationRequested) {
                OcrMessage = "";
                return;
            }
            if (result.Outcome == Services.OcrOutcome.Recognized && !string.IsNullOrWhiteSpace(result.Text)) {
                OcrText = result.Text;
                ActiveRepresentation = ContentRepresentation.ExtractedText;
            }
            OcrMessage = result.Outcome switch {
                Services.OcrOutcome.Recognized => "",
                Services.OcrOutcome.NoText => Localization.UiText.Get("OcrNoText"),
                Services.OcrOutcome.LanguageUnavailable => Localization.UiText.Get("OcrLanguageUnavailable"),
                Services.OcrOutcome.Unavailable => Localization.UiText.Get("OcrUnavailable"),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
            // The text is shown before it is saved, so a failed save does not hide it.
            if (result.Outcome == Services.OcrOutcome.Recognized && !string.IsNullOrWhiteSpace(result.Text)) await PersistOcrAsync(item.Id, version, result.Text);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            if (request == ocrRequest) OcrMessage = "";
        } catch (Exception error) when (Services.OperationError.IsStorageFailure(error)) {
            if (request == ocrRequest && previewActive) OcrMessage = Localization.UiText.Get("OcrFailed");
        } finally {
            // Only the current request clears the flag, so a newer recognition keeps its busy
            // state.
            if (request == ocrRequest) IsRecognizing = false;
        }
    }

    private void RestoreStoredOcr() {
        // Stored text is loaded only if no OCR text is shown yet, and the representation is not
        // switched.
        if (Selected?.History is { OcrText: { Length: > 0 } text } item && !HasOcrText) {
            ocrSourceId = Selected.Id;
            ocrContentVersion = item.ContentVersion;
            OcrText = text;
        }
    }

    [RelayCommand]
    private async Task RetryOcrSaveAsync() {
        if (unsavedOcr is not { } pending) return;
        // A retry runs only while the same item and content version are still selected.
        if (Selected?.History is { } item && item.Id == pending.Id && item.ContentVersion == pending.Version) await PersistOcrAsync(pending.Id, pending.Version, pending.Text);
    }

    private async Task PersistOcrAsync(long id, string version, string text) {
        try {
            // When the save reports false, OCR for that item is cleared and everything reloads.
            if (!await history.SaveOcrAsync(id, version, text)) {
                if (Selected?.History?.Id == id) ClearOcr();
                await RefreshAsync();
            } else {
                MarkHistoryChanged();
                // Retry state is cleared only if the same item version is still shown.
                if (Selected?.History?.Id == id && ocrContentVersion == version) {
                    CanRetryOcrSave = false;
                    unsavedOcr = null;
                    OcrMessage = "";
                }
                await RefreshAsync();
            }
        } catch (Exception error) when (Services.OperationError.IsStorageFailure(error)) {
            // The text is kept for a retry only if the same item version is still shown.
            if (Selected?.History?.Id == id && ocrContentVersion == version) {
                unsavedOcr = (id, version, text);
                CanRetryOcrSave = true;
                OcrMessage = Localization.UiText.Get("OcrNotSaved");
            }
        }
    }

    partial void OnIsVaultUnlockedChanged(bool value) {
        OnPropertyChanged(nameof(VaultActionLabel));
        OnPropertyChanged(nameof(SearchPlaceholder));
    }

    partial void OnQueryChanged(string value) => QueryChanged();

    partial void OnSelectedChanging(SearchResult? oldValue, SearchResult? newValue) {
        // Reassigning the same id keeps private content revealed; moving to another item hides it.
        if (oldValue?.Id != newValue?.Id) IsPrivateRevealed = false;
    }

    partial void OnSelectedChanged(SearchResult? value) {
        // OCR survives only when the same id and content version are selected again; afterwards
        // any stored OCR text is restored.
        if (value?.Id != ocrSourceId || value?.History?.ContentVersion != ocrContentVersion) ClearOcr();
        RestoreStoredOcr();
        OnPropertyChanged(nameof(IsImageSelected));
        OnPropertyChanged(nameof(IsOriginalImage));
        OnPropertyChanged(nameof(CanTakeText));
        if (value?.History is not null) lastPublicId = value.Id;
        RecognizeImageCommand.NotifyCanExecuteChanged();
        selectionVersion++;
        UpdatePreviewProtection();
        // Selecting a private item touches the unlocked vault.
        if (value?.Private is not null && vault.IsUnlocked) vault.Touch();
    }
    partial void OnTypeFilterChanged(EntryTypeFilter value) => QueryChanged();

    partial void OnSourceFilterChanged(string? value) => QueryChanged();
}
