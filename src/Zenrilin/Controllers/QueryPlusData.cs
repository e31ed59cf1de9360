/*
 * Query result rows returned together with the query and its ordered queries.
 */
namespace Zenrilin.Controllers;

using Newtonsoft.Json;
using Zenrilin.Specification;

public class QueryPlusData
{
    public List<Object[]>? Data { get; set; }
    public Query? Query { get; set; }
    public Query[] OrderedQueries { get; set; }
}
