/*
 * Walks a graph depth-first or breadth-first and reports each vertex through a VertexCallback.
 * Each walk starts from every vertex in getVertices() order and shares one visited or processed
 * set across those starts, so each vertex is reported at most once. toposort and
 * separateComponents are built on these walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenrilin.Models;

public static class GraphUtils
{
    public delegate void VertexCallback(Vertex vertex);

    /// <summary>
    /// This is a post-order walk. Marking a vertex visited before following its edges stops a cycle
    /// from recursing forever, and the callback runs only after every vertex reachable from it has
    /// been reported.
    /// </summary>
    static void dfsVisit(Vertex vertex, HashSet<Vertex> visited, VertexCallback callback)
    {
        if (visited.Contains(vertex))
            return;
        visited.Add(vertex);
        foreach (Edge edge in vertex.getEdges())
        {
            Vertex neighbor = edge.getTarget();
            dfsVisit(neighbor, visited, callback);
        }
        callback(vertex);
    }

    public static void dfs(Graph graph, VertexCallback callback)
    {
        HashSet<Vertex> visited = new HashSet<Vertex>();

        foreach(Vertex vertex in graph.getVertices())
            dfsVisit(vertex, visited, callback);
    }
    
    /// <summary>
    /// discovered holds the vertices on the current recursion path, and processed holds those
    /// already finished. An edge back to a path vertex throws CycleException with both labels. For
    /// example, with edges A→B and B→A, the walk throws with (B, A), and a self-loop on A throws
    /// with (A, A). Removing the vertex from discovered after its callback keeps later paths
    /// through it from looking like cycles.
    /// </summary>
    static void dag_dfsVisit(
        Vertex vertex,
        HashSet<Vertex> discovered,
        HashSet<Vertex> processed,
        VertexCallback callback
    )
    {
        discovered.Add(vertex);
        foreach (Edge edge in vertex.getEdges())
        {
            Vertex neighbor = edge.getTarget();
            if (discovered.Contains(neighbor))
                throw new CycleException(vertex.getLabel(), neighbor.getLabel());
            if (!processed.Contains(neighbor))
                dag_dfsVisit(neighbor, discovered, processed, callback);
        }
        callback(vertex);
        discovered.Remove(vertex);
        processed.Add(vertex);
    }

    public static List<Vertex> dag_dfs(Graph graph, VertexCallback callback)
    {
        HashSet<Vertex> processed = new HashSet<Vertex>();
        List<Vertex> returnList = new List<Vertex>();

        foreach (Vertex vertex in graph.getVertices())
        {
            if (!processed.Contains(vertex))
            {
                HashSet<Vertex> discovered = new HashSet<Vertex>();
                dag_dfsVisit(vertex, discovered, processed, callback);
            }
        }
        return returnList;
    }

    public static List<string> toposort(Graph graph)
    {
        List<Vertex> vertices = new List<Vertex>();

        // Post-order puts each vertex after every vertex its edges point to. With edges A→B and
        // B→C the labels come out as C, B, A, whatever the vertex list order.
        dag_dfs(graph, v => vertices.Add(v));
        
        return vertices.Select(v => v.getLabel()).ToList();
    }
    
    /// <summary>
    /// A vertex is marked visited when it is enqueued, so it enters the queue once even if several
    /// edges reach it. The caller owns visited, and a start vertex already in it reports nothing.
    /// </summary>
    public static void bfsVisit(Vertex vertex, HashSet<Vertex> visited, VertexCallback callback)
    {
        if (visited.Contains(vertex))
            return;

        Queue<Vertex> queue = new();
        queue.Enqueue(vertex);
        visited.Add(vertex);
        while (queue.Count > 0)
        {
            var v = queue.Dequeue();
            callback(v);
            foreach (Edge edge in v.getEdges())
            {
                Vertex neighbor = edge.getTarget();
                if (!visited.Contains(neighbor))
                {
                    queue.Enqueue(neighbor);
                    visited.Add(neighbor);
                }
            }
        }
    }

    public static List<Vertex> bfs(Graph graph, VertexCallback callback)
    {
        HashSet<Vertex> reached = new HashSet<Vertex>();
        HashSet<Vertex> visited = new HashSet<Vertex>();

        foreach(Vertex vertex in graph.getVertices())
            bfsVisit(vertex, reached, callback);
        return visited.ToList();
    }
    
    /// <summary>
    /// Breadth-first walks from each vertex not yet gathered share gatheredVertices, so every
    /// vertex lands in exactly one component. Directed graphs are rejected because one-way edges
    /// would not reach whole components.
    /// </summary>
    public static List<Graph> separateComponents(Graph graph)
    {
        if (graph.isDirected())
            throw new ArgumentException("expecting graph to be undirected");
        
        List<Vertex> vertices = graph.getVertices();
        List<Graph> graphs = new List<Graph>();
        HashSet<Vertex> gatheredVertices = new HashSet<Vertex>();
        
        while (gatheredVertices.Count != vertices.Count)
        {
            for (var i = 0; i < vertices.Count; ++i)
            {
                var vertex = vertices[i];
                if (gatheredVertices.Contains(vertex))
                    continue;
                
                List<Vertex> componentVertices = new List<Vertex>();
                bfsVisit(vertex, gatheredVertices, v => componentVertices.Add(v));
                Graph component = Graph.fromVertices(componentVertices);
                graphs.Add(component);
            }
        }
        return graphs;
    }
}
