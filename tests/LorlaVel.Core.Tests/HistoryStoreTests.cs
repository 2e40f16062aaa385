/*
 * Tests the clipboard history store against a real SQLite file in a temporary folder made per test
 * and deleted by Dispose. Each test records text or image captures at times offset from today's
 * local noon, then checks what Read returns. The areas covered are deduplication by content, image
 * files named by hash, input limits, favourites, renaming, usage evidence, OCR, ignored
 * suggestions, pruning, storage accounting and schema migration.
 */
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using Microsoft.Data.Sqlite;

namespace LorlaVel.Core.Tests;

public sealed class HistoryStoreTests : IDisposable
{
    /// <summary>
    /// Today's local noon in Unix milliseconds. Test times are offsets from it.
    /// </summary>
    private static readonly long Noon = new DateTimeOffset(DateTime.Today.AddHours(12)).ToUnixTimeMilliseconds();
    private static readonly long Minute = 60_000;
    private readonly TempFolder folder = new();
    private readonly HistoryStore store;

    public HistoryStoreTests() => store = new HistoryStore(folder.Path);

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// A source name also sets the executable: Text("a", "Editor") has source Editor and executable
    /// Editor.exe.
    /// </summary>
    private static CapturedItem Text(string text, string? source = null) =>
        new(CapturedItem.TextKind, text, null, source, source is null ? null : source + ".exe");

    /// <summary>
    /// An image capture carrying only the given bytes, which need not form a real PNG.
    /// </summary>
    private static CapturedItem Image(params byte[] png) => new(CapturedItem.ImageKind, null, png);

    /// <summary>
    /// Throws if the id is missing or repeated, so it also asserts presence.
    /// </summary>
    private HistoryItem Single(long id) => store.Read().Single(item => item.Id == id);

    [Fact]
    public void RecordingTheSameTextTwiceKeepsOneEntryWithItsEvidence()
    {
        var first = store.Record(Text("hello", "Editor"), Noon);
        // Ten minutes later: the id stays the same, CopiedAt moves to the later time, and both
        // copies remain as ExternalCopy uses.
        var second = store.Record(Text("hello", "Editor"), Noon + 10 * Minute);

        Assert.Equal(first.Id, second.Id);
        var item = Assert.Single(store.Read());
        Assert.Equal("hello", item.Text);
        Assert.Equal("Editor", item.Source);
        Assert.Equal("Editor.exe", item.SourceExecutable);
        Assert.Equal(Noon + 10 * Minute, item.CopiedAt);
        Assert.Equal([Noon, Noon + 10 * Minute], item.Uses.Order());
        Assert.All(item.Evidence!, use => Assert.Equal(UsageSignal.ExternalCopy, use.Signal));
    }

    [Fact]
    public void AnImageIsStoredAsAFileNamedByItsHash()
    {
        var item = store.Record(Image(1, 2, 3), Noon);

        Assert.NotNull(item.ImagePath);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(item.ImagePath));
        Assert.Equal(item.ContentVersion + ".png", Path.GetFileName(item.ImagePath));
        // The same bytes return the same item, and the images folder still holds one file.
        Assert.Equal(item.Id, store.Record(Image(1, 2, 3), Noon + Minute).Id);
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "images")));
    }

    [Fact]
    public void EmptyOrOversizedCapturesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => store.Record(Text("  "), Noon));
        // 1,048,577 is one character past a 1,048,576 limit for text.
        Assert.Throws<InvalidDataException>(() => store.Record(Text(new string('x', 1_048_577)), Noon));
        Assert.Throws<InvalidDataException>(() => store.Record(Image(), Noon));
        Assert.Throws<InvalidDataException>(() => store.Record(Image(new byte[CapturedItem.MaxImageBytes + 1]), Noon));
        Assert.Throws<InvalidDataException>(() => store.Record(Text("x", new string('s', HistoryStore.MaxSourceLength + 1)), Noon));
        // No refused capture leaves a row behind.
        Assert.Empty(store.Read());
    }

    [Fact]
    public void FavouriteDeleteAndClear()
    {
        var kept = store.Record(Text("kept"), Noon);
        // Neither favourite nor deleted, so Clear must remove its image file as well as its row.
        var dropped = store.Record(Image(9), Noon);
        var deleted = store.Record(Text("deleted"), Noon);
        store.Favorite(kept.Id, true);
        store.Delete(deleted.Id);

        Assert.True(Single(kept.Id).IsFavorite);
        Assert.Equal(2, store.Read().Count);

        store.Clear();

        // Clear leaves only favourites.
        Assert.Equal(kept.Id, Assert.Single(store.Read()).Id);
        Assert.False(File.Exists(dropped.ImagePath));
    }

    [Fact]
    public void RenameTrimsClearsAndRefusesInvalidNames()
    {
        var item = store.Record(Text("value"), Noon);

        store.Rename(item.Id, "  Greeting  ");
        Assert.Equal("Greeting", Single(item.Id).CustomName);

        // Whitespace only removes the custom name rather than storing an empty one.
        store.Rename(item.Id, "   ");
        Assert.Null(Single(item.Id).CustomName);

        Assert.Throws<ArgumentException>(() => store.Rename(item.Id, "two\nlines"));
        Assert.Throws<ArgumentException>(() => store.Rename(item.Id, new string('n', 81)));
        // 80 letters, each followed by a combining accent, make 160 UTF-16 chars and are accepted,
        // so the 80 limit is not a char count.
        store.Rename(item.Id, string.Concat(Enumerable.Repeat("e\u0301", 80)));
        store.Delete(item.Id);
        // Renaming a deleted item throws IOException, not ArgumentException.
        Assert.Throws<IOException>(() => store.Rename(item.Id, "gone"));
    }

    [Fact]
    public void UsesWithinASessionShareOneEvidenceRowAndADayHoldsAtMostEight()
    {
        var item = store.Record(Text("busy"), Noon);
        // Within one session the use merges into the capture's evidence row, which then reads
        // Retrieval, last seen one minute after noon.
        store.Use(item.Id, Noon + Minute);

        var evidence = Assert.Single(Single(item.Id).Evidence!);
        Assert.Equal(UsageSignal.Retrieval, evidence.Signal);
        Assert.Equal(Noon + Minute, evidence.LastSeenAt);

        // Ten uses five minutes apart, from Noon+5 to Noon+50 minutes. The day keeps only eight
        // evidence rows.
        for (var session = 1; session <= 10; session++)
            store.Use(item.Id, Noon + session * 5 * Minute);

        Assert.Equal(8, Single(item.Id).Evidence!.Count);
        Assert.Equal(Noon + 50 * Minute, Single(item.Id).LastUsedAt);
    }

    [Fact]
    public void OcrTextIsSavedOnlyForTheMatchingContentVersion()
    {
        var image = store.Record(Image(4, 5), Noon);
        var text = store.Record(Text("plain"), Noon);

        // A version other than the image's own is refused with false, as is OCR for a text item.
        Assert.False(store.SaveOcr(image.Id, "00", "stale"));
        Assert.False(store.SaveOcr(text.Id, text.ContentVersion!, "not an image"));
        Assert.True(store.SaveOcr(image.Id, image.ContentVersion!, "receipt total"));

        Assert.Equal("receipt total", Single(image.Id).OcrText);
        // Blank OCR text throws rather than returning false.
        Assert.Throws<ArgumentException>(() => store.SaveOcr(image.Id, image.ContentVersion!, " "));
    }

    [Fact]
    public void AnIgnoredSuggestionStaysIgnoredForItsContent()
    {
        var item = store.Record(Text("suggested"), Noon);
        store.IgnoreSuggestion(item.Id);
        // Ignoring twice is harmless.
        store.IgnoreSuggestion(item.Id);
        store.Delete(item.Id);

        // The same text recorded after deletion is still marked ignored, so the flag follows the
        // content, not the row.
        var again = store.Record(Text("suggested"), Noon + Minute);

        Assert.True(Single(again.Id).SuggestionIgnored);
    }

    [Fact]
    public void PruningReclaimsTowardTheTargetAndKeepsFavouritesAndProtectedItems()
    {
        var old = Noon - 3 * 24 * 60 * Minute;
        var favorite = store.Record(Text("favourite"), old);
        var leased = store.Record(Text("leased"), old);
        var first = store.Record(Text("first"), old);
        var second = store.Record(Text("second"), old);
        var recent = store.Record(Text("recent"), Noon);
        store.Favorite(favorite.Id, true);
        // Held until the test ends; while held, pruning skips the item.
        using var lease = store.Protect(leased.Id);

        // A 1-byte target removes one old item, an unlimited target the other, and a third call
        // finds nothing. The favourite, the leased item and the recent one survive.
        Assert.Equal(1, store.PruneBatch(Noon, 1, false));
        Assert.Equal(1, store.PruneBatch(Noon, long.MaxValue, false));
        Assert.Equal(0, store.PruneBatch(Noon, long.MaxValue, false));
        Assert.Equal([favorite.Id, leased.Id, recent.Id], store.Read().Select(item => item.Id).Order());

        // With the last argument true, the recent item goes too, while the favourite and the
        // leased item stay.
        Assert.Equal(1, store.PruneBatch(Noon, long.MaxValue, true));
        Assert.DoesNotContain(store.Read(), item => item.Id == first.Id || item.Id == second.Id || item.Id == recent.Id);
    }

    [Fact]
    public void StorageUsageSeparatesOrdinaryFavouriteAndImageBytes()
    {
        var image = store.Record(Image(new byte[50_000]), Noon);
        var before = store.GetStorageUsage();
        // At least 50,000, since row overhead adds to the image bytes.
        Assert.True(before.OrdinaryBytes >= 50_000);
        Assert.Equal(0, before.FavoriteBytes);

        store.Favorite(image.Id, true);
        var after = store.GetStorageUsage();

        Assert.True(after.FavoriteBytes >= 50_000);
        // Favouriting moves the image's bytes from ordinary to favourite.
        Assert.True(after.OrdinaryBytes < 50_000);
        // New bytes (49,999 zeros, then a 1) would cost 50,128: the 50,000 image plus 128 of
        // estimated overhead. Bytes identical to the stored image cost 0.
        Assert.Equal(50_128, store.EstimateNewContentBytes(Image(new byte[50_000 - 1].Append((byte)1).ToArray())));
        Assert.Equal(0, store.EstimateNewContentBytes(Image(new byte[50_000])));
    }

    [Fact]
    public void AVersionTwoDatabaseMigratesToVersionFourKeepingItsRows()
    {
        using var other = new TempFolder();
        var path = Path.Combine(other.Path, "lorlavel.db");
        using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            // Builds a version 2 schema by hand: one favourite text item with id 7, one usage
            // event at 150, then user_version 2.
            command.CommandText = """
CREATE TABLE history_items(
    id INTEGER PRIMARY KEY, kind TEXT NOT NULL CHECK(kind IN ('text','image')),
    text_value TEXT, image_path TEXT, content_hash BLOB NOT NULL UNIQUE,
    is_favorite INTEGER NOT NULL DEFAULT 0 CHECK(is_favorite IN(0,1)),
    created_utc_ms INTEGER NOT NULL, last_copied_utc_ms INTEGER NOT NULL,
    last_used_utc_ms INTEGER, use_count INTEGER NOT NULL DEFAULT 0,
    CHECK((kind='text' AND text_value IS NOT NULL AND image_path IS NULL) OR
          (kind='image' AND text_value IS NULL AND image_path IS NOT NULL)));
CREATE INDEX history_recent ON history_items(last_copied_utc_ms DESC);
CREATE TABLE usage_events(id INTEGER PRIMARY KEY, history_item_id INTEGER NOT NULL
    REFERENCES history_items(id) ON DELETE CASCADE, used_utc_ms INTEGER NOT NULL);
CREATE INDEX usage_item ON usage_events(history_item_id, used_utc_ms);
ALTER TABLE history_items ADD COLUMN source_app TEXT;
INSERT INTO history_items(id,kind,text_value,content_hash,is_favorite,created_utc_ms,last_copied_utc_ms,source_app)
VALUES(7,'text','kept',x'01',1,100,200,'Notes');
INSERT INTO usage_events(history_item_id,used_utc_ms) VALUES(7,150);
PRAGMA user_version=2;
""";
            command.ExecuteNonQuery();
        }

        // Opening the store runs the migration.
        var migrated = new HistoryStore(other.Path);

        var item = Assert.Single(migrated.Read());
        Assert.Equal((7L, "kept", true, "Notes"), (item.Id, item.Text, item.IsFavorite, item.Source));
        // The old usage event becomes one ExternalCopy evidence row, first and last seen at 150.
        Assert.Equal(new HistoryUse(150, 150, UsageSignal.ExternalCopy), Assert.Single(item.Evidence!));
        // Each migration step leaves a copy of the file as it was before that step.
        Assert.True(File.Exists(path + ".before-v3"));
        Assert.True(File.Exists(path + ".before-v4"));
        using (var db = migrated.Open())
        using (var version = db.CreateCommand())
        {
            version.CommandText = "PRAGMA user_version";
            Assert.Equal(4L, version.ExecuteScalar());
        }
        // Recording and renaming work on the migrated schema, and a fresh store on the same folder
        // reads both rows.
        var recorded = migrated.Record(Text("new"), Noon);
        migrated.Rename(recorded.Id, "named");
        Assert.Equal(2, new HistoryStore(other.Path).Read().Count);
    }
}
