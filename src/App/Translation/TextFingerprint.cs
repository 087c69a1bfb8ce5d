/*
 * Hashes the trimmed text (null counts as empty) to uppercase hex SHA-256, so outer whitespace
 * never changes the fingerprint.
 */
using System.Security.Cryptography;
using System.Text;

namespace App.Translation;

internal static class TextFingerprint
{
    public static string ComputeHash(string? value)
    {
        var input = (value ?? string.Empty).Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
