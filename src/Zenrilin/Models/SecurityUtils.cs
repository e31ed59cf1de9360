using System.Security.Cryptography;
using System.Text;

namespace Zenrilin.Models;

public static class SecurityUtils
{
    /// <summary>
    /// Compares two secrets in time that does not depend on where they differ; null equals
    /// nothing.
    /// </summary>
    public static bool FixedTimeEquals(string? a, string? b)
    {
        if (a == null || b == null)
            return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }
}
