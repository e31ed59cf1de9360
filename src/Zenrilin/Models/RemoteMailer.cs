using Newtonsoft.Json;

namespace Zenrilin.Models;

/// <summary>
/// Mail from a site with no mail service of its own (self-hosted), sent on by the hosted service.
/// </summary>
public static class RemoteMailer
{
    public static async Task EmailSupport(string userEmail, string message)
    {
        string url = $"{ApplicationSettings.HostingServiceUrl}/api/hosts/v1/{ApplicationSettings.SelfHostingHostId}/mail/EmailSupport?userEmail={Uri.EscapeDataString(userEmail)}";
        var headers = new Dictionary<string, string> { ["Authorization"] = ApplicationSettings.SelfHostingApiKey };
        await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, JsonConvert.SerializeObject(message), headers);
    }
}
