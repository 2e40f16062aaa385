/*
 * Stores clipboard captures in a SQLite database, with images kept as PNG files named by content
 * hash, and upgrades the schema step by step when constructed. Record hashes the kind plus the
 * content bytes so that a repeated copy updates the existing row instead of adding one, then logs
 * a usage event through the same helper that Use calls. Read, GetStorageUsage and PruneBatch read
 * rows and usage events back for display, size accounting and eviction. Operations after
 * construction each open a fresh connection while holding one shared lock, which also guards the
 * per-id lease counts that PruneBatch passes to the retention policy as protected ids.
 */
using LorlaVel.Core.Models;
using LorlaVel.Core.Policies;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LorlaVel.Core.Data;
public sealed class HistoryStore {
    private readonly string databasePath, imagesDirectory;
    /// <summary>
    /// Upper bound, in characters, that Validate applies to a capture's source label.
    /// </summary>
    public const int MaxSourceLength = 64;
    /// <summary>
    /// Upper bound, in characters, that Validate applies to the source executable name.
    /// </summary>
    private const int MaxExecutableNameLength = 260;
    public string DataDirectory=>Path.GetDirectoryName(databasePath)!;
    /// <summary>
    /// Raised by Record with the returned item after its transaction has committed and the lock is
    /// released.
    /// </summary>
    public event Action<HistoryItem>? RecordCommitted;
    /// <summary>
    /// protectedItems maps an item id to its number of undisposed leases from Protect; an id
    /// appears only while its count is above zero.
    /// </summary>
    private readonly object gate=new();private readonly Dictionary<long,int>protectedItems=new();
    /// <summary>
    /// loadedVersion keeps the version found on disk, so the pre-upgrade backups below are made
    /// only for a database that already existed and not for one created by this call.
    /// </summary>
    public HistoryStore(string directory){Directory.CreateDirectory(directory);imagesDirectory=Path.Combine(directory,"images");Directory.CreateDirectory(imagesDirectory);databasePath=Path.Combine(directory,"lorlavel.db");using var db=Open();using var versionCommand=db.CreateCommand();versionCommand.CommandText="PRAGMA user_version";var version=Convert.ToInt32(versionCommand.ExecuteScalar());var loadedVersion=version;
        if(version>4)throw new InvalidDataException("Newer history schema.");
        // A new database passes through every step in this one call: 0 to 1, then 1 to 2, and so
        // on. The script sets user_version inside the same transaction as the tables, so both
        // commit together. The CHECK forces text rows to carry only text and image rows only an
        // image path. ON DELETE CASCADE works only because Open enables foreign keys.
        if(version==0){using var transaction=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=transaction;command.CommandText=@"CREATE TABLE history_items(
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
PRAGMA user_version=1;";command.ExecuteNonQuery();transaction.Commit();version=1;}
        if(version==1){using var transaction=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=transaction;command.CommandText="ALTER TABLE history_items ADD COLUMN source_app TEXT;\nPRAGMA user_version=2;";command.ExecuteNonQuery();transaction.Commit();version=2;}
        // Before the embedded script runs, an existing database is copied to a .before-v3 file
        // unless one is already there. The copy is written to a .tmp name and then moved, so an
        // interrupted backup never carries the final name. Pooling is off so the copy's connection
        // is really closed before the move. A file loaded at version 2 gets both this backup and
        // the .before-v4 one.
        if(version==2){if(loadedVersion>0){var backup=databasePath+".before-v3";if(!File.Exists(backup)){var temporary=new SqliteConnectionStringBuilder{DataSource=backup+".tmp",Pooling=false}.ToString();using var destination=new SqliteConnection(temporary);destination.Open();db.BackupDatabase(destination);destination.Close();File.Move(backup+".tmp",backup,true);}}using var transaction=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=transaction;using var stream=typeof(HistoryStore).Assembly.GetManifestResourceStream("LorlaVel.Core.Data.Migrations.003_v1_baseline.sql")!;using var reader=new StreamReader(stream);command.CommandText=reader.ReadToEnd();command.ExecuteNonQuery();transaction.Commit();version=3;}
        // Last step, so the local version is not advanced afterwards. The backup follows the same
        // temp-then-move pattern as the version 3 step.
        if(version==3){if(loadedVersion>0&&!File.Exists(databasePath+".before-v4")){var temporary=new SqliteConnectionStringBuilder{DataSource=databasePath+".before-v4.tmp",Pooling=false}.ToString();using var destination=new SqliteConnection(temporary);destination.Open();db.BackupDatabase(destination);destination.Close();File.Move(databasePath+".before-v4.tmp",databasePath+".before-v4",true);}using var transaction=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=transaction;using var stream=typeof(HistoryStore).Assembly.GetManifestResourceStream("LorlaVel.Core.Data.Migrations.004_search_metadata.sql")!;using var reader=new StreamReader(stream);command.CommandText=reader.ReadToEnd();command.ExecuteNonQuery();transaction.Commit();}
    }
    /// <summary>
    /// Each call returns a new open connection that the caller must dispose. It uses a five-second
    /// busy timeout, foreign keys on (needed for the cascading deletes) and WAL journaling with
    /// full sync.
    /// </summary>
    public SqliteConnection Open(){var b=new SqliteConnectionStringBuilder{DataSource=databasePath,DefaultTimeout=5,ForeignKeys=true};var c=new SqliteConnection(b.ToString());c.Open();using var p=c.CreateCommand();p.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";p.ExecuteNonQuery();return c;}
    public HistoryItem Record(CapturedItem capture,long now){
        // Validation runs before the lock, so a rejected capture throws without touching the disk.
        Validate(capture);
        HistoryItem result;
        lock(gate){
        // The hash covers the UTF-8 kind name followed by the content, so the same bytes stored as
        // text and as an image get different hashes. Text is hashed as UTF-8.
        byte[]data=capture.Kind==CapturedItem.TextKind?Encoding.UTF8.GetBytes(capture.Text!):capture.Png!,hash=SHA256.HashData(Encoding.UTF8.GetBytes(capture.Kind).Concat(data).ToArray());string? image=null;
        // The image name is the 64 hex digits of the hash plus ".png", matching
        // IsValidImageFilename. An identical image reuses its existing file. A new file is written
        // to a temp name and then moved into place.
        if(capture.Kind==CapturedItem.ImageKind){image=Convert.ToHexString(hash)+".png";var final=Path.Combine(imagesDirectory,image);if(!File.Exists(final)){File.WriteAllBytes(final+".tmp",data);File.Move(final+".tmp",final,true);}}
        // On a duplicate hash the existing row keeps its id, creation time, favorite flag and
        // usage. Only the last-copied time and both source columns are refreshed. RETURNING yields
        // the id and favorite flag of whichever row now holds the content.
        using var db=Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="""
INSERT INTO history_items(kind,text_value,image_path,content_hash,created_utc_ms,last_copied_utc_ms,source_app,source_executable)
VALUES($kind,$text,$image,$hash,$now,$now,$source,$executable)
ON CONFLICT(content_hash) DO UPDATE SET last_copied_utc_ms=$now,source_app=$source,source_executable=$executable
RETURNING id,is_favorite;
""";c.Parameters.AddWithValue("$kind",capture.Kind);c.Parameters.AddWithValue("$text",(object?)capture.Text??DBNull.Value);c.Parameters.AddWithValue("$image",(object?)image??DBNull.Value);c.Parameters.AddWithValue("$hash",hash);c.Parameters.AddWithValue("$now",now);c.Parameters.AddWithValue("$source",(object?)capture.Source??DBNull.Value);c.Parameters.AddWithValue("$executable",(object?)capture.SourceExecutable??DBNull.Value);
        using var reader=c.ExecuteReader();reader.Read();var id=reader.GetInt64(0);
                // The returned item carries an empty use list, no custom name and no OCR text,
                // even when an existing row was updated.
                result=new HistoryItem(id,capture.Kind,capture.Text,image==null?null:Path.Combine(imagesDirectory,image),reader.GetBoolean(1),now,[],capture.Source,null,null,false,capture.SourceExecutable,null,null,Convert.ToHexString(hash));
                // The reader must be closed before RecordUse issues more commands on this
                // connection.
                reader.Close();
                // The copy is logged as an ExternalCopy usage in the same transaction, so the row
                // and its usage commit together.
                RecordUse(db,tx,result.Id,now,UsageSignal.ExternalCopy);
        tx.Commit();
        }
        RecordCommitted?.Invoke(result);
        return result;
    }
    public IReadOnlyList<HistoryItem> Read(){
        // One transaction gives both queries the same snapshot. Usage events are first grouped by
        // item id into plain timestamps and into full HistoryUse records.
        lock(gate){using var db=Open();using var tx=db.BeginTransaction();var useTimes=new Dictionary<long,List<long>>();var evidence=new Dictionary<long,List<HistoryUse>>();using(var command=db.CreateCommand()){command.Transaction=tx;command.CommandText="SELECT history_item_id,used_utc_ms,last_seen_utc_ms,signal FROM usage_events";using var reader=command.ExecuteReader();while(reader.Read()){var id=reader.GetInt64(0);if(!useTimes.TryGetValue(id,out var values))useTimes[id]=values=new();values.Add(reader.GetInt64(1));if(!evidence.TryGetValue(id,out var uses))evidence[id]=uses=new();uses.Add(new(reader.GetInt64(1),reader.GetInt64(2),(UsageSignal)reader.GetInt32(3)));}}
        // OCR text is returned only while its stamped hash equals the current content hash, and
        // the hex hash serves as the version string that SaveOcr checks. Stored image names are
        // validated before being combined with the images directory. There is no ORDER BY. An item
        // without events gets an empty time list but a null evidence list.
        using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="""
SELECT h.id,h.kind,h.text_value,h.image_path,h.is_favorite,h.last_copied_utc_ms,h.source_app,
       h.last_used_utc_ms,h.source_executable,EXISTS(SELECT 1 FROM ignored_suggestions i WHERE i.content_hash=h.content_hash),
       h.custom_name,CASE WHEN h.ocr_content_hash=h.content_hash THEN h.ocr_text END,hex(h.content_hash)
FROM history_items h
""";var items=new List<HistoryItem>();using var r=c.ExecuteReader();while(r.Read()){var id=r.GetInt64(0);var image=r.IsDBNull(3)?null:r.GetString(3);if(image!=null&&!IsValidImageFilename(image))throw new InvalidDataException("Invalid image reference.");var kind=r.GetString(1);var text=r.IsDBNull(2)?null:r.GetString(2);var path=image==null?null:Path.Combine(imagesDirectory,image);var favorite=r.GetBoolean(4);var created=r.GetInt64(5);var times=useTimes.GetValueOrDefault(id)??new();var source=r.IsDBNull(6)?null:r.GetString(6);items.Add(new(id,kind,text,path,favorite,created,times,source,r.IsDBNull(7)?null:r.GetInt64(7),evidence.GetValueOrDefault(id),r.GetBoolean(9),r.IsDBNull(8)?null:r.GetString(8),r.IsDBNull(10)?null:r.GetString(10),r.IsDBNull(11)?null:r.GetString(11),r.GetString(12)));}
        tx.Commit();return items;}
    }
    public void Favorite(long id,bool favorite)=>Execute("UPDATE history_items SET is_favorite=$value WHERE id=$id",id,favorite?1:0);
    /// <summary>
    /// The cascade removes the item's usage events. CleanImages then deletes the PNG once no row
    /// references it.
    /// </summary>
    public void Delete(long id){Execute("DELETE FROM history_items WHERE id=$id",id,0);CleanImages();}
    public void Use(long id,long now){lock(gate){using var db=Open();using var tx=db.BeginTransaction();RecordUse(db,tx,id,now,UsageSignal.Retrieval);tx.Commit();}}
    private static void RecordUse(SqliteConnection database,SqliteTransaction transaction,long id,long now,UsageSignal signal){
        // Converts the day that HistoryHeat.Day gives for now into its local-midnight start and
        // next-midnight end in Unix milliseconds. The offset is taken at each boundary, so a
        // daylight-saving day spans 23 or 25 hours.
        var dayDate=HistoryHeat.Day(now);var dayLocal=dayDate.ToDateTime(TimeOnly.MinValue);var day=new DateTimeOffset(dayLocal,TimeZoneInfo.Local.GetUtcOffset(dayLocal)).ToUnixTimeMilliseconds();var nextLocal=dayLocal.AddDays(1);var dayEnd=new DateTimeOffset(nextLocal,TimeZoneInfo.Local.GetUtcOffset(nextLocal)).ToUnixTimeMilliseconds();
        using var c=database.CreateCommand();c.Transaction=transaction;
        // First tries to extend a session: the newest event for this item that began today and was
        // last seen no earlier than SessionGap before now. Its signal is raised to the stronger of
        // the two, and its last-seen time moves to now.
        c.CommandText="""
UPDATE usage_events SET signal=MAX(signal,$signal),last_seen_utc_ms=$now
WHERE id=(SELECT id FROM usage_events WHERE history_item_id=$id
    AND used_utc_ms >= $day AND last_seen_utc_ms >= $session AND last_seen_utc_ms <= $now
    ORDER BY last_seen_utc_ms DESC,id DESC LIMIT 1);
""";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$now",now);c.Parameters.AddWithValue("$signal",(int)signal);c.Parameters.AddWithValue("$day",day);c.Parameters.AddWithValue("$session",now-(long)HistoryHeat.SessionGap.TotalMilliseconds);
        // When no session can be extended, a new event is inserted only if the item exists and has
        // fewer than DailySessionLimit events starting today. Uses beyond that limit add no event.
        if(c.ExecuteNonQuery()==0){
            c.CommandText="""
INSERT INTO usage_events(history_item_id,used_utc_ms,last_seen_utc_ms,signal)
SELECT $id,$now,$now,$signal WHERE EXISTS(SELECT 1 FROM history_items WHERE id=$id)
AND (SELECT COUNT(*) FROM usage_events WHERE history_item_id=$id
    AND used_utc_ms >= $day AND used_utc_ms < $dayEnd) < $dailyLimit;
""";
            c.Parameters.AddWithValue("$dayEnd",dayEnd);
            c.Parameters.AddWithValue("$dailyLimit",HistoryHeat.DailySessionLimit);
            c.ExecuteNonQuery();
        }
        // Drops this item's events last seen before the usage window. It also bumps use_count on
        // every call, even when no event was inserted, while MAX keeps last_used_utc_ms from
        // moving backward.
        c.CommandText="""
DELETE FROM usage_events WHERE history_item_id=$id AND last_seen_utc_ms < $oldest;
UPDATE history_items SET last_used_utc_ms=MAX(COALESCE(last_used_utc_ms,$now),$now),
    use_count=use_count+1 WHERE id=$id;
""";c.Parameters.AddWithValue("$oldest",now-(long)TimeSpan.FromDays(HistoryHeat.UsageWindowDays).TotalMilliseconds);c.ExecuteNonQuery();
    }
    public HistoryStorageUsage GetStorageUsage(){
        // Logical size per row is the UTF-8 byte length of its text, custom name and OCR text plus
        // a flat 128 bytes, summed separately for favorites and non-favorites.
        lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText="""
SELECT h.is_favorite,COALESCE(SUM(COALESCE(length(CAST(h.text_value AS BLOB)),0)+128+
    COALESCE(length(CAST(h.custom_name AS BLOB)),0)+COALESCE(length(CAST(h.ocr_text AS BLOB)),0)),0)
FROM history_items h GROUP BY h.is_favorite;
""";long discardable=0,pinned=0,discardableImages=0,pinnedImages=0,vault=0;
            using(var r=c.ExecuteReader())while(r.Read())if(r.GetBoolean(0))pinned+=r.GetInt64(1);else discardable+=r.GetInt64(1);
            // Images are measured by their real file size, and a missing file counts as zero.
            c.CommandText="SELECT image_path,is_favorite FROM history_items WHERE image_path IS NOT NULL";
            using(var r=c.ExecuteReader())while(r.Read()){
                var filename=r.GetString(0);
                if(!IsValidImageFilename(filename))throw new InvalidDataException("Invalid image reference.");
                var bytes=FileLength(Path.Combine(imagesDirectory,filename));
                if(r.GetBoolean(1))pinnedImages+=bytes;else discardableImages+=bytes;
            }
            // The vault table may be absent, in which case the vault size stays zero.
            c.CommandText="SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='vault_items')";
            if(Convert.ToInt32(c.ExecuteScalar())!=0){c.CommandText="SELECT COALESCE(SUM(length(ciphertext)+length(nonce)+length(auth_tag)+128),0) FROM vault_items";vault=Convert.ToInt64(c.ExecuteScalar());}
            // Each usage event adds a flat 48 bytes to the group of its item.
            c.CommandText="""
SELECT h.is_favorite,COUNT(*)*48 FROM usage_events u
JOIN history_items h ON h.id=u.history_item_id GROUP BY h.is_favorite
""";using(var r=c.ExecuteReader())while(r.Read())if(r.GetBoolean(0))pinned+=r.GetInt64(1);else discardable+=r.GetInt64(1);
            c.CommandText="PRAGMA page_count";long pages=Convert.ToInt64(c.ExecuteScalar());
            c.CommandText="PRAGMA freelist_count";long free=Convert.ToInt64(c.ExecuteScalar());
            c.CommandText="PRAGMA page_size";long pageSize=Convert.ToInt64(c.ExecuteScalar());
            // The logical sizes only set the proportions for splitting the real in-use database
            // bytes, which are pages minus free pages times page size. For example, with 1,000,000
            // used bytes and logical sizes 300, 100 and 100, the shares are 600,000, 200,000 and
            // 200,000. The minimum of one avoids dividing by zero on an empty store.
            var usedBytes=Math.Max(0,pages-free)*pageSize;var total=Math.Max(1L,discardable+pinned+vault);
            long discardableShare=(long)(usedBytes*(discardable/(double)total));long pinnedShare=(long)(usedBytes*(pinned/(double)total));long vaultShare=(long)(usedBytes*(vault/(double)total));
            // Image bytes live outside the database, so they are added on top of the shares.
            return new(discardableShare+discardableImages,pinnedShare+pinnedImages,Math.Max(vault,vaultShare));}
    }
    private static long FileLength(string path){var file=new FileInfo(path);return file.Exists?file.Length:0;}
    /// <summary>
    /// Returns zero when identical content is already stored, since Record would only update that
    /// row. Otherwise it returns the content length plus 128: UTF-8 bytes for text, PNG bytes for
    /// images.
    /// </summary>
    public long EstimateNewContentBytes(CapturedItem capture){Validate(capture);byte[]data=capture.Kind==CapturedItem.TextKind?Encoding.UTF8.GetBytes(capture.Text!):capture.Png!,hash=SHA256.HashData(Encoding.UTF8.GetBytes(capture.Kind).Concat(data).ToArray());lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT EXISTS(SELECT 1 FROM history_items WHERE content_hash=$hash)";c.Parameters.AddWithValue("$hash",hash);return Convert.ToInt32(c.ExecuteScalar())==0?data.Length+128L:0;}}
    /// <summary>
    /// Collects every non-favorite row with its size (row estimate plus image file) and usage
    /// evidence. HistoryRetention.SelectEvictions then picks at most BatchSize ids, skipping
    /// protected ones. Those are deleted together with all expired usage events in one transaction.
    /// The return value is how many ids were chosen.
    /// </summary>
    public int PruneBatch(long now,long bytesToReclaim,bool underPressure){
        lock(gate){using var db=Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;
            c.CommandText="""
SELECT h.id,h.last_copied_utc_ms,h.last_used_utc_ms,h.image_path,
       COALESCE(length(CAST(h.text_value AS BLOB)),0)+128+
       COALESCE(length(CAST(h.custom_name AS BLOB)),0)+COALESCE(length(CAST(h.ocr_text AS BLOB)),0)
FROM history_items h WHERE h.is_favorite=0
""";
            var rows=new List<(long id,long copied,long? used,long bytes)>();
            using(var reader=c.ExecuteReader())while(reader.Read()){var bytes=reader.GetInt64(4);if(!reader.IsDBNull(3)){var image=reader.GetString(3);if(!IsValidImageFilename(image))throw new InvalidDataException("Invalid image reference.");bytes+=FileLength(Path.Combine(imagesDirectory,image));}rows.Add((reader.GetInt64(0),reader.GetInt64(1),reader.IsDBNull(2)?null:reader.GetInt64(2),bytes));}
            var evidence=new Dictionary<long,List<HistoryUse>>();
            c.CommandText="""
SELECT u.history_item_id,u.used_utc_ms,u.last_seen_utc_ms,u.signal
FROM usage_events u JOIN history_items h ON h.id=u.history_item_id WHERE h.is_favorite=0
""";
            using(var reader=c.ExecuteReader())while(reader.Read()){var id=reader.GetInt64(0);if(!evidence.TryGetValue(id,out var values))evidence[id]=values=new();values.Add(new(reader.GetInt64(1),reader.GetInt64(2),(UsageSignal)reader.GetInt32(3)));}
            // The favorite flag is passed as false because the query already excluded favorites.
            // Protected ids are copied while the lock is held.
            var evictionIds=HistoryRetention.SelectEvictions(rows.Select(item=>new RetentionEntry(item.id,item.copied,item.used,false,evidence.GetValueOrDefault(item.id)??[],item.bytes)).ToArray(),now,bytesToReclaim,underPressure,protectedItems.Keys.ToHashSet(),HistoryRetention.BatchSize);
            // The favorite condition is checked again in the DELETE itself.
            c.CommandText="DELETE FROM history_items WHERE id=$id AND is_favorite=0";
            var idParameter=c.Parameters.Add("$id",SqliteType.Integer);
            foreach(var id in evictionIds){idParameter.Value=id;c.ExecuteNonQuery();}
            // Unlike RecordUse, which trims only one item's events, this trims expired events for
            // every item.
            c.CommandText="DELETE FROM usage_events WHERE last_seen_utc_ms < $oldest";
            c.Parameters.AddWithValue("$oldest",now-(long)TimeSpan.FromDays(HistoryHeat.UsageWindowDays).TotalMilliseconds);
            c.ExecuteNonQuery();
            tx.Commit();
            // Image files are removed only after the commit, and only when something was evicted.
            if(evictionIds.Count>0)CleanImages();
            return evictionIds.Count;
        }
    }
    /// <summary>
    /// Removes every non-favorite item; favorites and their images stay.
    /// </summary>
    public void Clear(){Execute("DELETE FROM history_items WHERE is_favorite=0",0,0);CleanImages();}
    /// <summary>
    /// Always binds both $id and $value, whichever of them the statement uses.
    /// </summary>
    private void Execute(string sql,long id,int value){lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText=sql;c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$value",value);c.ExecuteNonQuery();}}
    /// <summary>
    /// Builds the set of full paths that rows reference, compared case-insensitively, and deletes
    /// every other file in the images directory, including leftover .tmp files.
    /// </summary>
    public void CleanImages(){lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT image_path FROM history_items WHERE image_path IS NOT NULL";using var r=c.ExecuteReader();var keep=new HashSet<string>(StringComparer.OrdinalIgnoreCase);while(r.Read())keep.Add(Path.Combine(imagesDirectory,r.GetString(0)));foreach(var f in Directory.EnumerateFiles(imagesDirectory))if(!keep.Contains(f))File.Delete(f);}}
    /// <summary>
    /// Accepts only 64 hex digits followed by ".png", the form Record creates, so a stored value
    /// cannot name a path outside the images directory.
    /// </summary>
    private static bool IsValidImageFilename(string filename)=>filename.Length==64+4&&filename[..64].All(Uri.IsHexDigit)&&filename.EndsWith(".png",StringComparison.Ordinal);
    /// <summary>
    /// Checks the executable name and source label first. The content must then pass as either a
    /// valid text or a valid image capture.
    /// </summary>
    public static void Validate(CapturedItem item){if(item.SourceExecutable!=null&&!IsValidExecutableName(item.SourceExecutable))throw new InvalidDataException("Invalid source executable.");if(item.Source!=null&&!IsValidSource(item.Source))throw new InvalidDataException("Invalid capture source.");if(IsValidText(item))return;if(IsValidImage(item))return;throw new InvalidDataException("Unsupported or oversized capture.");}
    /// <summary>
    /// A name with any directory part is rejected, because GetFileName would then differ from it.
    /// </summary>
    private static bool IsValidExecutableName(string executable){if(string.IsNullOrWhiteSpace(executable))return false;if(executable.Length>MaxExecutableNameLength)return false;return Path.GetFileName(executable)==executable;}
    private static bool IsValidSource(string source){if(string.IsNullOrWhiteSpace(source))return false;return source.Length<=MaxSourceLength;}
    /// <summary>
    /// The size limit is measured in UTF-16 bytes, two per char, so "abc" counts as 6 bytes.
    /// </summary>
    private static bool IsValidText(CapturedItem item) => item.Kind==CapturedItem.TextKind&&item.Png==null&&!string.IsNullOrWhiteSpace(item.Text)&&Encoding.Unicode.GetByteCount(item.Text)<=CapturedItem.MaxTextBytes;
    /// <summary>
    /// Only the PNG's length is checked: it must be non-empty and no larger than MaxImageBytes.
    /// </summary>
    private static bool IsValidImage(CapturedItem item) => item.Kind==CapturedItem.ImageKind&&item.Text==null&&item.Png is { Length: > 0 and <=CapturedItem.MaxImageBytes };
    /// <summary>
    /// Stores the content hash rather than the id, so Read still flags the content after the item
    /// is deleted and recorded again.
    /// </summary>
    public void IgnoreSuggestion(long id)=>Execute("INSERT OR IGNORE INTO ignored_suggestions SELECT content_hash FROM history_items WHERE id=$id",id,0);
    /// <summary>
    /// Each call adds one to the id's count. PruneBatch skips the id until every lease returned for
    /// it has been disposed.
    /// </summary>
    public IDisposable Protect(long id){lock(gate)protectedItems[id]=protectedItems.GetValueOrDefault(id)+1;return new ItemLease(this,id);}
    /// <summary>
    /// A null normalized name clears the custom name. Updating anything other than exactly one row
    /// throws.
    /// </summary>
    public void Rename(long id,string? name){var normalized=EntryName.Normalize(name);lock(gate){using var db=Open();using var command=db.CreateCommand();command.CommandText="UPDATE history_items SET custom_name=$name WHERE id=$id";command.Parameters.AddWithValue("$name",(object?)normalized??DBNull.Value);command.Parameters.AddWithValue("$id",id);if(command.ExecuteNonQuery()!=1)throw new IOException("Record no longer exists.");}}
    /// <summary>
    /// Succeeds only for an image row whose current hex hash equals contentVersion, as returned by
    /// Read. It returns false if the item is gone or its content changed. The text limit here is
    /// counted in UTF-8 bytes.
    /// </summary>
    public bool SaveOcr(long id,string contentVersion,string text){if(string.IsNullOrWhiteSpace(text)||Encoding.UTF8.GetByteCount(text)>CapturedItem.MaxTextBytes)throw new ArgumentException("Invalid OCR text size.");lock(gate){using var db=Open();using var command=db.CreateCommand();command.CommandText="""
UPDATE history_items SET ocr_text=$text,ocr_content_hash=content_hash
WHERE id=$id AND kind='image' AND hex(content_hash)=$version
""";command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$version",contentVersion);command.Parameters.AddWithValue("$text",text);return command.ExecuteNonQuery()==1;}}
    /// <summary>
    /// Interlocked.Exchange makes a second Dispose a no-op. When the count reaches zero the id is
    /// removed, so the dictionary keys list only protected items.
    /// </summary>
    private sealed class ItemLease(HistoryStore owner,long id):IDisposable{long itemId=id;HistoryStore? store=owner;public void Dispose(){var current=Interlocked.Exchange(ref store,null);if(current==null)return;lock(current.gate){var value=current.protectedItems[itemId]-1;if(value==0)current.protectedItems.Remove(itemId);else current.protectedItems[itemId]=value;}}}
}
