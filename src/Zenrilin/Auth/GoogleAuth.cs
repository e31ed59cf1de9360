/*
 * Implements Google sign-in over OpenID Connect. RedirectToLogin sets a nonce cookie and sends the
 * browser to Google's authorization page, ExchangeGoogleCodeForToken trades the returned code for
 * token JSON, and VerifyTokenResult and VerifyToken check the ID token's algorithm, nonce,
 * signature, lifetime and audience against Google public keys. GoogleAuthConfig finds those keys
 * through the OpenID discovery document and keeps their JSON in a distributed cache for a day.
 * GoogleUtils saves the user's name and email and refreshes their profile picture in blob storage
 * at most once a week.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Zenrilin.Auth
{
    public class GoogleAuth
    {
        /// <summary>
        /// Standard claim type URIs for the subject identifier and the email, for callers that read
        /// claims from the principal VerifyToken returns.
        /// </summary>
        public static readonly string NameIdClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
        public static readonly string EmailClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
        /// <summary>
        /// Tolerance applied to the lifetime check, so a token that expired up to five minutes ago
        /// still validates.
        /// </summary>
        private static readonly TimeSpan ClockSkewTimeSpan = TimeSpan.FromMinutes(5);

        public static void RedirectToLogin(HttpContext httpContext, string state, string redirectUri, string googleClientId)
        {
            var request = httpContext.Request;
            var response = httpContext.Response;

            // The nonce is kept in a cookie and also sent to Google, which puts it in the ID
            // token; VerifyToken later compares the two.
            AuthUtils.SetNonceCookie(request, response, out var nonce);

            // A null or empty state becomes an empty string. Any other state is escaped here, and
            // AddQueryString encodes the values again, so it goes out escaped twice.
            var escapedState = string.IsNullOrEmpty(state) ? string.Empty : Uri.EscapeDataString(state);

            var dictionary = new Dictionary<string, string>
            {
                ["client_id"] = googleClientId,
                ["response_type"] = "code",
                ["scope"] = "openid email profile",
                ["state"] = escapedState,
                ["redirect_uri"] = redirectUri,
                ["nonce"] = nonce,
            };

            var url = QueryHelpers.AddQueryString(ApplicationSettings.GoogleAccountsUrl + "/o/oauth2/v2/auth", dictionary);
            response.Redirect(url);
        }

        /// <summary>
        /// Rebuilds the callback URL from the request's scheme, host and port. The port is set only
        /// when the Host header carried one; otherwise UriBuilder uses the scheme's default port.
        /// </summary>
        private static string ConstructCallbackUri(HttpRequest request)
        {
            var uriBuilder = new UriBuilder()
            {
                Scheme = request.Scheme,
                Host = request.Host.Host
            };

            if (request.Host.Port.HasValue)
            {
                uriBuilder.Port = request.Host.Port.Value;
            }

            uriBuilder.Path = "/account/googlecallback";
            return uriBuilder.Uri.ToString();
 
        }

        /// <summary>
        /// Posts the code to Google's token endpoint as a form body and returns the raw JSON on
        /// success. A non-success status returns null, which VerifyTokenResult turns into an Error
        /// 100 exception.
        /// </summary>
        public static async Task<string> ExchangeGoogleCodeForToken(string callbackUri, string code, string googleClientId, string googleClientSecret)
        {
            Dictionary<string, string> postParameters = new Dictionary<string, string>
            {
                { "code", code },
                { "client_id", googleClientId },
                { "client_secret", googleClientSecret },
                { "grant_type", "authorization_code"},
                { "redirect_uri", callbackUri },
            };

            // AddQueryString on an empty base yields "?code=...&client_id=..."; Substring(1) drops
            // the leading "?" to leave a plain form-encoded body.
            string postData = Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString("", postParameters).Substring(1);

            using (var client = new System.Net.Http.HttpClient())
            {
                var url = ApplicationSettings.GoogleApisUrl + "/oauth2/v4/token";
                var content = new System.Net.Http.StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");

                var response = await client.PostAsync(url, content).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }

            return null;
        }

        /// <summary>
        /// Only the id_token from the token JSON is verified; the access and refresh tokens are not
        /// read here.
        /// </summary>
        public static ClaimsPrincipal VerifyTokenResult(HttpRequest request, GooglePublicKeys publicKeys, string googleClientId, string tokenResultJson)
        {
            if (string.IsNullOrEmpty(tokenResultJson))
            {
                throw new ApplicationException("Login failed (Error 100).");
            }

            var tokenResult = JsonConvert.DeserializeObject<GoogleTokenResult>(tokenResultJson);
            return VerifyToken(request, publicKeys, googleClientId, tokenResult.id_token);
        }

        public static ClaimsPrincipal VerifyToken(HttpRequest request, GooglePublicKeys publicKeys, string googleClientId, string id_token)
        {
            var idToken = new JwtSecurityToken(id_token);
            // The header is read before any signature check, and only RS256 is accepted, so a
            // token with any other alg, none included, fails early.
            if (idToken.Header.Alg != "RS256")
            {
                throw new ApplicationException("Login failed (Error 101).");
            }

            var validNonce = AuthUtils.VerifyNonceUsingCookie(idToken, request);
            if (!validNonce)
            {
                throw new ApplicationException("Login failed (Error 102).");
            }

            // A token without a key id, or with a kid that is not in the supplied key set, returns
            // null rather than throwing, so callers must handle both a null principal and
            // exceptions.
            if (idToken.Header.Kid == null)
            {
                return null;
            }

            var kid = idToken.Header.Kid;
            var publicKey = GoogleAuthConfig.GetPublicKey(publicKeys, kid);
            if (publicKey == null)
            {
                return null;
            }

            // The resolver below returns this one key whatever kid it is asked about, because the
            // kid was already matched above.
            var rsa = VerificationUtils.CreateRsaProvider(publicKey.n, publicKey.e);

            // Signature, expiry and audience are all required, and the audience must equal this
            // app's client id.
            var validationParameters = new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                ValidateLifetime = true,
                ValidateAudience = true,
                ValidateIssuer = false,
                ValidAudience = googleClientId,
                ClockSkew = ClockSkewTimeSpan,
                IssuerSigningKeyResolver = (string token, SecurityToken securityToken, string keyIdentifier, TokenValidationParameters validationParameters) =>
                {
                    return new List<SecurityKey>
                    {
                        new RsaSecurityKey(rsa),
                    };
                }
            };

            SecurityToken validToken;
            Microsoft.IdentityModel.Tokens.SecurityTokenHandler handler = new JwtSecurityTokenHandler();
            // ValidateToken throws on a bad signature, an expired token or a wrong audience, so
            // those failures surface as library exceptions rather than as Error 200.
            var principal = handler.ValidateToken(id_token, validationParameters, out validToken);
            if (principal == null)
            {
                // invalid token
                throw new ApplicationException("Login failed (Error 200).");
            }

            return principal;
        }

        /// <summary>
        /// Returns the scheme, host and port of the request. For two fixed hosts reached over http,
        /// the scheme is switched to https.
        /// </summary>
        public static string GetCallbackUriLeftPart(Uri requestUri)
        {
            var leftPart = requestUri.GetLeftPart(UriPartial.Authority);
            if (leftPart == "http://app.first-product.example")
            {
                leftPart = "https://app.first-product.example"; // set https in production for ZenteTia
            }
            else if (leftPart == "http://app.second-product.example")
            {
                leftPart = "https://app.second-product.example"; // set https in production for Dalsanex
            }

            return leftPart;
        }

        public static string GetCallbackUri(Uri requestUri)
        {
            // Appends the fixed callback path, the same path that ConstructCallbackUri uses.
            return GetCallbackUriLeftPart(requestUri) + "/account/googlecallback";
        }

        /// <summary>
        /// Only redirects the browser to Google's logout page; no local session or cookie is
        /// cleared here.
        /// </summary>
        public static void RedirectToLogout(HttpContext httpContext)
        {
            var logoutUri = ApplicationSettings.GoogleAccountsUrl + "/logout";
            httpContext.Response.Redirect(logoutUri);
        }
    }

    public class GoogleTokenResult
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; } // in seconds
        public string id_token { get; set; }
        public string refresh_token { get; set; }
    }

    public class GoogleAuthConfig
    {
        private const string GooglePublicKeysCacheKey = "GoogleOpenIdKeys";
        private static readonly string OpenIdConfigUrl = ApplicationSettings.GoogleAccountsUrl + "/.well-known/openid-configuration";

        /// <summary>
        /// The discovery document is held in a static field for the life of the process, so only
        /// the first cache miss fetches it, and later misses reuse its jwks_uri.
        /// </summary>
        private static OpenIdConfig? openIdConfig;

        /// <summary>
        /// Returns null when the set has no keys array or when no key's kid matches.
        /// </summary>
        public static GoogleKey GetPublicKey(GooglePublicKeys keys, string kid)
        {
            if (keys.keys == null) return null;
            return keys.keys.Where(k => k.kid == kid).FirstOrDefault();
        }

        /// <summary>
        /// Returns the cached keys when they are present. Otherwise it downloads the JWKS JSON from
        /// the discovery document's jwks_uri, caches the raw JSON for 24 hours and parses it, so
        /// new keys are picked up only after the entry expires.
        /// </summary>
        public static async Task<GooglePublicKeys> FetchAndCachePublicKeys(Microsoft.Extensions.Caching.Distributed.IDistributedCache cache)
        {
            var keys = await GetCachedPublicKeys(cache);
            if (keys != null) return keys;

            if (openIdConfig == null)
            {
                // fetch openid configuration once per session
                openIdConfig = await ConfigCommon.GetOpenIdConfig(OpenIdConfigUrl).ConfigureAwait(false);
            }

            string json = await ConfigCommon.FetchJson(openIdConfig.jwks_uri).ConfigureAwait(false);
            await cache.SetStringAsync(GooglePublicKeysCacheKey, json, new Microsoft.Extensions.Caching.Distributed.DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(24),
            });

            // The raw JSON is cached rather than the parsed object, so GetCachedPublicKeys parses
            // it again on every hit.
            keys = JsonConvert.DeserializeObject<GooglePublicKeys>(json);
            return keys;
        }

        public static async Task<GooglePublicKeys> GetCachedPublicKeys(Microsoft.Extensions.Caching.Distributed.IDistributedCache cache)
        {
            var json = await cache.GetStringAsync(GooglePublicKeysCacheKey);
            // A null means a cache miss, which makes FetchAndCachePublicKeys go to the network.
            if (json == null) return null;

            return JsonConvert.DeserializeObject<GooglePublicKeys>(json);
        }
    }

    public class GooglePublicKeys
    {
        public GoogleKey[] keys { get; set; }
    }

    public class GoogleKey
    {
        public string kid { get; set; } // "e921a4a8316ddc58b6e976a8e93d15604ad2b698",
        public string n { get; set; } // Modulus ...
        public string kty { get; set; } // "RSA",
        public string e { get; set; } // "AQAB",
        public string alg { get; set; } // "RS256",
        public string use { get; set; } // "sig"
    }

    public class GoogleUtils
    {
        static Dictionary<string, string> header = new Dictionary<string, string>();

        public static async Task StoreUserInfo(Zenrilin.Models.IArtifactStorage artifactStorage, string userId, string nameId, string name, string email, string pictureUrl)
        {
            await artifactStorage.UpdateUserInfo(email, name, userId);
            await FetchAndStoreProfilePic(userId, pictureUrl);
        }

        private static async Task FetchAndStoreProfilePic(string userId, string pictureUrl)
        {
            // A missing or relative picture URL skips the picture step without an error.
            if (!Uri.IsWellFormedUriString(pictureUrl, UriKind.Absolute))
            {
                return;
            }

            var lastModified = await Zenrilin.Storage.AzureBlobStorage.GetPublicStorage().GetLastModified("cache", userId);
            // For example, a blob last modified 8 days ago is fetched again, while one modified 6
            // days ago is kept.
            if (lastModified == null || (DateTimeOffset.UtcNow - lastModified.Value).TotalDays > 7) // fetch every 7 days
            {
                // Download and upload failures are traced and swallowed, so StoreUserInfo still
                // completes without a fresh picture.
                try
                {
                    var fetchedData = await Zenrilin.Models.AjaxUtils.AjaxGetBytes(pictureUrl, header);
                    await Zenrilin.Storage.AzureBlobStorage.GetPublicStorage().UploadFile("cache", userId, new BinaryData(fetchedData.Data), fetchedData.ContentType);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }
    }
}
