using Azure.Identity;
using Azure.Security.KeyVault.Secrets;

namespace Zenrilin.Models;

/// <summary>
/// Reads the hosted mode's encryption key from the Azure key vault at ZENRILIN_KEY_VAULT_URL.
/// </summary>
public static class KeyVault
{
    public const string EncryptionKeySecretName = "EncryptionKey";

    public static string GetEncryptionKey()
    {
        var client = new SecretClient(new Uri(ApplicationSettings.KeyVaultUrl), new DefaultAzureCredential());
        return client.GetSecret(EncryptionKeySecretName).Value.Value;
    }
}
