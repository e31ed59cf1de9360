namespace Zenrilin.AI.OpenAI;

public class AIInputLimits
{
	/// <summary>
	/// 200 × 50 = 10000 characters.
	/// </summary>
	public const int MaxTextLength = 200 * 50; // 200 chars per line, 50 lines

	public const int MaxSchemaLength = 200000; // The whole of WideWorldImporters is <100 kB as text.
	
	public const int MaxNamedObjectLength = 200; // A table or user-renamed field
	
	public const int MaxRdbmsNameLength = 50; // Max length of an RDBMS type name

	/// <summary>
	/// Null or empty values always pass. Only a length above maxLength throws, so exactly maxLength
	/// characters is allowed.
	/// </summary>
	public static void CheckLength(string value, int maxLength, string title)
	{
		if (!string.IsNullOrEmpty(value) && value.Length > maxLength)
		{
			throw new ApplicationException($"{title} is too long (maximum {maxLength} characters).");
		}
	}
}
