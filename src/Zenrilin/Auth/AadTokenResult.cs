namespace Zenrilin.Auth
{
	/// <summary>
	/// Field names match the JSON property names of the token endpoint response.
	/// </summary>
	public class AadTokenResult
	{
		public string token_type { get; set; }
		public string scope { get; set; }
		/// <summary>
		/// expires_in is kept as a string, so callers must parse it before doing arithmetic.
		/// </summary>
		public string expires_in { get; set; } // in seconds; (usually 60 mins = 3600 seconds)
		public string ext_expires_in { get; set; } // in seconds;
		public string access_token { get; set; }

		//
		// Only used if .scope param includes "offline_access", but we don't use it
		//
		public string refresh_token { get; set; }

		//
		// Only sent if the scope parameter include it: "openid"
		//
		public string id_token { get; set; }
	}
}
