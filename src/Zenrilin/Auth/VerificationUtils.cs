/*
 * Builds an RSA public key from the base64url modulus and exponent of a JWKS entry, which
 * GoogleAuth uses to check ID token signatures.
 */
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace Zenrilin.Auth
{
    internal class VerificationUtils
    {
        public static RSA CreateRsaProvider(string modulus, string exponent)
        {
            var rsa = new RSACryptoServiceProvider();
            // Only the public parameters are set, so this key can verify signatures but cannot
            // sign.
            var rsaParameters = new RSAParameters()
            {
                Exponent = Base64UrlEncoder.DecodeBytes(exponent),
                Modulus = Base64UrlEncoder.DecodeBytes(modulus),
            };

            rsa.ImportParameters(rsaParameters);

            return rsa;
        }
    }
}
