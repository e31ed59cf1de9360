/*
 * Finds the order in which queries must be loaded. It builds a directed graph with an edge from
 * each query to every query named by its parameters' available-values lookups, then sorts that
 * graph topologically. Because toposort lists edge targets first, dependencies come before the
 * queries that use them. A cycle is rethrown as an ApplicationException naming both queries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.Models;

public class QueryGraph
{
    public static async Task<List<string>> GetQueryNamesInDependencyOrder(string appId, Query query,
        IStorage storage)
    {
        var graph = await BuildQueryGraph(appId, query, storage);
        try
        {
            return GraphUtils.toposort(graph);
        }
        catch (CycleException e)
        {
            throw new ApplicationException($"Circular dependency error: Query {e.From} depends on query {e.To}.");
        }
    }

    public static async Task<Graph> BuildQueryGraph(string appId, Query query, IStorage storage)
    {
        var graph = new Graph(true);
        var visited = new HashSet<string>();
        await AddDependencies(appId, graph, query, storage, visited);
        return graph;
    }

    static async Task AddDependencies(string appId, Graph graph, Query query, IStorage storage, HashSet<string> visited)
    {
        // visited keeps a query from being loaded twice and stops the recursion on circular
        // references. The closing edge of a cycle is still added, so toposort can report the
        // cycle.
        if (query.Parameters == null || visited.Contains(query.QueryName))
            return;
        visited.Add(query.QueryName);
        
        foreach (var queryParameter in query.Parameters)
        {
            var queryName = queryParameter.AvailableValues?.AvailableValuesQuery?.QueryName;
            if (!string.IsNullOrEmpty(queryName))
            {
                var queryDependency = await storage.GetQuery(appId, queryName);
                graph.addEdge(query.QueryName, queryDependency.QueryName, string.Empty);
                await AddDependencies(appId, graph, queryDependency, storage, visited);
            }
        }
    }
}
