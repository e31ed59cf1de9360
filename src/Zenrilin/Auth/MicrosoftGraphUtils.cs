/*
 * After a Microsoft sign-in, exchanges the authorization code for a Graph token with the User.Read
 * scope and uses it to copy the user's photo into public blob storage at most once a week. It then
 * records the user's name and email.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Auth
{
    public class MicrosoftGraphUtils
    {
        public static async Task AcquireAndStoreUserInfo(
            Zenrilin.Models.IArtifactStorage artifactStorage,
            string userId,
            string userObjectId,
            string name,
            string email,
            AadAuthConfig aadAuthConfig,
            IConfiguration configuration,
            Uri requestUri,
            string code,
            string aadApplicationId, string aadApplicationSecret)
        {
            string scopes = "https://graph.microsoft.com/User.Read";

            // When the exchange returns null, the photo step is skipped but the user info is still
            // updated.
            var result = await AadAuth.ExchangeAuthorizationCodeForTokens(aadAuthConfig, configuration, requestUri, code, scopes, aadApplicationId, aadApplicationSecret);
            if (result != null)
            {
                var accessToken = result.access_token;
                await FetchAndStoreProfilePic(userId, accessToken);
            }

            await artifactStorage.UpdateUserInfo(email, name, userId);
        }

        /// <summary>
        /// Uses the same weekly rule and the same "cache" container and userId blob name as the
        /// Google picture path, so both sign-in paths share one picture per user.
        /// </summary>
        public static async Task FetchAndStoreProfilePic(string userId, string graphAccessToken)
        {
            var lastModified = await AzureBlobStorage.GetPublicStorage().GetLastModified("cache", userId);
            if (lastModified == null || (DateTimeOffset.UtcNow - lastModified.Value).TotalDays > 7) // fetch every 7 days
            {
                try
                {
                    // The $value segment asks Graph for the photo's binary content rather than its
                    // metadata.
                    var fetchedData = await AjaxUtils.AjaxGetBytes(ApplicationSettings.MicrosoftGraphUrl + "/v1.0/me/photo/$value", graphAccessToken);
                    await AzureBlobStorage.GetPublicStorage().UploadFile("cache", userId, new BinaryData(fetchedData.Data), fetchedData.ContentType);
                }
                catch (Exception ex)
                {
                    // Any failure of the Graph call or the upload is traced and ignored, so
                    // AcquireAndStoreUserInfo goes on to update the user info.
                    Trace.WriteLine(ex.Message);
                }
            }
        }
    }
}
