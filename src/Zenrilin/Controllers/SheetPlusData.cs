/*
 * Response shape for a sheet: rows, query, spec, lookup results and errors.
 */
namespace Zenrilin.Controllers;

using Newtonsoft.Json;
using Zenrilin.DataProviders;
using Zenrilin.Specification;

public class SheetPlusData
{
    public List<Object[]>? Data { get; set; }
    public Query? Query { get; set; }
    public Query[]? OrderedQueries { get; set; }
    public Sheet? Spec { get; set; }
    public List<AvailableValuesResult>? AvailableValuesResults { get; set; }
    public List<string>? Errors { get; set; }
}

/// <summary>
/// Lookup values for one field, identified by FieldId. EmbedController sends a list of these with a
/// form, or null when loading them failed.
/// </summary>
public class AvailableValuesResult
{
    public string? FieldId { get; set; }
    public QueryResult? QueryResult { get; set; }
    public bool ParameterValuesNeeded { get; set; }
}
