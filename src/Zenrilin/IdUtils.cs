using System.Security.Cryptography;

namespace Zenrilin;

/// <summary>
/// Random ids of letters and digits: 8 characters for apps and short ids, 10 for attachments and
/// snapshots.
/// </summary>
public static class IdUtils
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    public static string GenerateAppId() => Generate8CharId();

    public static string Generate8CharId() => RandomNumberGenerator.GetString(Alphabet, 8);

    public static string Generate10CharId() => RandomNumberGenerator.GetString(Alphabet, 10);

    public static bool IsValidAppId(string? id) => IsValidId(id, 8);

    public static bool IsValid10CharId(string? id) => IsValidId(id, 10);

    private static bool IsValidId(string? id, int length) => id != null && id.Length == length && id.All(Alphabet.Contains);
}
