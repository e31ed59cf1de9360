/*
 * Gathers the program's configuration from environment variables behind static properties, in one
 * of two modes: self-hosted when ZENRILIN_SAAS_MODE is unset, SaaS otherwise. Every property goes
 * through ReadVariable, which throws ApplicationException for a required variable that is unset or
 * empty. Some values are cached in private static fields once read non-empty; the rest are read on
 * every access. Init, in SaaS mode, tries to preload the encryption key from KeyVault, and
 * EncryptionKey falls back to VDB_ENCRYPTION_KEY when that left it empty.
 * VerifyEnvironmentVariables checks the current mode's required list up front, and
 * product-specific sign-in credentials are chosen by a product id argument or by the static
 * IsReportr flag.
 */
using System;
using Zenrilin.Models;

namespace Zenrilin;

public class ApplicationSettings
{
    /// <summary>
    /// Each of these fields holds only a variable name; ReadVariable looks the value up in the
    /// process environment at the time of each read.
    /// </summary>
    private static readonly string SaasModeVariable = $"ZENRILIN_SAAS_MODE";
    private static readonly string ZenrilinGoogleClientIdVariable = $"ZENRILIN_GOOGLE_CLIENT_ID";
    private static readonly string ZenrilinGoogleClientSecretVariable = $"ZENRILIN_GOOGLE_CLIENT_SECRET";
    private static readonly string ReportrGoogleClientIdVariable = $"REPORTR_GOOGLE_CLIENT_ID";
    private static readonly string ReportrGoogleClientSecretVariable = $"REPORTR_GOOGLE_CLIENT_SECRET";
    private static readonly string ZenrilinAadApplicationIdVariable = $"ZENRILIN_AAD_APPLICATION_ID";
    private static readonly string ZenrilinAadApplicationSecretVariable = $"ZENRILIN_AAD_APPLICATION_SECRET";
    private static readonly string ReportrAadApplicationIdVariable = $"REPORTR_AAD_APPLICATION_ID";
    private static readonly string ReportrAadApplicationSecretVariable = $"REPORTR_AAD_APPLICATION_SECRET";

    private static readonly string SecretKeyForNonceValueVariable = $"ZENRILIN_SECRET_KEY_FOR_NONCE_VALUE";
    private static readonly string SecretKeyForNonceCookieNameVariable = $"ZENRILIN_SECRET_KEY_FOR_NONCE_NAME";

    private static readonly string PrivateStorageAccountKeyVariable = $"ZENRILIN_PRIVATE_STORAGE_ACCOUNT_KEY";
    private static readonly string PublicBlobAccountKeyVariable = $"ZENRILIN_PUBLIC_BLOB_ACCOUNT_KEY";

    private static readonly string UserBlobAccountKeyVariable = $"VDB_ATTACHMENTS_BLOB_ACCOUNT_KEY";
    private static readonly string UserBlobStorageUrlVariable = $"VDB_ATTACHMENTS_BLOB_STORAGE_URL";

    private static readonly string ZenrilinPrivateStorageTableUrlVariable = $"ZENRILIN_PRIVATE_STORAGE_TABLE_URL";
    private static readonly string ZenrilinPrivateStorageBlobUrlVariable = $"ZENRILIN_PRIVATE_STORAGE_BLOB_URL";
    private static readonly string ZenrilinKeyVaultUrlVariable = $"ZENRILIN_KEY_VAULT_URL";

    private static readonly string ZenrilinEmailEndpointVariable = $"ZENRILIN_EMAIL_ENDPOINT";
    private static readonly string EmailAccessKeyVariable = $"VDB_EMAIL_ACCESS_KEY";
    private static readonly string RedisVariable = $"ZENRILIN_REDIS";
    public static readonly string OpenAIKeyVariable = $"VDB_OPENAI_KEY";
    public static readonly string ClaudeKeyVariable = $"VDB_CLAUDE_KEY";
    private static readonly string NeonOrgIdVariable = $"VDB_NEON_ORG_ID";
    private static readonly string NeonKeyVariable = $"VDB_NEON_KEY";

    private static readonly string PaddleApiKeyVariableSandbox = $"ZENRILIN_PADDLE_API_KEY_SANDBOX";
    private static readonly string PaddleApiKeyVariableLive = $"ZENRILIN_PADDLE_API_KEY_LIVE";

    public static readonly string HostDataFolderVariable = $"VDB_DATA_DIR";

    public static readonly string SelfHostingHostIdVariable = $"VDB_HOST_ID";
    public static readonly string SelfHostingApiKeyVariable = $"VDB_API_KEY";
    private static readonly string OtpSecretVariable = $"ZENRILIN_OTP_SECRET";
    public static readonly string EncryptionKeyVariable = $"VDB_ENCRYPTION_KEY";

    public static readonly string TokenSecretVariable = "VDB_TOKEN_SECRET";
    private static readonly string SiteUrlVariable = $"VDB_SITE_URL";
    private static readonly string CertificatePathVariable = $"VDB_CERT_PATH";
    private static readonly string CertificatePasswordVariable = $"VDB_CERT_PASSWORD";
    public static readonly string RequireHttpsVariable = $"VDB_REQUIRE_HTTPS";

    /// <summary>
    /// Picks the credential set for the GoogleClientId, GoogleClientSecret, AadApplicationId and
    /// AadApplicationSecret properties; it starts false, so those return the Zenrilin variables
    /// until it is set.
    /// </summary>
    public static bool IsReportr { get; set; }
    /// <summary>
    /// Starts as null despite the non-nullable type; this class never assigns it, so it reads as
    /// null until set from outside.
    /// </summary>
    public static string ProductName { get; set; } = null!;

    public static readonly string AzurePublicBlobAccountName = "pyrgos";
    public static readonly string AzurePrivateStorageAccountName = "kamari";
    /// <summary>
    /// Read once, when the class's static fields are initialized, so a later change to
    /// ZENRILIN_PUBLIC_BLOB_STORAGE_URL has no effect here; an unset variable gives the built-in
    /// fallback address.
    /// </summary>
    public static readonly string AzurePublicBlobStorageUrl = Environment.GetEnvironmentVariable("ZENRILIN_PUBLIC_BLOB_STORAGE_URL") ?? "https://publicstorage.example";
    /// <summary>
    /// Derived during the same initialization: a storage URL U gives U + "/bgimages", and the next
    /// line gives U + "/cache". Static initializers run in textual order, so both prefixes must
    /// stay declared after AzurePublicBlobStorageUrl or they would be built from null.
    /// </summary>
    public static readonly string BackgroundImageUrlPrefix = AzurePublicBlobStorageUrl + "/bgimages";
    public static readonly string ProfilePicUrlPrefix = AzurePublicBlobStorageUrl + "/cache";
    /// <summary>
    /// Caches for the lazily read properties below. A cache counts as filled only when non-empty,
    /// so an unset optional variable is looked up again on every access.
    /// </summary>
    private static string? siteUrl;
    private static string? tokenSecret;
    private static string? secretKeyForNonceValue;
    private static string? secretKeyForNonceCookieName;
    private static string? encryptionKey;
    private static string? emailAccessKey;
    private static string? redisConnectionString;
    private static string? neonOrgId;
    private static string? neonKey;
    private static string? hostDataFolder;
    private static string? selfHostingHostId;
    private static string? selfHostingApiKey;

    public static readonly string ImageSourceForCDN = "publicstorage.example";

    /// <summary>
    /// The hosted service that a self-hosted site calls for storage, sign-in, mail and AI.
    /// </summary>
    public static string HostingServiceUrl => ReadVariable("ZENRILIN_HOSTING_URL") ?? "https://app.hosting.example";

    /// <summary>
    /// The outside services the program calls, each a setting whose default is the service's own
    /// address; the start script points them at the local stand-ins.
    /// </summary>
    public static string MicrosoftLoginUrl => ReadVariable("ZENRILIN_MICROSOFT_LOGIN_URL") ?? "https://login.microsoftonline.com";
    /// <summary>
    /// These service URLs are read on every access, so a changed variable takes effect on the next
    /// call. Only an unset variable, which reads as null, selects the default; ?? does not replace
    /// an empty value.
    /// </summary>
    public static string MicrosoftLiveLoginUrl => ReadVariable("ZENRILIN_MICROSOFT_LIVE_LOGIN_URL") ?? "https://login.live.com";
    public static string MicrosoftWindowsLoginUrl => ReadVariable("ZENRILIN_MICROSOFT_WINDOWS_LOGIN_URL") ?? "https://login.windows.net";
    public static string MicrosoftGraphUrl => ReadVariable("ZENRILIN_MICROSOFT_GRAPH_URL") ?? "https://graph.microsoft.com";
    public static string GoogleAccountsUrl => ReadVariable("ZENRILIN_GOOGLE_ACCOUNTS_URL") ?? "https://accounts.google.com";
    public static string GoogleApisUrl => ReadVariable("ZENRILIN_GOOGLE_APIS_URL") ?? "https://www.googleapis.com";

    /// <summary>
    /// The hosted-database service (VDB_NEON_ORG_ID, VDB_NEON_KEY) that makes claimable databases.
    /// </summary>
    public static string NeonUrl => ReadVariable("ZENRILIN_NEON_URL") ?? "https://console.neon.tech";

    /// <summary>
    /// The service that answers with the address this server's requests come from.
    /// </summary>
    public static string ServerIpUrl => ReadVariable("ZENRILIN_SERVER_IP_URL") ?? "https://api.ipify.org?format=text";

    /// <summary>
    /// Docker Hub, which lists the tags of the self-hosted images; Paddle's billing API (live and
    /// sandbox) and the secret its webhooks are signed with.
    /// </summary>
    public static string OpenAIUrl => ReadVariable("ZENRILIN_OPENAI_URL") ?? "https://api.openai.com";
    public static string DockerHubUrl => ReadVariable("ZENRILIN_DOCKER_HUB_URL") ?? "https://hub.docker.com";
    public static string PaddleApiUrl => ReadVariable("ZENRILIN_PADDLE_API_URL") ?? "https://api.paddle.com";
    public static string PaddleSandboxApiUrl => ReadVariable("ZENRILIN_PADDLE_SANDBOX_API_URL") ?? "https://sandbox-api.paddle.com";
    /// <summary>
    /// Has no default and returns null when the variable is unset.
    /// </summary>
    public static string? PaddleWebhookSecret => ReadVariable("ZENRILIN_PADDLE_WEBHOOK_SECRET");

    /// <summary>
    /// Does nothing in self-hosted mode, where EncryptionKey comes only from VDB_ENCRYPTION_KEY. In
    /// SaaS mode a KeyVault failure is written to the console and swallowed, leaving encryptionKey
    /// null; EncryptionKey then falls back to the variable and throws if that is missing too.
    /// </summary>
    public static void Init()
    {
        if (IsSelfHosted)
            return;

        try
        {
            encryptionKey = KeyVault.GetEncryptionKey();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error reading key vault: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the raw value, or null when the variable is unset. With required=true, an unset or
    /// empty variable throws ApplicationException naming it. Nothing is trimmed, so a value made
    /// only of spaces passes the required check.
    /// </summary>
    private static string? ReadVariable(string variable, bool required = false)
    {
        var value = Environment.GetEnvironmentVariable(variable);

        if (required && string.IsNullOrEmpty(value))
            throw new ApplicationException($"Environment variable {variable} is missing.");

        return value;
    }

    /// <summary>
    /// Checks only the list for the current mode and stops at the first missing or empty variable,
    /// putting that one name in errorMessage; on success errorMessage is empty. Variables outside
    /// both lists, such as ZENRILIN_OTP_SECRET or the NEON ones, are read as required by their
    /// properties and fail only when those properties are read.
    /// </summary>
    public static bool VerifyEnvironmentVariables(out string errorMessage)
    {
        string[] variables;
        if (IsSelfHosted)
            variables = requiredEnvironmentVariablesForSelfHosting;
        else
            variables = requiredEnvironmentVariablesForSaas;

        foreach (var variable in variables)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            {
                errorMessage = "Missing environment variable: " + variable;
                return false;
            }
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Static readonly fields initialize in textual order, so this array and the one below must
    /// stay after the name fields they list. If moved above them, they would capture nulls.
    /// </summary>
    private static readonly string[] requiredEnvironmentVariablesForSaas = new string[]
    {
        ZenrilinGoogleClientIdVariable, ZenrilinGoogleClientSecretVariable, 
        ZenrilinAadApplicationIdVariable, ZenrilinAadApplicationSecretVariable, 
        ZenrilinPrivateStorageTableUrlVariable, ZenrilinPrivateStorageBlobUrlVariable, 
        ZenrilinKeyVaultUrlVariable, ZenrilinEmailEndpointVariable,
        ReportrAadApplicationIdVariable, ReportrAadApplicationSecretVariable,  
        SecretKeyForNonceValueVariable, SecretKeyForNonceCookieNameVariable, 
        PrivateStorageAccountKeyVariable, PublicBlobAccountKeyVariable, 
        UserBlobAccountKeyVariable, UserBlobStorageUrlVariable, EmailAccessKeyVariable, 
        TokenSecretVariable
    };

    /// <summary>
    /// Self-hosted mode needs only the host id, its API key, the encryption key and the token
    /// secret; VDB_TOKEN_SECRET appears on both lists.
    /// </summary>
    private static readonly string[] requiredEnvironmentVariablesForSelfHosting = new string[]
    {
        SelfHostingHostIdVariable, SelfHostingApiKeyVariable, EncryptionKeyVariable, TokenSecretVariable
    };

    /// <summary>
    /// Any product id other than ReportrProductId selects the Zenrilin variables; the same holds for
    /// the three methods below.
    /// </summary>
    public static string GetGoogleClientId(string productId)
    {
        // A null productId also reads the Zenrilin variable. The ! only silences the null warning,
        // since a required read either returns a non-empty value or throws.
        if (productId == AppConstants.ReportrProductId)
            return ReadVariable(ReportrGoogleClientIdVariable, true)!;
        else
            return ReadVariable(ZenrilinGoogleClientIdVariable, true)!;
    }

    public static string GetGoogleClientSecret(string productId)
    {
        if (productId == AppConstants.ReportrProductId)
            return ReadVariable(ReportrGoogleClientSecretVariable, true)!;
        else
            return ReadVariable(ZenrilinGoogleClientSecretVariable, true)!;
    }

    public static string GetAadApplicationId(string productId)
    {
        if (productId == AppConstants.ReportrProductId)
            return ReadVariable(ReportrAadApplicationIdVariable, true)!;
        else
            return ReadVariable(ZenrilinAadApplicationIdVariable, true)!;
    }

    public static string GetAadApplicationSecret(string productId)
    {
        if (productId == AppConstants.ReportrProductId)
            return ReadVariable(ReportrAadApplicationSecretVariable, true)!;
        else
            return ReadVariable(ZenrilinAadApplicationSecretVariable, true)!;
    }

    /// <summary>
    /// Makes the same choice as the methods above, but from the static IsReportr flag instead of an
    /// argument, so the result reflects whatever the flag holds at the moment of the read.
    /// </summary>
    public static string GoogleClientId 
        => IsReportr ? 
            ReadVariable(ReportrGoogleClientIdVariable, true)! : 
            ReadVariable(ZenrilinGoogleClientIdVariable, true)!;

    public static string GoogleClientSecret
        => IsReportr ? 
            ReadVariable(ReportrGoogleClientSecretVariable, true)! : 
            ReadVariable(ZenrilinGoogleClientSecretVariable, true)!;

    public static string AadApplicationId 
        => IsReportr ? 
            ReadVariable(ReportrAadApplicationIdVariable, true)! : 
            ReadVariable(ZenrilinAadApplicationIdVariable, true)!;

    public static string AadApplicationSecret 
        => IsReportr ? 
            ReadVariable(ReportrAadApplicationSecretVariable, true)! : 
            ReadVariable(ZenrilinAadApplicationSecretVariable, true)!;

    /// <summary>
    /// These four are read on every access and throw when unset, so they fail at the point of use
    /// unless VerifyEnvironmentVariables ran first in SaaS mode.
    /// </summary>
    public static string AzurePrivateTableStorageUrl => ReadVariable(ZenrilinPrivateStorageTableUrlVariable, true)!;

    public static string AzurePrivateBlobStorageUrl => ReadVariable(ZenrilinPrivateStorageBlobUrlVariable, true)!;
 
    public static string KeyVaultUrl => ReadVariable(ZenrilinKeyVaultUrlVariable, true)!;

    public static string AzureEmailEndpoint => ReadVariable(ZenrilinEmailEndpointVariable, true)!;

    /// <summary>
    /// Optional read: a missing value yields null and is retried on the next access, because only a
    /// non-empty value is cached.
    /// </summary>
    public static string? EmailAccessKey
    {
        get
        {
            if (string.IsNullOrEmpty(emailAccessKey))
                emailAccessKey = ReadVariable(EmailAccessKeyVariable);

            return emailAccessKey;
        }
    }

    /// <summary>
    /// Returns a value already cached, which in SaaS mode may come from Init's KeyVault read.
    /// Otherwise it reads VDB_ENCRYPTION_KEY as required, caches it, and throws when the variable
    /// is unset.
    /// </summary>
    public static string EncryptionKey
    {
        get
        {
            if (string.IsNullOrEmpty(encryptionKey))
                encryptionKey = ReadVariable(EncryptionKeyVariable, true);

            return encryptionKey!;
        }
    }

    /// <summary>
    /// Required and cached once read; while the variable is unset, every access throws.
    /// </summary>
    public static string? SecretKeyForNonceValue
    {
        get
        {
            if (string.IsNullOrEmpty(secretKeyForNonceValue))
                secretKeyForNonceValue = ReadVariable(SecretKeyForNonceValueVariable, true);

            return secretKeyForNonceValue;
        }
    }

    public static string? SecretKeyForNonceCookieName
    {
        get
        {
            if (string.IsNullOrEmpty(secretKeyForNonceCookieName))
                secretKeyForNonceCookieName =
                    ReadVariable(SecretKeyForNonceCookieNameVariable, true);

            return secretKeyForNonceCookieName;
        }
    }

    /// <summary>
    /// Unlike the cached secrets above, these storage keys and URLs are read again on every access.
    /// </summary>
    public static string AzurePrivateStorageAccountKey => ReadVariable(PrivateStorageAccountKeyVariable, true)!;

    public static string? PublicBlobAccountKey => ReadVariable(PublicBlobAccountKeyVariable, true)!;

    /// <summary>
    /// UserBlobAccountKey and UserBlobStorageUrl are optional reads, so they return null when unset
    /// despite their non-nullable types.
    /// </summary>
    public static string UserBlobAccountKey => ReadVariable(UserBlobAccountKeyVariable)!;

    public static string UserBlobStorageUrl => ReadVariable(UserBlobStorageUrlVariable)!;

    /// <summary>
    /// Required and cached; it is on both verification lists, so a startup check catches its
    /// absence in either mode.
    /// </summary>
    public static string TokenSecret
    {
        get
        {
            if (string.IsNullOrEmpty(tokenSecret))
                tokenSecret = ReadVariable(TokenSecretVariable, true);
            return tokenSecret!;
        }
    }

    /// <summary>
    /// Required but uncached and on neither verification list, so an unset variable surfaces only
    /// here, as an ApplicationException.
    /// </summary>
    public static string OtpSecret => ReadVariable(OtpSecretVariable, true)!;

    /// <summary>
    /// Optional: when VDB_SITE_URL is unset, the property returns null despite its type, and the
    /// lookup repeats on the next access.
    /// </summary>
    public static string SiteUrl
    {
        get
        {
            if (string.IsNullOrEmpty(siteUrl))
                siteUrl = ReadVariable(SiteUrlVariable);
            return siteUrl!;
        }
    }

    /// <summary>
    /// Read on every access; UseSecureCookie treats any non-empty path as a sign that HTTPS is in
    /// use.
    /// </summary>
    public static string? CertificatePath => ReadVariable(CertificatePathVariable);

    public static string? CertificatePassword => ReadVariable(CertificatePasswordVariable);

    /// <summary>
    /// Optional and cached once non-empty; null means no connection string is configured.
    /// </summary>
    public static string? RedisConnectionString
    {
        get
        {
            if (string.IsNullOrEmpty(redisConnectionString))
                redisConnectionString = ReadVariable(RedisVariable);

            return redisConnectionString;
        }
    }

    /// <summary>
    /// Both Paddle keys are optional, uncached, and null when unset.
    /// </summary>
    public static string? PaddleApiKeySandbox => ReadVariable(PaddleApiKeyVariableSandbox);

    public static string? PaddleApiKeyLive => ReadVariable(PaddleApiKeyVariableLive);

    public static string? ClaudeKey => ReadVariable(ClaudeKeyVariable);

    public static string? OpenAIKey => ReadVariable(OpenAIKeyVariable);

    /// <summary>
    /// An empty VDB_OPENAI_KEY counts as no key, the same as an unset one.
    /// </summary>
    public static bool HaveOpenAIKey => !string.IsNullOrEmpty(OpenAIKey);

    /// <summary>
    /// Required and cached. Neither Neon variable is on a verification list, so a missing value
    /// throws only when first read.
    /// </summary>
    public static string NeonOrgId
    {
        get
        {
            if (string.IsNullOrEmpty(neonOrgId))
                neonOrgId = ReadVariable(NeonOrgIdVariable, true);

            return neonOrgId!;
        }
    }

    public static string NeonKey
    {
        get
        {
            if (string.IsNullOrEmpty(neonKey))
                neonKey = ReadVariable(NeonKeyVariable, true);

            return neonKey!;
        }
    }

    /// <summary>
    /// Required and cached; this variable and VDB_API_KEY are both on the self-hosted verification
    /// list.
    /// </summary>
    public static string SelfHostingHostId
    {
        get
        {
            if (string.IsNullOrEmpty(selfHostingHostId))
                selfHostingHostId = ReadVariable(SelfHostingHostIdVariable, true);

            return selfHostingHostId!;
        }
    }

    public static string SelfHostingApiKey
    {
        get
        {
            if (string.IsNullOrEmpty(selfHostingApiKey))
                selfHostingApiKey = ReadVariable(SelfHostingApiKeyVariable, true);

            return selfHostingApiKey!;
        }
    }

    /// <summary>
    /// Optional: returns null when VDB_DATA_DIR is unset. The ?? null! only silences the nullable
    /// warning and changes nothing at run time.
    /// </summary>
    public static string HostDataFolder
    {
        get
        {
            if (string.IsNullOrEmpty(hostDataFolder))
                hostDataFolder = ReadVariable(HostDataFolderVariable);

            return hostDataFolder ?? null!;
        }
    }

    /// <summary>
    /// Falls back to a built-in id when ZENRILIN_DEMO_SOURCE_APP_ID is unset.
    /// </summary>
    public static string DemoSourceAppid => ReadVariable("ZENRILIN_DEMO_SOURCE_APP_ID") ?? "qLUEtX0C";
    /// <summary>
    /// Null in self-hosted mode. Otherwise it joins the demo app id and Chinook with a comma, so an
    /// id abc gives "abc,Chinook".
    /// </summary>
    public static string DemoChatDataSource => IsSelfHosted ? null! : $"{DemoSourceAppid},Chinook";

    /// <summary>
    /// True only for the exact lowercase string "true"; unlike RequireHttps, "True" here gives
    /// false.
    /// </summary>
    public static bool RunningInContainer => Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

    /// <summary>
    /// Matches "true" without regard to case, so "TRUE" enables it, while unset, empty, "1" or
    /// "yes" all give false.
    /// </summary>
    public static bool RequireHttps
    {
        get
        {
            var env = ReadVariable(RequireHttpsVariable);
            if (string.IsNullOrEmpty(env))
                return false;
            return env.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// SaaS always uses secure cookies. In self-hosted mode a non-empty VDB_CERT_PATH gives true;
    /// otherwise RequireHttps decides, so with no cert path and VDB_REQUIRE_HTTPS unset the result
    /// is false.
    /// </summary>
    public static bool UseSecureCookie
    {
        get
        {
            if (!IsSelfHosted)
                return true;
            if (!string.IsNullOrEmpty(CertificatePath))
                return true;
            else
                return RequireHttps;
        }
    }

    /// <summary>
    /// Any value of ZENRILIN_SAAS_MODE, even false, means SaaS; only an unset variable means
    /// self-hosted. Read on every access.
    /// </summary>
    public static bool IsSelfHosted => ReadVariable(SaasModeVariable) is null;
}
