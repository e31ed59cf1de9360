/*
 * Carries a single SQL string as a result value.
 */
namespace Zenrilin.Models
{
	public class TranslationResult
	{
		public string Sql
		{
			get;
			set;
		}
	}
}
