/*
 * Response shapes for form and report endpoints, each bundling rows, the query, the ordered
 * queries, the spec and any errors.
 */
namespace Zenrilin.Controllers;

using Newtonsoft.Json;
using Zenrilin.Specification;

/// <summary>
/// EmbedController returns this with empty Data and OrderedQueries, serialized through Newtonsoft.
/// </summary>
public class FormPlusData
{
    public List<Object[]>? Data { get; set; }
    public Query? Query { get; set; }
    public Query[] OrderedQueries { get; set; }
    public Form? Spec { get; set; }
    public List<AvailableValuesResult>? AvailableValuesResults { get; set; }
    public List<string>? Errors { get; set; }
}

public class ReportPlusData
{
    public List<Object[]>? Data { get; set; }
    public Query? Query { get; set; }
    public Query[] OrderedQueries { get; set; }
    public Report? Spec { get; set; }
    public List<string>? Errors { get; set; }
}
