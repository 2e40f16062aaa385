/*
 * Checks and trims an entry name: any line or paragraph break throws, more than 80 text elements
 * after trimming throws, and a name left empty becomes null.
 */
using System.Globalization;

namespace LorlaVel.Core.Policies;

public static class EntryName
{
    public const int MaximumCharacters = 80;

    public static string? Normalize(string value)
    {
        if (value.Contains('\r') || value.Contains('\n') || value.Contains('\u2028') || value.Contains('\u2029'))
            throw new ArgumentException("Name must be a single line.");
        var normalized = value.Trim();
        // This counts user-perceived characters, not UTF-16 chars.
        if (new StringInfo(normalized).LengthInTextElements > MaximumCharacters)
            throw new ArgumentException("Name is too long.");
        return normalized.Length == 0 ? null : normalized;
    }
}
