/*
 * Pairs a query name with the parameter values to run it with.
 */
using Zenrilin.DataProviders;

namespace Zenrilin.Controllers;

public class QueryNamePlusParameters
{
    public string QueryName { get; set; }
    public List<ParameterValue> ParameterValues { get; set; }
}
