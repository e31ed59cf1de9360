/*
 * Runs the same three AI operations through a remote hosting service instead of calling the chat
 * model directly. Each method builds a URL from the base URL, the host id and the operation name.
 * It posts the inputs as JSON with a shared Authorization header and deserializes the reply with
 * the specification serializer settings. No input limits are checked here.
 */
namespace Zenrilin.AI.OpenAI;

public class RemoteAI
{
	private static readonly string baseUrl;

	private static readonly string hostId;
	private static readonly Dictionary<string, string> authHeader;

	/// <summary>
	/// Runs once before first use, so the URL, host id and key stay fixed for the life of the
	/// process.
	/// </summary>
	static RemoteAI()
	{
		baseUrl = ApplicationSettings.HostingServiceUrl;
		hostId = ApplicationSettings.SelfHostingHostId;
		// The API key goes into the header as-is, without the Bearer prefix that ChatClient adds.
		authHeader = new Dictionary<string, string>
		{
			["Authorization"] = ApplicationSettings.SelfHostingApiKey
		};
	}

	public static async Task<FormLayoutSuggestion> LayoutForm(List<FieldForLayout> fields)
	{
		string url = baseUrl + "/api/hosts/v1/" + hostId + "/ai/LayoutForm";
		// The field list is sent bare as a JSON array, not wrapped in an input object.
		string fieldsJson = Newtonsoft.Json.JsonConvert.SerializeObject(fields);
		var formLayoutData =
			await Zenrilin.Models.AjaxUtils.AjaxCreateOrModify(Zenrilin.Models.AjaxMethod.POST, url, fieldsJson, authHeader);
		FormLayoutSuggestion suggestion = Newtonsoft.Json.JsonConvert.DeserializeObject<FormLayoutSuggestion>(formLayoutData, Zenrilin.Models.SpecificationSerializer.serializerSettings);
		return suggestion;
	}

	public static async Task<Zenrilin.Models.TranslationResult> TranslateNaturalLanguage(string rdbmsName, string all_ddl, string naturalLanguageText, bool isQuery)
	{
		// The arguments are wrapped in NaturalLanguageQueryInput so the service receives them as
		// one JSON object with named properties.
		var queryInput = new NaturalLanguageQueryInput
		{
			RdbmsName = rdbmsName,
			Ddl = all_ddl,
			NaturalLanguageText = naturalLanguageText,
			IsQuery = isQuery
		};

		string url = baseUrl + "/api/hosts/v1/" + hostId + "/ai/TranslateNaturalLanguage";
		string inputJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryInput);
		var queryData =
			await Zenrilin.Models.AjaxUtils.AjaxCreateOrModify(Zenrilin.Models.AjaxMethod.POST, url, inputJson, authHeader);
		Zenrilin.Models.TranslationResult result = Newtonsoft.Json.JsonConvert.DeserializeObject<Zenrilin.Models.TranslationResult>(queryData, Zenrilin.Models.SpecificationSerializer.serializerSettings);
		return result;
	}
	
	public static async Task<LogicalTableSchema> GenerateTableSchema(string naturalLanguageDescription)
	{
		var schemaInput = new NaturalLanguageSchemaInput
		                  {
			                  NaturalLanguageDescription = naturalLanguageDescription
		                  };

		string url = baseUrl + "/api/hosts/v1/" + hostId + "/ai/GenerateTableSchema";
		string inputJson = Newtonsoft.Json.JsonConvert.SerializeObject(schemaInput);
		var schemaData = await Zenrilin.Models.AjaxUtils.AjaxCreateOrModify(Zenrilin.Models.AjaxMethod.POST, url, inputJson, authHeader);
		var schema = Newtonsoft.Json.JsonConvert.DeserializeObject<LogicalTableSchema>(schemaData, Zenrilin.Models.SpecificationSerializer.serializerSettings);
		return schema;
	}
}
