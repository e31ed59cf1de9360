namespace Zenrilin.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    using Auth;
    using Models;
    using Attributes;

    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Caching.Distributed;
    using Microsoft.AspNetCore.Http.Extensions;

    /// <summary>
    /// Handles sign-in and sign-out operations
    /// </summary>
    [Route("[controller]")]
    public class AccountselfController : Controller
    {
        private readonly IDistributedCache cache;
        private readonly ILogger<AccountselfController> logger;
        
        /// <summary>
        /// The cache key under which the host secret JSON is stored in the distributed cache.
        /// </summary>
        private static readonly string HostSecretKey = "HostSecretKey";
        /// <summary>
        /// The allowed gap, in minutes, between a token's issue time and now in either direction.
        /// It also sets the used-token entry to 10 minutes.
        /// </summary>
        private static readonly int ClockSkewMinutes = 5;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cache">The distributed cache implementation</param>
        /// <param name="logger">The application logger</param>
        public AccountselfController(
            IDistributedCache cache,
            ILogger<AccountselfController> logger)
        {
            this.cache = cache;
            this.logger = logger;
        }

        /// <summary>
        /// Redirects to ZenteTia to obtain an authentication token
        /// </summary>
        /// <param name="provider">The authentication provider (Google or Microsoft)</param>
        /// <param name="referrer">The referrer page</param>
        /// <returns>A task that completes when the response has been written</returns>
        [AllowAnonymous]
        [HttpGet("[action]")]
        [ClientLibHidden]
        public async Task Signin(string provider, string referrer)
        {
            if (provider != "Microsoft" && provider != "Google")
            {
                provider = "Microsoft";
            }

            try
            {
                // The scheme is forced to https when the request or the referrer uses https.
                // This probably comes down to how the reverse proxies are usually configured.
                var uri = new Uri(this.HttpContext.Request.GetDisplayUrl());
                bool https;
                if (uri.ToString().StartsWith("https:"))
                {
                    https = true;
                }
                else
                {
                    https = referrer != null && referrer.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase);
                }

                // Keeps the scheme, host and port, and drops the path and query.
                var requestAuthority = uri.GetLeftPart(System.UriPartial.Authority);
                if (https)
                {
                    requestAuthority = requestAuthority.Replace("http://", "https://");
                }

                // This must match this controller's route and its Authcallback action, because the
                // hosting server sends the token here.
                var tokenUrl = requestAuthority + "/accountself/Authcallback";
                var tokenUrlEscaped = Uri.EscapeDataString(tokenUrl);

                // The HMAC covers the unescaped URL while the escaped form goes in the query. The
                // server can recompute the HMAC with the secret named by secretId.
                var hostSecret = await this.EnsureHostSecret();
                var hmacValue = Uri.EscapeDataString(AuthUtils.ComputeHash(tokenUrl, hostSecret.Key));
                var productId = ApplicationSettings.IsReportr ? AppConstants.ReportrProductId : AppConstants.VisualDBProductId;
                var hostingServer = ApplicationSettings.HostingServiceUrl;
                
                var signinUri =
    $"{hostingServer}/hosting/account/signin" +
                    $"?provider={provider}&secretId={hostSecret.Id}&tokenUrl={tokenUrlEscaped}&hmac={hmacValue}&productId={productId}";
                this.HttpContext.Response.Redirect(signinUri);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{Operation}] Error processing request", nameof(Signin));
                throw;
            }
        }

        /// <summary>
        /// An endpoint to accept the GET request from the hosting server carrying the authentication token
        /// </summary>
        /// <param name="id_token">If response_type requested an id_token, this parameter will be present</param>
        /// <param name="state">If special state (e.g. a return URL) was supplied to the first leg of the auth call, it will be present in this param</param>
        /// <param name="error">If authentication failed, this parameter contains the error number. Use the error_description parameter to get more information.</param>
        /// <param name="error_description">If authentication failed, this parameter contains a textual description of the error. This text can be shown to the user.</param>
        /// <returns>The ActionResult to execute</returns>
        [AllowAnonymous]
        [HttpGet("[action]")]
        [ClientLibHidden]
        public async Task<IActionResult> Authcallback(string id_token, string state, string error, string error_description)
        {
            try
            {
                if (!string.IsNullOrEmpty(error))
                {
                    // The error is shown in LoginResult with success false instead of being
                    // thrown. error_description is passed to the page as it is.
                    var errorFromCloud = error_description;
                    this.AllowInlineScript();
                    return View("LoginResult", LoginResultViewModel.FromResult(new { source = AppConstants.EventSourceIdentifier, success = false, error = errorFromCloud }));
                }

                // The secret is read only from the cache that EnsureHostSecret filled during
                // Signin, and the entry lapses after an hour without access.
                var hostSecret = await this.GetHostSecret();
                var tokenGenerator = new TokenGenerator(hostSecret?.Key);
                var tokenValid = TokenPayload.GetPayloadFromToken(id_token, tokenGenerator, out var tokenPayload, out DateTime issuedOnUtc, out DateTime expireOnUtc);
                if (tokenValid)
                {
                    var nowUtc = DateTime.UtcNow;
                    
                    // because the time for when the token was issued is compared in a somewhat imprecise
                    // way with the user's machine, there could be a problem with signed in because of
                    // subtle time discrepancies. We will allow for a skew of a few minutes.
                    var skew = nowUtc - issuedOnUtc;
                    // skew is now minus the issue time. Issued 3 minutes ago gives 3 and passes.
                    // Issued 6 minutes ago gives 6 and fails. Issued 2 minutes in the future gives
                    // -2 and passes.
                    if (skew.TotalMinutes < -ClockSkewMinutes || skew.TotalMinutes > ClockSkewMinutes)
                    {
                        throw new ApplicationException(
                            $"Login failed because the sign-in request expired. Please check that your server's date and time are correct, then try again.");
                    }
                }

                // Invalid tokens skip the skew test and fail here.
                if (!tokenValid)
                {
                    throw new ApplicationException("Login failed because token could not be verified. Please try again.");
                }

                // the token generated by ZenteTia can be replayed within 5 minutes. This is now prevented because
                // as soon as the token is used once, it is added to our cache and never accepted again. This makes
                // the sign-in process more secure and prevents anyone from accidentally revealing the authentication
                // token in the URL and having it used again by someone else.
                var usedTokenKey = "UsedLoginToken:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id_token)));
                // Any earlier use while the entry lives rejects the token.
                if (await this.cache.GetStringAsync(usedTokenKey) is not null)
                    throw new ApplicationException(
                        "Sign-in could not be completed. Please try signing in again.");

                // The 10-minute lifetime (2 × 5) covers the full span in which the skew check
                // accepts a token: its issue time ±5 minutes.
                await this.cache.SetStringAsync(usedTokenKey, "1",
                    new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2 * ClockSkewMinutes) });
                
                // The payload is re-signed with the app's TokenSecret for the cookie. The host
                // secret only verifies the incoming token.
                var userDataEncoder = new TokenGenerator(ApplicationSettings.TokenSecret!);
                tokenPayload.SetTokenCookie(this.HttpContext, userDataEncoder);
                this.logger.LogInformation("[{Operation}] {UserEmail} has signed in", nameof(Authcallback), tokenPayload.UserEmail);
                this.AllowInlineScript();
                return View("LoginResult", LoginResultViewModel.FromResult(new { source = AppConstants.EventSourceIdentifier, success = true }));
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{Operation}] Error processing request", nameof(Authcallback));
                this.AllowInlineScript();
                // Failures show ex.Message on the LoginResult page, so the messages thrown above
                // are worded for users.
                return View("LoginResult", LoginResultViewModel.FromResult(new { source = AppConstants.EventSourceIdentifier, success = false, error = ex.Message }));
            }
        }
        
        private async Task<HostSecret> EnsureHostSecret()
        {
            var oldSecret = await this.GetHostSecret();
            // With no cached secret, an empty oldSecretId is sent.
            var oldId = oldSecret == null ? string.Empty : oldSecret.Id;
            var hostId = ApplicationSettings.SelfHostingHostId;
            
            var headers = new Dictionary<string, string>()
                              {
                                  ["Authorization"] = ApplicationSettings.SelfHostingApiKey!
                              };

            // This runs on every Signin. The server receives the current secret ID and returns
            // either that one or a new one.
            var newHostSecretJson =
                await AjaxUtils.AjaxGet($"{ApplicationSettings.HostingServiceUrl}/api/hosts/v1/{hostId}/secret/GetSecret?oldSecretId={oldId}", headers);
            var hostSecret = Newtonsoft.Json.JsonConvert.DeserializeObject<HostSecret>(newHostSecretJson);
            // The cache is written only when the ID changed. Otherwise the cached copy is
            // returned.
            if (hostSecret.Id != oldId)
            {
                var hostSecretJson = Newtonsoft.Json.JsonConvert.SerializeObject(hostSecret);
                var options = new DistributedCacheEntryOptions();
                options.SetSlidingExpiration(TimeSpan.FromHours(1));
                this.cache.SetString(HostSecretKey, hostSecretJson, options);
                return hostSecret;
            }

            return oldSecret;
        }

        private async Task<HostSecret> GetHostSecret()
        {
            // Returns null when the entry is missing or has expired.
            string hostSecretJson = await this.cache.GetStringAsync(HostSecretKey);
            if (!string.IsNullOrEmpty(hostSecretJson))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<HostSecret>(hostSecretJson);
            }

            return null;
        }
        
        void AllowInlineScript()
        {
            this.HttpContext.Response.Headers["Content-Security-Policy"] = "script-src 'unsafe-inline'";
        }
    }
}
