/*
 * Runs VaultService over a real HistoryStore in a temporary folder, with ManualTime so throttling
 * and idle locking advance by moving the clock instead of waiting. The tests follow create, save,
 * lock and unlock sequences. A second service over the same store shows that saved entries persist
 * and need the password again. One test shows moving a history entry into the vault removes it
 * from history.
 */
using System.Security.Cryptography;
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;

namespace LorlaVel.Core.Tests;

public sealed class VaultServiceTests : IDisposable
{
    /// <summary>
    /// At 21 characters this password clears the 12-character minimum.
    /// </summary>
    private const string Password = "correct horse battery";
    private readonly TempFolder folder = new();
    private readonly ManualTime time = new();
    private readonly HistoryStore store;
    private readonly VaultService vault;

    public VaultServiceTests()
    {
        store = new HistoryStore(folder.Path);
        vault = new VaultService(store, time);
    }

    public void Dispose() => folder.Dispose();

    private static VaultItem Entry(string id, string value) => new(id, "Title " + id, value, "", []);

    [Fact]
    public void ACreatedVaultSavesReadsAndDeletesEntriesAcrossUnlocks()
    {
        Assert.False(vault.Exists);
        vault.Create(Password);
        vault.Save(Entry("a", "secret"));
        vault.Save(Entry("b", "other"));
        // Saving with an existing id replaces that entry, so "a" ends up as "changed".
        vault.Save(Entry("a", "changed"));
        vault.Delete("b");
        vault.Lock();

        Assert.True(vault.Exists);
        // Reading while locked is refused.
        Assert.Throws<VaultStateException>(() => vault.Read());
        // A new service over the same store must unlock before it can read, which proves the
        // entries were persisted.
        var reopened = new VaultService(store, time);
        reopened.Unlock(Password);

        var entry = Assert.Single(reopened.Read());
        Assert.Equal(("a", "changed"), (entry.Id, entry.Value));
        // Creating again fails once a vault exists, even through the original instance.
        Assert.Throws<VaultStateException>(() => vault.Create(Password));
        // An entry with an empty value is rejected.
        Assert.Throws<InvalidDataException>(() => reopened.Save(Entry("c", "")));
    }

    [Fact]
    public void AWrongPasswordThrottlesTheNextTry()
    {
        vault.Create(Password);
        vault.Lock();

        Assert.ThrowsAny<CryptographicException>(() => vault.Unlock("wrong password!"));
        // Right after a failed try even the correct password is refused with a state error, and
        // the vault stays locked.
        Assert.Throws<VaultStateException>(() => vault.Unlock(Password));
        Assert.False(vault.IsUnlocked);

        // Advancing the manual clock one second is enough to lift the throttle.
        time.Now += TimeSpan.FromSeconds(1);
        vault.Unlock(Password);
        Assert.True(vault.IsUnlocked);
    }

    [Fact]
    public void MovingATextEntryRemovesItFromHistoryInTheSameSave()
    {
        var text = store.Record(new CapturedItem(CapturedItem.TextKind, "token", null), 1_000);
        var image = store.Record(new CapturedItem(CapturedItem.ImageKind, null, [1]), 1_000);
        vault.Create(Password);

        // The second argument is a history id. A text entry with that id leaves history as part of
        // this save.
        vault.Save(Entry("moved", "token"), text.Id);

        Assert.DoesNotContain(store.Read(), item => item.Id == text.Id);
        // An image history entry cannot be moved, so the vault still holds only "moved".
        Assert.Throws<InvalidDataException>(() => vault.Save(Entry("image", "x"), image.Id));
        Assert.Equal(["moved"], vault.Read().Select(item => item.Id));
    }

    [Fact]
    public void AChangedPasswordReplacesTheOldOne()
    {
        vault.Create(Password);
        vault.Save(Entry("a", "secret"));
        vault.ChangePassword("another long password");
        vault.Lock();

        Assert.ThrowsAny<CryptographicException>(() => vault.Unlock(Password));
        // The failed attempt with the old password throttles, so the clock moves on before the new
        // password is tried.
        time.Now += TimeSpan.FromSeconds(1);
        vault.Unlock("another long password");
        Assert.Equal("secret", Assert.Single(vault.Read()).Value);
    }

    [Fact]
    public void TheVaultLocksAfterBeingIdle()
    {
        vault.Create(Password);
        // One second short of the timeout the vault stays unlocked, and LockIfIdle reports false.
        time.Now += VaultLimits.IdleLockTimeout - TimeSpan.FromSeconds(1);
        Assert.False(vault.LockIfIdle());
        // Touch restarts the idle period, so a full timeout must pass again before the next check
        // locks.
        vault.Touch();
        time.Now += VaultLimits.IdleLockTimeout;

        Assert.True(vault.LockIfIdle());
        Assert.False(vault.IsUnlocked);
    }

    [Fact]
    public void PasswordsMustHaveTwelveToOneThousandTwentyFourCharacters()
    {
        // 11 and 1025 characters are both rejected without creating a vault.
        Assert.Throws<InvalidDataException>(() => vault.Create(new string('p', 11)));
        Assert.Throws<InvalidDataException>(() => vault.Create(new string('p', 1025)));
        Assert.False(vault.Exists);
        vault.Create(new string('p', 12));
        // ChangePassword applies the same length rule.
        Assert.Throws<InvalidDataException>(() => vault.ChangePassword("short"));
    }
}
