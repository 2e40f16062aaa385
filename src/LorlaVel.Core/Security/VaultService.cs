/*
 * Keeps a password-protected vault of private entries in tables of the history database.
 * VaultService holds the unwrapped key in memory and runs every operation under one lock, while
 * VaultStore only moves rows and metadata. Create or Unlock must succeed before Read, Save,
 * ChangePassword or Delete, which throw VaultStateException while locked. Each entry is serialized
 * to JSON, encrypted with the key under a context string built from its id, and stored as nonce,
 * ciphertext and tag; Read reverses this. Failed unlocks add a growing delay, and LockIfIdle wipes
 * the key after inactivity.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorlaVel.Core.Security;
public sealed record VaultItem(string Id, string Title, string Value, string Note, long[] Uses);
public sealed class VaultStateException : InvalidOperationException { public VaultStateException(string message)
        : base(message) { } }
public sealed class VaultService : IDisposable
{
    /// <summary>
    /// The failure counter stops at this value. With the 60-second cap, the seventh failure would
    /// give 2^6 = 64 seconds and is cut to 60.
    /// </summary>
    private const int MaxUnlockFailures = 7;
    private const int MaxUnlockDelaySeconds = 60;
    private readonly VaultStore store;
    private readonly TimeProvider timeProvider;
    private readonly object gate = new();
    /// <summary>
    /// Unwrapped vault key; it is non-null exactly while unlocked and is zeroed by Lock before
    /// being dropped.
    /// </summary>
    private byte[]? key;
    private int failures;
    /// <summary>
    /// Earliest time another unlock attempt is accepted; the default value means no throttle is in
    /// place.
    /// </summary>
    private DateTimeOffset nextAttempt;
    /// <summary>
    /// Time of the last Touch; LockIfIdle measures idle time from here.
    /// </summary>
    private DateTimeOffset lastActivity;

    public VaultService(Data.HistoryStore database, TimeProvider? timeProvider = null)
    {
        // Constructing the store runs its CREATE TABLE IF NOT EXISTS batch, so both vault tables
        // exist before any other call.
        store = new(database);
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }
    public bool IsUnlocked { get { lock (gate) return key != null; } }
    public bool Exists => store.Exists();
    public void Create(string password)
    {
        ValidatePassword(password);
        lock (gate)
        {
            // This check runs inside the lock, so two concurrent Create calls cannot both pass it
            // and try to insert metadata.
            if (store.Exists()) throw new VaultStateException("Vault already exists.");
            // The random key encrypts the entries and the password only wraps it, so
            // ChangePassword never re-encrypts items.
            byte[] created = RandomNumberGenerator.GetBytes(VaultCryptography.KeyBytes);
            try
            {
                store.SaveMetadata(VaultCryptography.WrapKey(password, created), false);
                // Lock zeroes any key already held before the new one replaces it.
                Lock(); key = created; Touch();
            }
            catch { CryptographicOperations.ZeroMemory(created); throw; }
        }
    }
    public void Unlock(string password)
    {
        lock (gate)
        {
            // Locking first means a throttled or wrong-password attempt leaves the vault locked,
            // even if it was open before.
            Lock();
            // The throttle is checked before metadata is read or the password is used.
            if (timeProvider.GetUtcNow() < nextAttempt) throw new VaultStateException("Unlock throttled.");
            var metadata = store.ReadMetadata();
            try
            {
                key = VaultCryptography.UnwrapKey(password, metadata);
                failures = 0; nextAttempt = default; Touch();
            }
            catch (CryptographicException)
            {
                // The delay doubles with each failure: 1, 2, 4, 8, 16 and 32 seconds, then 60 once
                // the counter reaches 7. A success resets it.
                failures = Math.Min(failures + 1, MaxUnlockFailures);
                nextAttempt = timeProvider.GetUtcNow().AddSeconds(
                    Math.Min(MaxUnlockDelaySeconds, Math.Pow(2, failures - 1)));
                // Only CryptographicException counts as a failed attempt; any other error from
                // UnwrapKey propagates without changing the counter.
                throw;
            }
        }
    }
    public void ChangePassword(string password)
    {
        ValidatePassword(password);
        // Only the wrapped key is rewritten, through an UPDATE, so the metadata row must already
        // exist.
        lock (gate) { RequireKey(); store.SaveMetadata(
            VaultCryptography.WrapKey(password, key!), true); Touch(); }
    }
    public IReadOnlyList<VaultItem> Read()
    {
        lock (gate)
        {
            RequireKey();
            List<VaultItem> items = [];
            foreach (var row in store.ReadItems())
            {
                // Decryption uses the same id-based context string that Save used; the decrypted
                // id is then also compared with the row id.
                byte[] json = VaultCryptography.Decrypt(
                    key!, row.Payload, "LorlaVel:item:v1:" + row.Id);
                try
                {
                    var item = JsonSerializer.Deserialize<VaultItem>(json) ??
                        throw new InvalidDataException("Invalid vault payload.");
                    // Deserialization leaves a field null when the JSON omits it, so each field is
                    // checked. A mismatched id or a missing field fails the whole read, not just
                    // this item.
                    if (item.Id != row.Id || !HasAllFields(item))
                        throw new InvalidDataException("Invalid vault payload.");
                    items.Add(item);
                }
                finally { CryptographicOperations.ZeroMemory(json); }
            }
            return items;
        }
    }
    public void Save(VaultItem item, long? moveFromHistory = null)
    {
        // Title needs non-whitespace text and Value must be non-empty; Note may be empty. Each
        // must stay within its VaultLimits maximum.
        if (!IsSavable(item)) throw new InvalidDataException("Invalid private entry.");
        lock (gate)
        {
            RequireKey(); byte[] json = JsonSerializer.SerializeToUtf8Bytes(item);
            try
            {
                // The size is checked on the serialized bytes, so the limit also covers JSON
                // property names and escaping.
                if (json.Length > VaultLimits.MaxPayloadBytes)
                    throw new InvalidDataException("Private entry exceeds the payload limit.");
                var sealedData = VaultCryptography.Encrypt(
                    key!, json, "LorlaVel:item:v1:" + item.Id);
                // When moveFromHistory is given, the store removes that history row in the same
                // transaction as the write.
                store.Save(item.Id, sealedData, moveFromHistory); Touch();
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
    }
    public void Delete(string id)
    { lock (gate) { RequireKey(); store.Delete(id); Touch(); } }
    /// <summary>
    /// Public, so activity outside vault operations can also postpone LockIfIdle.
    /// </summary>
    public void Touch() { lock (gate) lastActivity = timeProvider.GetUtcNow(); }
    /// <summary>
    /// Returns true only when this call locked the vault; it returns false when the vault is
    /// already locked or was recently active.
    /// </summary>
    public bool LockIfIdle()
    { lock (gate)
        { if (key == null || timeProvider.GetUtcNow() - lastActivity <
          VaultLimits.IdleLockTimeout) return false; Lock(); return true; }
    }
    public void Lock()
    { lock (gate) { if (key != null) CryptographicOperations.ZeroMemory(key); key = null; } }
    private void RequireKey()
    { if (key == null) throw new VaultStateException("Vault locked."); }
    private static void ValidatePassword(string password)
    {
        // Length counts UTF-16 code units, not bytes or visible characters.
        if (password.Length < VaultLimits.MinPasswordCharacters || 
            password.Length > VaultLimits.MaxPasswordCharacters)
            throw new InvalidDataException("Password length.");
    }
    private static bool HasAllFields(VaultItem item)
        => item.Title != null && item.Value != null && item.Note != null && item.Uses != null;
    private static bool IsSavable(VaultItem item) 
        => !string.IsNullOrWhiteSpace(item.Title) &&
           !string.IsNullOrEmpty(item.Value) &&
           item.Title.Length <= VaultLimits.MaxTitleCharacters &&
           item.Value.Length <= VaultLimits.MaxValueCharacters &&
           item.Note.Length <= VaultLimits.MaxNoteCharacters;
    /// <summary>
    /// Disposing only locks the vault; the database stays usable.
    /// </summary>
    public void Dispose() => Lock();
}
internal sealed record EncryptedVaultItem(string Id, SealedData Payload);
/// <summary>
/// Opens a new connection from the history database for each call and never sees the key.
/// </summary>
internal sealed class VaultStore
{
    private readonly Data.HistoryStore database;
    internal VaultStore(Data.HistoryStore database)
    {
        this.database = database;
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS vault_meta(
    key TEXT PRIMARY KEY,
    encrypted_or_public_value BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS vault_items(
    item_id TEXT PRIMARY KEY,
    payload_version INTEGER NOT NULL,
    nonce BLOB NOT NULL,
    ciphertext BLOB NOT NULL,
    auth_tag BLOB NOT NULL);
""";
        command.ExecuteNonQuery();
    }
    internal bool Exists()
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // A single metadata row under the fixed key 'key-v1' marks that the vault exists.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM vault_meta WHERE key='key-v1')";
        return Convert.ToInt32(command.ExecuteScalar()) != 0;
    }
    internal VaultMetadata ReadMetadata()
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_or_public_value FROM vault_meta WHERE key='key-v1'";
        // A missing row makes ExecuteScalar return null, which becomes an InvalidDataException
        // instead of a deserialization error.
        return JsonSerializer.Deserialize<VaultMetadata>(command.ExecuteScalar() as byte[]
            ?? throw new InvalidDataException("Missing vault metadata.")) ??
            throw new InvalidDataException("Invalid vault metadata.");
    }
    internal void SaveMetadata(VaultMetadata metadata, bool replace)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = replace
            ? "UPDATE vault_meta SET encrypted_or_public_value=$data WHERE key='key-v1'"
            : "INSERT INTO vault_meta VALUES('key-v1',$data)";
        command.Parameters.AddWithValue(
            "$data", JsonSerializer.SerializeToUtf8Bytes(metadata));
        // Any affected-row count other than one throws; for an UPDATE with no existing row, that
        // count is zero.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException(
            "Vault metadata update failed.");
    }
    internal IReadOnlyList<EncryptedVaultItem> ReadItems()
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT item_id,payload_version,nonce,ciphertext,auth_tag FROM vault_items";
        using var reader = command.ExecuteReader();
        List<EncryptedVaultItem> rows = [];
        while (reader.Read())
        {
            // A row with any payload version other than 1 aborts the whole listing.
            if (reader.GetInt32(1) != 1)
                throw new InvalidDataException("Unsupported vault payload version.");
            var sealedData = new SealedData((byte[])reader[2], (byte[])reader[3], (byte[])reader[4]);
            rows.Add(new(reader.GetString(0), sealedData));
        }
        return rows;
    }
    internal void Save(string id, SealedData payload, long? moveFromHistory)
    {
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This is an upsert: an existing id keeps its row and payload_version while nonce,
        // ciphertext and tag are replaced.
        command.CommandText =
            """
            INSERT INTO vault_items VALUES($id,1,$nonce,$cipher,$tag)
            ON CONFLICT(item_id) DO UPDATE SET nonce=$nonce,ciphertext=$cipher,auth_tag=$tag;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$nonce", payload.Nonce);
        command.Parameters.AddWithValue("$cipher", payload.Ciphertext);
        command.Parameters.AddWithValue("$tag", payload.Tag);
        command.ExecuteNonQuery();
        // The history row must be a text item. If the delete does not remove exactly one row, the
        // throw skips Commit, and disposing the uncommitted transaction rolls back the vault write
        // as well.
        if (moveFromHistory is long historyId)
        {
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText =
                "DELETE FROM history_items WHERE id=$id AND kind='text'";
            delete.Parameters.AddWithValue("$id", historyId);
            if (delete.ExecuteNonQuery() != 1) throw new InvalidDataException("History changed.");
        }
        transaction.Commit();
    }
    internal void Delete(string id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM vault_items WHERE item_id=$id";
        command.Parameters.AddWithValue("$id", id);
        // Deleting an unknown id affects no rows and is not treated as an error.
        command.ExecuteNonQuery();
    }
}
