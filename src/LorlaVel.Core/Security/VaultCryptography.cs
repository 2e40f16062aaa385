/*
 * Seals a 32-byte key under a password, and seals or opens byte payloads with AES-GCM. WrapKey
 * stretches the password with PBKDF2-SHA256 over a fresh salt and hands the result to Encrypt.
 * UnwrapKey checks the stored envelope, derives the same key from the stored salt and hands it to
 * Decrypt. The context string is passed as associated data, so a payload opens only under the
 * context it was sealed with.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorlaVel.Core.Security;

internal sealed record SealedData(byte[] Nonce, byte[] Ciphertext, byte[] Tag);

internal sealed record VaultMetadata(
    int Version,
    string Kdf,
    int Iterations,
    byte[] Salt,
    SealedData WrappedKey);

internal static class VaultCryptography
{
    /// <summary>
    /// UnwrapKey accepts only envelopes that record exactly this count, so changing it makes
    /// metadata written with the old value unreadable.
    /// </summary>
    private const int Iterations = 600_000;
    private const int EnvelopeVersion = 1;
    private const string KdfName = "PBKDF2-SHA256";
    internal const int KeyBytes = 32;
    private const int SaltBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const string KeyContext = "LorlaVel:DEK:v1";

    internal static VaultMetadata WrapKey(string password, byte[] key)
    {
        // A new salt on each wrap means the same password and key give a different wrapped result
        // every time.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var passwordKey = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeyBytes);

        try
        {
            var wrapped = Encrypt(passwordKey, key, KeyContext);
            return new VaultMetadata(EnvelopeVersion, KdfName, Iterations, salt, wrapped);
        }
        finally
        {
            // The password-derived key is wiped whether encryption succeeded or threw.
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    internal static byte[] UnwrapKey(string password, VaultMetadata metadata)
    {
        // This check runs before PBKDF2, so a foreign or malformed envelope fails without the
        // costly derivation.
        if (!IsSupportedEnvelope(metadata))
        {
            throw new InvalidDataException("Unsupported vault format.");
        }

        var passwordKey = Rfc2898DeriveBytes.Pbkdf2(
            password,
            metadata.Salt,
            metadata.Iterations,
            HashAlgorithmName.SHA256,
            KeyBytes);

        try
        {
            // A wrong password yields a different derived key, so the tag check inside Decrypt
            // throws a CryptographicException that reaches the caller.
            var key = Decrypt(passwordKey, metadata.WrappedKey, KeyContext);
            if (key.Length != KeyBytes)
            {
                CryptographicOperations.ZeroMemory(key);
                throw new InvalidDataException("Invalid key size.");
            }

            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    internal static SealedData Encrypt(byte[] key, byte[] plaintext, string context)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // GCM output has the same length as its input, so an empty plaintext gives an empty
        // ciphertext but still a 16-byte tag.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        var associatedData = Encoding.UTF8.GetBytes(context);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        return new SealedData(nonce, ciphertext, tag);
    }

    internal static byte[] Decrypt(byte[] key, SealedData payload, string context)
    {
        // The shape is checked before allocating, so the plaintext buffer never exceeds
        // MaxPayloadBytes.
        if (!IsWellFormed(payload))
        {
            throw new InvalidDataException("Invalid sealed data.");
        }

        var plaintext = new byte[payload.Ciphertext.Length];
        var associatedData = Encoding.UTF8.GetBytes(context);
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(payload.Nonce, payload.Ciphertext, payload.Tag, plaintext, associatedData);
            return plaintext;
        }
        catch
        {
            // On a tag mismatch the partly written buffer is cleared before the exception is
            // rethrown.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    private static bool IsSupportedEnvelope(VaultMetadata metadata)
    {
        // A null salt makes the ?. comparison false rather than throwing.
        return metadata.Version == EnvelopeVersion
            && metadata.Kdf == KdfName
            && metadata.Iterations == Iterations
            && metadata.Salt?.Length == SaltBytes
            && metadata.WrappedKey is not null;
    }

    private static bool IsWellFormed(SealedData payload)
    {
        return payload.Nonce?.Length == NonceBytes
            && payload.Tag?.Length == TagBytes
            && payload.Ciphertext is not null
            && payload.Ciphertext.Length <= VaultLimits.MaxPayloadBytes;
    }
}
