/*
 * Plain data holder for an id, a key and an expiration string.
 */
using System.Security.Cryptography;

namespace Zenrilin.Models
{
	public class HostSecret
	{
		public string Id { get; set; }
		public string Key { get; set; }
		public string ExpirationDateTime { get; set; }
	}
}
