/*
 * Supplies a uniquely named scratch directory that is removed on dispose, plus a TimeProvider
 * whose clock the tests set by hand to drive time-dependent code.
 */
using Microsoft.Data.Sqlite;

namespace LorlaVel.Core.Tests;

internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorlavel-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open after use, so the pools are
        // cleared before the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path, true);
    }
}

internal sealed class ManualTime : TimeProvider
{
    /// <summary>
    /// The clock starts at a fixed instant after the Unix epoch and only moves when a test adds to
    /// Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch.AddYears(56);
    public override DateTimeOffset GetUtcNow() => Now;
}
