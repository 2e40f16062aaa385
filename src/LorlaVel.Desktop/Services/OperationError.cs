using System.Security.Cryptography;
using System.Text.Json;
using LorlaVel.Core.Data;
using LorlaVel.Core.Security;
using Microsoft.Data.Sqlite;

namespace LorlaVel.Desktop.Services;

// Recognises the exceptions worth showing the user as an actionable failure,
// so a faulted storage or vault operation is reported rather than thrown.
internal static class OperationError
{
    internal static bool IsStorageFailure(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException
        or SqliteException;

    /// <summary>
    /// Every storage failure is also a vault failure, along with crypto, JSON and vault-state
    /// errors.
    /// </summary>
    internal static bool IsVaultFailure(Exception error) =>
        IsStorageFailure(error)
        || error is CryptographicException or JsonException or VaultStateException;
}
