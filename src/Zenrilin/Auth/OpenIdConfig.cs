/*
 * Deserialization target for the OpenID Connect discovery document, whose property names match its
 * JSON keys. AadAuthConfig reads only token_endpoint and jwks_uri.
 */
namespace Zenrilin.Auth
{
	public class OpenIdConfig
	{
		public string authorization_endpoint { get; set; }

		public string token_endpoint { get; set; }

		public string[] token_endpoint_auth_methods_supported { get; set; }

		public string jwks_uri { get; set; }

		public string[] response_modes_supported { get; set; }

		public string[] subject_types_supported { get; set; }

		public string[] id_token_signing_alg_values_supported { get; set; }
		public bool http_logout_supported { get; set; }
		public string[] response_types_supported { get; set; }
		public string[] scopes_supported { get; set; }
		public string issuer { get; set; }
		public string[] claims_supported { get; set; }
		public bool request_uri_parameter_supported { get; set; }
	}
}
