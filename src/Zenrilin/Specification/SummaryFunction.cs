/*
 * Aggregations such as Sum, Count, Avg, Min, Max and PercentTotal, with None as 0 for no summary;
 * written to JSON by name.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SummaryFunction
{
    None,
    Sum,
    Count,
    Avg,
    Min,
    Max,
    PercentTotal
}
