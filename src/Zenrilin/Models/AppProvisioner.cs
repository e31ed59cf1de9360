using Microsoft.Extensions.Logging;
using Zenrilin.Storage;

namespace Zenrilin.Models;

/// <summary>
/// Makes an app for a user and fills it with the artifacts of another app, as the demo app is made.
/// </summary>
public class AppProvisioner(IStorage storage, ILogger logger)
{
    /// <summary>
    /// A new app owned by the user; answers its id.
    /// </summary>
    public async Task<string> ProvisionApp(string name, string description, string userEmail)
    {
        UserProfileEntity? profile = null;
        try
        {
            profile = await storage.GetUserProfileByEmail(userEmail);
        }
        catch (ItemNotFoundException)
        {
        }

        var owner = new AuthorizationEntity
        {
            AppName = name,
            Description = description,
            EmailOrDomain = userEmail,
            UserName = profile?.FullName ?? userEmail,
            UserId = profile?.Id,
            UserRoles = Roles.Owner
        };
        string appId = await storage.CreateApp(owner);
        logger.LogInformation("[{Operation}] made app {AppId} for {UserEmail}", nameof(ProvisionApp), appId, userEmail);
        return appId;
    }

    /// <summary>
    /// Copies the source app's queries, forms, sheets, reports, dashboards and semantic layers;
    /// dashboards only for the reports product, forms and sheets only for the other.
    /// </summary>
    public async Task CopyArtifacts(string sourceAppId, string targetAppId, bool isReportr)
    {
        foreach (var query in await storage.GetQueries(sourceAppId))
            await storage.CreateQuery(targetAppId, await storage.GetQuery(sourceAppId, query.QueryName));
        foreach (var report in await storage.GetReports(sourceAppId))
            await storage.CreateReport(targetAppId, await storage.GetReport(sourceAppId, report.ReportName));
        foreach (var layer in await storage.GetSemanticLayers(sourceAppId))
            await storage.CreateSemanticLayer(targetAppId, await storage.GetSemanticLayer(sourceAppId, layer.SemanticLayerName));

        if (isReportr)
        {
            foreach (var dashboard in await storage.GetDashboards(sourceAppId))
                await storage.CreateDashboard(targetAppId, await storage.GetDashboard(sourceAppId, dashboard.DashboardName));
            return;
        }
        foreach (var form in await storage.GetForms(sourceAppId))
            await storage.CreateForm(targetAppId, await storage.GetForm(sourceAppId, form.FormName));
        foreach (var sheet in await storage.GetSheets(sourceAppId))
            await storage.CreateSheet(targetAppId, await storage.GetSheet(sourceAppId, sheet.SheetName, null), null);
    }
}
