using System.Security.Cryptography;
using System.Text;

namespace Zenrilin.Models;

/// <summary>
/// A price of the catalog: its Paddle price id, the product and billing cycle a subscription to
/// it records, and what it costs a user.
/// </summary>
public class PriceInfo
{
    public string PriceId { get; set; } = null!;
    public string Product { get; set; } = null!;
    public string BillingCycle { get; set; } = null!;
    public decimal UnitPrice { get; set; }
    public string Currency { get; set; } = null!;
}

/// <summary>
/// The prices the Paddle checkout offers, by the price ids of the Paddle catalog.
/// </summary>
public static class PaddleCatalog
{
    private static readonly List<PriceInfo> Prices =
    [
        new PriceInfo { PriceId = "pri_zenrilin_team_monthly", Product = "Team", BillingCycle = "monthly", UnitPrice = 12m, Currency = "USD" },
        new PriceInfo { PriceId = "pri_zenrilin_team_yearly", Product = "Team", BillingCycle = "yearly", UnitPrice = 120m, Currency = "USD" },
    ];

    public static List<PriceInfo> GetPriceList() => Prices;

    /// <summary>
    /// Throws ArgumentException for a price the catalog does not hold.
    /// </summary>
    public static PriceInfo GetByPriceId(string priceId) =>
        Prices.FirstOrDefault(p => p.PriceId == (priceId ?? throw new ArgumentNullException(nameof(priceId))))
        ?? throw new ArgumentException($"Unknown price \"{priceId}\".", nameof(priceId));
}

/// <summary>
/// A message for the user, as the billing routes answer it.
/// </summary>
public class MessageResult<T>(T message)
{
    public T Message { get; } = message;
}

/// <summary>
/// Paddle signs each webhook: the Paddle-Signature header is "ts=…;h1=…", h1 being the HMAC-SHA256
/// of "{ts}:{body}" with the notification's secret (ZENRILIN_PADDLE_WEBHOOK_SECRET), in hex.
/// </summary>
public static class PaddleSignature
{
    public static bool IsValid(string? header, string body)
    {
        string? secret = ApplicationSettings.PaddleWebhookSecret;
        if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(secret))
            return false;
        var parts = header.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToList();
        string? ts = parts.FirstOrDefault(p => p[0] == "ts")?[1];
        if (ts == null)
            return false;
        byte[] expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{ts}:{body}"));
        return parts.Where(p => p[0] == "h1").Any(p =>
        {
            try { return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(p[1])); }
            catch (FormatException) { return false; }
        });
    }
}

/// <summary>
/// This server as the site's owners see it, for support.
/// </summary>
public class SystemInfo
{
    public Dictionary<string, string> GetFormattedSystemInfo() => new()
    {
        ["Build"] = BuildNumber.Value.ToString(),
        ["Operating system"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        ["Architecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
        [".NET"] = Environment.Version.ToString(),
        ["Processors"] = Environment.ProcessorCount.ToString(),
        ["Container"] = ApplicationSettings.RunningInContainer.ToString(),
        ["Data folder"] = ApplicationSettings.HostDataFolder ?? "",
        ["Culture"] = System.Globalization.CultureInfo.CurrentCulture.Name,
    };
}
