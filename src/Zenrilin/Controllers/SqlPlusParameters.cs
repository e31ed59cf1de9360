/*
 * Pairs raw SQL text with the parameter values to use when running it.
 */
using Zenrilin.DataProviders;

namespace Zenrilin.Controllers;

public class SqlPlusParameters
{
    public string Sql { get; set; }
    public List<ParameterValue> ParameterValues { get; set; }
}
