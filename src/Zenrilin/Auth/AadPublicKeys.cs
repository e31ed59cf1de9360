/*
 * Deserialization targets for a JSON Web Key Set; AadAuth finds a key by kid and builds an RSA key
 * from n and e.
 */
namespace Zenrilin.Auth
{
	public class AadPublicKeys
	{
		public AadKey[] keys { get; set; }
	}


	public class AadKey
	{
		public string kty { get; set; }
		public string use { get; set; }
		public string kid { get; set; }
		public string x5t { get; set; }
		public string n { get; set; }
		public string e { get; set; }
		public string[] x5c { get; set; }
		public string issuer { get; set; }
	}
}
