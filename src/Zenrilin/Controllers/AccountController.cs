namespace Zenrilin.Controllers
{
    using Auth;
    using Models;
    using Attributes;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.Extensions.Caching.Distributed;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.AspNetCore.Http.Extensions;

    /// <summary>
    /// Handles sign-in and sign-out operations
    /// </summary>
    [Route("[controller]")]
    public class AccountController : Controller
    {
        private readonly System.IServiceProvider serviceProvider;
        private readonly IDistributedCache cache;
        private readonly IStorage storage;
        private readonly ILogger<AccountController> logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceProvider">The service provider</param>
        /// <param name="cache">The distributed cache implementation</param>
        /// <param name="storage">The data storage abstraction for storing user profile data and user licenses</param>
        /// <param name="logger">The application logger</param>
        public AccountController(
            System.IServiceProvider serviceProvider,
            IDistributedCache cache,
            IStorage storage,
            ILogger<AccountController> logger)
        {
            this.serviceProvider = serviceProvider;
            this.cache = cache;
            this.storage = storage;
            this.logger = logger;
        }


        /// <summary>
        /// Redirects to Microsoft OAuth or GOOGLE authorize endpoint to initiate a user sign-in request
        /// </summary>
        /// <param name="provider">The authentication provider (Google or Microsoft)</param>
        /// <param name="referrer">The referrer page</param>
        /// <returns>A task that completes when the response has been written</returns>
        [AllowAnonymous]
        [HttpGet("[action]")]
        [ClientLibHidden]
        public async Task Signin(
            string provider, 
            string referrer)
        {
            // A missing or unknown provider falls back to Microsoft, so only the two branches
            // below exist.
            if (provider != "Microsoft" && provider != "Google")
            {
                provider = "Microsoft";
            }

            try
            {
                // Always empty, so no state makes a round trip through the identity provider.
                var state = BuildStateString();

                if (provider == "Google")
                {
                    // Keys are fetched and cached before the redirect because Googlecallback only
                    // reads them from the cache.
                    await GoogleAuthConfig.FetchAndCachePublicKeys(this.cache);
                    // The callback URI comes from this request's address. Googlecallback rebuilds
                    // it the same way for the code exchange, and the two must match.
                    var callbackUrl = GoogleAuth.GetCallbackUri(new Uri(this.Request.GetDisplayUrl()));
                    GoogleAuth.RedirectToLogin(this.HttpContext, state, callbackUrl, ApplicationSettings.GoogleClientId);
                    // Returning here keeps the Google path from falling through to the Microsoft
                    // redirect.
                    return;
                }

                // The cache fill must happen here too, since Authcallback calls
                // GetCachedPublicKeys and does no fetch of its own.
                await AadAuthConfig.FetchAndCachePublicKeys(this.cache);
                var aadcallbackUrl = AadAuth.GetCallbackUri(new Uri(this.Request.GetDisplayUrl()));
                AadAuth.RedirectToLogin(this.HttpContext, state, aadcallbackUrl, ApplicationSettings.AadApplicationId);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{Operation}] [{ExceptionMessage}]", nameof(Signin), ex.Message);
                // Rethrown after logging, unlike the callbacks, which catch and render the Error
                // view.
                throw;
            }
        }

        /// <summary>
        /// An endpoint to accept the POST request from Microsoft's authority to validate the JWT token
        /// </summary>
        /// <param name="code">If response_type requested code, this parameter will be present</param>
        /// <param name="id_token">If response_type requested an id_token, this parameter will be present</param>
        /// <param name="session_state">For internal Azure AD use. Ignore this parameter.</param>
        /// <param name="state">If special state (e.g. a return URL) was supplied to the first leg of the auth call, it will be present in this param</param>
        /// <param name="error">If authentication failed, this parameter contains the error number. Use the error_description parameter to get more information.</param>
        /// <param name="error_description">If authentication failed, this parameter contains a textual description of the error. This text can be shown to the user.</param>
        /// <returns>The ActionResult to execute</returns>
        [AllowAnonymous]
        [HttpPost("[action]")]
        [ClientLibHidden]
        public async Task<IActionResult> Authcallback(
            string code, 
            string id_token, 
            string session_state, 
            string state, 
            string error, 
            string error_description)
        {
            try
            {
                if (!string.IsNullOrEmpty(error))
                {
                    // error_description is preferred because it can be shown to the user. The
                    // catch below puts the message in the Error view.
                    throw new ApplicationException(string.IsNullOrEmpty(error_description) ? error : error_description);
                }

                var requestUri = new Uri(this.HttpContext.Request.GetDisplayUrl());

                // Either lookup may return null. The results are passed on as they are.
                var aadAuthConfig = (AadAuthConfig?)this.HttpContext.RequestServices.GetService(typeof(AadAuthConfig));
                var configuration = (Microsoft.Extensions.Configuration.IConfiguration?)this.HttpContext.RequestServices.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration));

                var keys = await AadAuthConfig.GetCachedPublicKeys(this.cache);
                // A null principal means verification failed, and it ends in the Error view.
                var principal = AadAuth.VerifyToken(id_token, keys, this.HttpContext, ApplicationSettings.AadApplicationId);

                if (principal == null)
                {
                    throw new ApplicationException("Token verification failed. Please try again.");
                }

                var claims = principal.Claims.ToArray();
                var nameClaim = claims.FirstOrDefault(c => c.Type == "name");
                var emailClaim = claims.FirstOrDefault(c => c.Type == AadAuth.EmailClaim);
                var objectIdClaim = claims.FirstOrDefault(c => c.Type == AadAuth.ObjectIdClaim);
                var tenantIdClaim = claims.FirstOrDefault(c => c.Type == AadAuth.TenantIdClaim);

                // The email is the key for the user profile and the license lookup, so sign-in
                // cannot go on without it.
                if (emailClaim == null || string.IsNullOrEmpty(emailClaim.Value))
                {
                    throw new ApplicationException("Unable to sign you in because we could not determine your email address. Use another sign in method.");
                }

                // Only an address verified by the tenant is accepted, since it decides which
                // profile and license the user gets.
                if (!AadAuth.IsEmailVerifiedByTenant(principal, emailClaim.Value))
                {
                    this.logger.LogError("[{Operation}] {UserEmail} caused error: {Error}", nameof(Authcallback), emailClaim.Value, AadAuth.UnverifiedEmailMessage);
                    throw new ApplicationException(AadAuth.UnverifiedEmailMessage);
                }

                // A missing name claim becomes an empty string.
                string name = nameClaim?.Value == null ? string.Empty : nameClaim.Value;
                string email = emailClaim.Value;
                // A missing object ID or tenant ID claim throws here and lands in the catch, which
                // shows the Error view.
                string objectId = objectIdClaim.Value;
                string tenantId = tenantIdClaim.Value;
                if (!string.IsNullOrEmpty(state))
                {
                    // ParseStateString has an empty body, so the state is decoded and then
                    // dropped.
                    ParseStateString(Uri.UnescapeDataString(state));
                }

                // Get or create the user record for this AAD login.
                var userProfile = await this.storage.GetOrCreateUserProfile(email, name, UserProfileEntity.IdentityProviderMicrosoft, objectId);

                // The auth code and the app secret go to this call together with the profile Id
                // that the stored details are filed under.
                MicrosoftGraphUtils.AcquireAndStoreUserInfo(
                    this.serviceProvider.GetService<IArtifactStorage>()!,
                    userProfile.Id,
                    objectId,
                    name,
                    email,
                    aadAuthConfig,
                    configuration,
                    requestUri,
                    code,
                    ApplicationSettings.AadApplicationId,
                    ApplicationSettings.AadApplicationSecret);

                // The license state is fixed into the cookie token now. A later license change
                // shows only after the next sign-in.
                var isLicensed = await BillingUtilities.IsUserLicensed(this.storage, email, this.logger);

                // The tenant slot carries the AAD tenant ID. Signout reads this value to pick the
                // sign-out path.
                return this.SendTokenCookie(userProfile.Id, objectId, name, email, isLicensed, tenantId);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{Operation}] (AAD) [{ExceptionMessage}]", nameof(Authcallback), ex.Message);
                // Every exception message above reaches the user through this view, so those
                // messages are worded for users.
                return this.View("Error", new ErrorViewModel { Message = ex.Message });
            }
        }

        /// <summary>
        /// An endpoint to the callback to handle the result of Google's authorization step
        /// </summary>
        /// <param name="state">If special state (e.g. a return URL) was supplied to the first leg of the auth call, it will be present in this param</param>
        /// <param name="code">If response_type requested code, this parameter will be present</param>
        /// <param name="scope">A scope indicator of granted scopes</param>
        /// <param name="error">Error indicator</param>
        /// <returns>The ActionResult to execute</returns>
        [AllowAnonymous]
        [HttpGet("[action]")]
        [ClientLibHidden]
        public async Task<IActionResult> Googlecallback(
            string state, 
            string code, 
            string scope, 
            string error)
        {
            try
            {
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                // The callback URI is rebuilt exactly as in Signin, because the code exchange
                // requires the same redirect address.
                var tokenResultJson = await GoogleAuth.ExchangeGoogleCodeForToken(GoogleAuth.GetCallbackUri(new System.Uri(this.Request.GetDisplayUrl())), code, ApplicationSettings.GoogleClientId, ApplicationSettings.GoogleClientSecret);

                var keys = await GoogleAuthConfig.GetCachedPublicKeys(cache);
                // The keys come from the cache filled in Signin. A null principal is treated as a
                // failed sign-in.
                var principal = GoogleAuth.VerifyTokenResult(this.Request, keys, ApplicationSettings.GoogleClientId, tokenResultJson);
                
                if (principal == null)
                {
                    throw new ApplicationException("Token verification failed. Please try again.");
                }

                var claims = principal.Claims.ToArray();
                var nameClaim = claims.FirstOrDefault(c => c.Type == "name");
                var emailClaim = claims.FirstOrDefault(c => c.Type == GoogleAuth.EmailClaim);
                var nameIdClaim = claims.FirstOrDefault(c => c.Type == GoogleAuth.NameIdClaim);
                var pictureClaim = claims.FirstOrDefault(c => c.Type == "picture");

                if (emailClaim == null || string.IsNullOrEmpty(emailClaim.Value))
                {
                    throw new ApplicationException("Unable to sign you in because we could not determine your email address.");
                }

                string name = nameClaim?.Value == null ? string.Empty : nameClaim.Value;
                string email = emailClaim.Value;
                // A missing name-ID claim throws here and ends in the Error view.
                string nameId = nameIdClaim.Value;
                string? pictureUrl = pictureClaim?.Value;

                if (!string.IsNullOrEmpty(state))
                {
                    // Decoded and then ignored, since ParseStateString does nothing.
                    ParseStateString(Uri.UnescapeDataString(state));
                }

                // Get or create the user record for this Google login.
                var userProfile = await this.storage.GetOrCreateUserProfile(email, name, UserProfileEntity.IdentityProviderGoogle, nameId);

                GoogleUtils.StoreUserInfo(
                    this.serviceProvider.GetService<IArtifactStorage>()!,
                    userProfile.Id,
                    nameId,
                    name,
                    email,
                    pictureUrl);

                var isLicensed = await BillingUtilities.IsUserLicensed(this.storage, email, this.logger);

                // "Google" takes the tenant slot. Signout checks for this exact value to send the
                // user to Google's logout.
                return this.SendTokenCookie(userProfile.Id, nameId, name, email, isLicensed, "Google");
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{Operation}] [{ExceptionMessage}]", nameof(Googlecallback), ex.Message);
                return this.View("Error", new ErrorViewModel { Message = ex.Message });
            }
        }

        /// <summary>
        /// Wraps the user token and profile data in a token and stores it in a HTTP-only cookie
        /// </summary>
        /// <param name="userId">The user ID for the user being logged in</param>
        /// <param name="userObjectId">The object ID associated with the user (the object ID in whichever tenant the user is registered in)</param>
        /// <param name="userFullName">The user's full name</param>
        /// <param name="userEmail">The user's email address</param>
        /// <param name="licensed">Whether the user is paid up or not</param>
        /// <param name="tenantId">The ID of the tenant where the user is defined</param>
        /// <returns>An action result to execute</returns>
        ActionResult SendTokenCookie(
            string userId,
            string userObjectId,
            string userFullName,
            string userEmail,
            bool licensed,
            string tenantId)
        {
            // Logged under Signin's name for both providers.
            this.logger.LogInformation("[{Operation}] {UserEmail} [{FullName}] has signed in", nameof(Signin), userEmail, userFullName); 
            
            // The cookie token is signed with the app's own TokenSecret, not with anything from
            // the provider.
            var tokenGenerator = new TokenGenerator(ApplicationSettings.TokenSecret!);
            var tokenPayload = new TokenPayload(userId, userObjectId, userFullName, userEmail, licensed, tenantId);
            tokenPayload.SetTokenCookie(this.HttpContext, tokenGenerator);
            // The LoginResult page needs inline script, so the policy header is set for this
            // response.
            this.AllowInlineScript();
            return View("LoginResult", LoginResultViewModel.FromResult(new { source = AppConstants.EventSourceIdentifier, success = true }));
        }

        void AllowInlineScript()
        {
            // This replaces any Content-Security-Policy already on the response, and only
            // script-src is set.
            this.HttpContext.Response.Headers["Content-Security-Policy"] = "script-src 'unsafe-inline'";
        }
        
        /// <summary>
        /// No support for state parameters.
        /// </summary>
        /// <returns>An empty string</returns>
        static string BuildStateString()
        {
            return string.Empty;
        }

        /// <summary>
        /// No support for state parameters.
        /// </summary>
        /// <param name="state">The state, in base-64 encoding</param>
        static void ParseStateString(string state)
        {
        }


        /// <summary>
        /// Clears the identity token cookie
        /// </summary>
        [ClientLibHidden]
        [AllowAnonymous]
        [HttpGet("[action]")]
        public void Signout()
        {
            // read the cookie value before clearing the logged in info
            string? token = TokenPayload.GetTokenFromCookie(this.HttpContext);

            // With no cookie there is no session to end, so the user goes home.
            if (string.IsNullOrEmpty(token))
            {
                // might as well just redirect to home as the client browser only
                // shows soemthing to the user when the app outright fails
                this.HttpContext.Response.Redirect("/");
                return;
            }
            
            // The cookie is removed before the token is validated, so even a token that fails
            // validation leaves the browser signed out.
            TokenPayload.RemoveTokenCookie(this.HttpContext);

            var tokenGenerator = new TokenGenerator(ApplicationSettings.TokenSecret!);
            if (TokenPayload.GetPayloadFromToken(token, tokenGenerator, out var tokenPayload, out var issuedOnUtc, out var expireOnUtc))
            {
                // TenantId doubles as a provider marker. "Email" and "Google" are fixed values,
                // and anything else is taken as an AAD tenant ID. "Email" sign-ins have no
                // external session to end.
                if (tokenPayload.TenantId == "Email")
                {
                    this.HttpContext.Response.Redirect("/goodbye");
                    return;
                }

                if (tokenPayload.TenantId == "Google")
                {
                    GoogleAuth.RedirectToLogout(this.HttpContext);
                    return;
                }

                if (ApplicationSettings.IsSelfHosted)
                {
                    // a self-hosted site redirects to the hosting server, which acts as a branded redirect
                    // (because AAD can only redirect to a given domain, the way it is set up).
                    // The hosting server then signs the user out of AAD.
                    var redirectUrl= ApplicationSettings.HostingServiceUrl + "/account/SignoutFromAAD?tenantId=" + tokenPayload.TenantId;
                    this.HttpContext.Response.Redirect(redirectUrl);
                    return;
                }

                // however, in the normal (non-self-hosting) situation, since the hosting server is the only address, we can just
                // remove the cookie and then redirect to AAD can ask it to redirect us back
                AadAuth.RedirectToLogout(this.HttpContext, tokenPayload.TenantId!, ApplicationSettings.AadApplicationId);
                return;
            }

            // The token was present but unreadable. The cookie is already gone.
            this.HttpContext.Response.Redirect("/");
        }

        /// <summary>
        /// This method is used by AAD after the cookie has been removed and expired. This is the logged-out home page URL
        /// that is configured in the Azure app.
        /// </summary>
        /// <param name="tenantId">The AAD tenant ID to sign the user out of</param>
        [ClientLibHidden]
        [AllowAnonymous]
        [HttpGet("[action]")]
        public void SignoutFromAAD(string tenantId)
        {
            // The tenantId arrives in the query string, set by the self-hosted redirect in
            // Signout.
            AadAuth.RedirectToLogout(this.HttpContext, tenantId, ApplicationSettings.AadApplicationId);
        }

        /// <summary>
        /// Action to handle Microsoft's request to return to the application after MS AD logout
        /// </summary>
        /// <returns>A redirect result</returns>
        [ClientLibHidden]
        [AllowAnonymous]
        [HttpGet("[action]")]
        public IActionResult LogoutCallback()
        {
            // Goes to the index action of the goodbye controller.
            return this.RedirectToAction("index", "goodbye");
        }
    }
}
