/*
 * Shared size, length and timing bounds; Decrypt rejects any sealed payload whose ciphertext
 * exceeds MaxPayloadBytes, which is 8 MiB (8 × 1,048,576 bytes).
 */
namespace LorlaVel.Core.Security;

public static class VaultLimits
{
    public const int MaxTitleCharacters = 512;
    public const int MaxValueCharacters = 1_048_576;
    public const int MaxNoteCharacters = 16_384;
    public const int MinPasswordCharacters = 12;
    public const int MaxPasswordCharacters = 1024;
    public const int MaxPayloadBytes = 8_388_608;
    public static readonly TimeSpan IdleLockTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ClipboardClearDelay = TimeSpan.FromSeconds(30);
}
