/*
 * Pairs a full query definition with parameter values for running it.
 */
namespace Zenrilin.Controllers;

using Zenrilin.DataProviders;
using Zenrilin.Specification;

public class QueryPlusParameters
{
    public Query? Query { get; set; }
    public List<ParameterValue>? ParameterValues { get; set; }
}
