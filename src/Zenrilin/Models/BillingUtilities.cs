using System.Globalization;
using Microsoft.Extensions.Logging;
using Zenrilin.Storage;

namespace Zenrilin.Models;

/// <summary>
/// The licence check made at sign-in: a user is licensed while an org they belong to has a paid
/// subscription whose billing period has not ended. Without an org, a subscription or the hosted
/// storage that keeps them, the answer is not licensed.
/// </summary>
public static class BillingUtilities
{
    private static readonly string[] PaidStatuses = ["active", "cancelpending"];

    public static async Task<bool> IsUserLicensed(IStorage storage, string email, ILogger logger)
    {
        if (storage is not Storage hostedStorage)
            return false;

        try
        {
            string orgId = await hostedStorage.GetOrgIdForUser(email);
            var subscriptions = await hostedStorage.GetOrgSubscriptions(orgId);
            return subscriptions.Any(s => PaidStatuses.Contains(s.Status)
                && DateTimeOffset.TryParse(s.EndDate, CultureInfo.InvariantCulture, out var endDate)
                && endDate > DateTimeOffset.UtcNow);
        }
        catch (ItemNotFoundException)
        {
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(IsUserLicensed), email);
            return false;
        }
    }
}
