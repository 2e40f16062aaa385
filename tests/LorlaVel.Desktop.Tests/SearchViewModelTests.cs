/*
 * Drives SearchViewModel with a real HistoryStore, VaultService and HistoryService in a temporary
 * folder. OCR is replaced by a delegate that returns whatever the recognized field holds. Find
 * sets the query, awaits CompleteQueryAsync and returns the row titles. The tests cover refresh
 * with and without the unlocked vault, ranking and match summaries, type and source filters, the
 * frequent fold, favourites, and OCR text becoming searchable.
 */
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Core.Tests;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.ViewModels;

namespace LorlaVel.Desktop.Tests;

/// <summary>
/// Sharing the UiText collection with UiTextTests keeps these tests from running alongside the
/// language switch, since the UI language is process-wide.
/// </summary>
[Collection(nameof(UiText))]
public sealed class SearchViewModelTests : IDisposable
{
    /// <summary>
    /// Unlike PolicyTests this uses the real clock, and entries are recorded relative to it.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly long Day = (long)TimeSpan.FromDays(1).TotalMilliseconds;
    private readonly TempFolder folder = new();
    private readonly HistoryStore store;
    private readonly VaultService vault;
    private readonly HistoryService history;
    private readonly SearchViewModel search;
    /// <summary>
    /// The field is mutable so a test can change the OCR outcome between two recognitions.
    /// </summary>
    private OcrTextResult recognized = new(OcrOutcome.Recognized, "receipt total 42");

    public SearchViewModelTests()
    {
        // English is set so that texts such as "Content: invoice" match.
        UiText.SetLanguage("en");
        store = new HistoryStore(folder.Path);
        vault = new VaultService(store);
        history = new HistoryService(store, () => new AppSettings());
        search = new SearchViewModel(history, vault, () => new AppSettings(), (_, _, _) => Task.FromResult(recognized));
    }

    public void Dispose()
    {
        history.StopAsync().Wait();
        folder.Dispose();
    }

    /// <summary>
    /// A null text records a three-byte image. A source name also gives a lower-case ".exe" key,
    /// e.g. "Editor" becomes "editor.exe", which the source filter uses.
    /// </summary>
    private HistoryItem Record(string? text, string? source = null, long? at = null) => store.Record(text is null
        ? new CapturedItem(CapturedItem.ImageKind, null, [1, 2, 3])
        : new CapturedItem(CapturedItem.TextKind, text, null, source, source is null ? null : source.ToLowerInvariant() + ".exe"), at ?? Now);

    private async Task<IReadOnlyList<string>> Find(string query)
    {
        search.Query = query;
        // Results are read only after the pending query has completed.
        await search.CompleteQueryAsync();
        return search.Results.Select(row => row.Title).ToArray();
    }

    [Fact]
    public async Task RefreshListsHistoryAndOnceUnlockedThePrivateEntries()
    {
        Record("note");
        vault.Create("a long vault password");
        vault.Save(new VaultItem("p", "Bank PIN", "1234", "", []));
        vault.Lock();

        await search.RefreshAsync();
        Assert.Equal(["note"], search.Results.Select(row => row.Title));
        // After a refresh the first row is selected automatically.
        Assert.Equal("note", search.Selected?.Title);

        vault.Unlock("a long vault password");
        await search.RefreshAsync();
        // Order() sorts the titles because the test does not fix where the private row lands.
        Assert.Equal(["Bank PIN", "note"], search.Results.Select(row => row.Title).Order());
        Assert.True(search.IsVaultUnlocked);

        // Dropping the private rows also makes IsVaultUnlocked read false.
        search.ClearPrivateResults();
        Assert.Equal(["note"], search.Results.Select(row => row.Title));
        Assert.False(search.IsVaultUnlocked);
    }

    [Fact]
    public async Task AQueryRanksAndExplainsItsMatches()
    {
        Record("my invoice draft");
        Record("invoice");
        // The renamed entry now matches by its custom name, which also becomes its title.
        store.Rename(Record("unrelated").Id, "Invoice template");
        await search.RefreshAsync();

        Assert.Equal(["invoice", "Invoice template", "my invoice draft"], await Find("invoice"));
        // Each summary names the field that matched.
        Assert.Equal(["Content: invoice", "Name: Invoice template", "Content: my invoice draft"], search.Results.Select(row => row.MatchSummary));
        Assert.Empty(await Find("nothing like it"));
        // An empty result shows the localized NoMatches text.
        Assert.Equal(UiText.Get("NoMatches"), search.EmptyText);
    }

    [Fact]
    public async Task TheTypeAndSourceFiltersNarrowTheResults()
    {
        Record("plain words");
        Record("https://example.org");
        Record("git status");
        Record(null);
        Record("from the editor", "Editor");
        await search.RefreshAsync();

        // Filters apply even to an empty query. The type can be set directly or through
        // SelectTypeCommand.
        search.TypeFilter = EntryTypeFilter.Link;
        Assert.Equal(["https://example.org"], await Find(""));
        search.SelectTypeCommand.Execute(search.TypeChoices.Single(choice => choice.Key == EntryTypeFilter.Code));
        Assert.Equal(["git status"], await Find(""));
        search.SelectTypeCommand.Execute(search.TypeChoices.Single(choice => choice.Key == EntryTypeFilter.Image));
        // An image row's title is the localized image-kind text.
        Assert.Equal([UiText.Get("ImageKind")], await Find(""));

        search.ClearTypeFilterCommand.Execute(null);
        // Source choices are keyed by the lower-case process name built in Record.
        search.SelectSourceCommand.Execute(search.SourceChoices.Single(choice => choice.Key == "editor.exe"));
        Assert.Equal(["from the editor"], await Find(""));
        search.ClearFiltersCommand.Execute(null);
        // Clearing all filters brings back all five entries.
        Assert.Equal(5, (await Find("")).Count);
    }

    [Fact]
    public async Task TheFrequentListHoldsEntriesUsedOnSeveralDays()
    {
        // A copy two days ago and a use one day ago put "often" on two days. "once" has a single
        // day.
        var often = Record("often", at: Now - 2 * Day);
        store.Use(often.Id, Now - Day);
        Record("once");

        await search.RefreshAsync();

        Assert.Equal(["often"], search.FrequentResults.Select(row => row.Title));
        search.OpenFrequentFold();
        // Moving by 1 from the freshly opened fold selects its first row and clears the main list
        // selection.
        search.MoveFrequentSelection(1);
        Assert.Equal("often", search.FrequentSelection?.Title);
        Assert.Null(search.ListSelection);
        // Closing with restoreSelection hands the selection back to the main list.
        search.CloseFrequentFold(restoreSelection: true);
        Assert.False(search.SelectionFromFrequent);
    }

    [Fact]
    public async Task TheFavouriteCommandTogglesTheSelectedEntry()
    {
        Record("keep me");
        await search.RefreshAsync();

        // The command acts on the row that was selected automatically at refresh.
        await search.FavoriteCommand.ExecuteAsync(null);

        Assert.True(search.Selected!.History!.IsFavorite);
        // A favourited row moves under the localized favourites group.
        Assert.Equal(UiText.Get("GroupFavorites"), search.Selected.GroupLabel);
        await search.FavoriteCommand.ExecuteAsync(null);
        // A second run clears the flag, as the store confirms.
        Assert.False(Assert.Single(store.Read()).IsFavorite);
    }

    [Fact]
    public async Task RecognisedImageTextIsSavedAndThenFound()
    {
        Record("other text");
        var image = Record(null);
        await search.RefreshAsync();
        // The image row is selected and its preview shown before recognition runs.
        search.ListSelection = search.Results.Single(row => row.History!.Id == image.Id);
        search.SetPreviewActive(true);

        await search.RecognizeImageCommand.ExecuteAsync(null);

        // The recognized text is shown, becomes the active representation and is saved with the
        // history entry.
        Assert.Equal("receipt total 42", search.OcrText);
        Assert.Equal(ContentRepresentation.ExtractedText, search.ActiveRepresentation);
        Assert.Equal("receipt total 42", store.Read().Single(item => item.Id == image.Id).OcrText);
        // The saved text then matches queries, and the summary says it came from the image.
        Assert.Equal([UiText.Get("ImageKind")], await Find("total"));
        Assert.Equal("Text in image: receipt total 42", search.Results[0].MatchSummary);

        // With a no-text outcome the view model shows the localized OcrNoText message.
        recognized = new OcrTextResult(OcrOutcome.NoText);
        await search.RecognizeImageCommand.ExecuteAsync(null);
        Assert.Equal(UiText.Get("OcrNoText"), search.OcrMessage);
    }
}
