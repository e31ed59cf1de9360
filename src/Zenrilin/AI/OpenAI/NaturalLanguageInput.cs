/*
 * Holds the four values TranslateNaturalLanguage takes: RDBMS name, DDL, request text, query flag.
 */
namespace Zenrilin.AI.OpenAI
{
    public class NaturalLanguageInput
    {
        public string RdbmsName { get; set; }

        public string Ddl { get; set; }

        public string NaturalLanguageText { get; set; }

        public bool IsQuery { get; set; }
    }
}
