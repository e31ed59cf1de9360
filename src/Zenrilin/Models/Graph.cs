using System;
using System.Collections.Generic;

namespace Zenrilin.Models;

/// <summary>
/// A graph of labelled vertices, directed or not, for GraphUtils' visits and sorts. Vertices are
/// made by their label the first time an edge names them and kept in that order.
/// </summary>
public class Graph(bool directed)
{
    private readonly List<Vertex> vertices = new List<Vertex>();
    private readonly Dictionary<string, Vertex> byLabel = new Dictionary<string, Vertex>();

    public bool isDirected() => directed;

    public List<Vertex> getVertices() => vertices;

    public Vertex addVertex(string label)
    {
        if (!byLabel.TryGetValue(label, out Vertex vertex))
        {
            vertex = new Vertex(label);
            byLabel[label] = vertex;
            vertices.Add(vertex);
        }
        return vertex;
    }

    /// <summary>
    /// An undirected graph gets the edge in both directions.
    /// </summary>
    public void addEdge(string from, string to, string label)
    {
        Vertex source = addVertex(from), target = addVertex(to);
        source.addEdge(new Edge(target, label));
        if (!directed)
            target.addEdge(new Edge(source, label));
    }

    /// <summary>
    /// An undirected graph over the given vertices, keeping their edges.
    /// </summary>
    public static Graph fromVertices(List<Vertex> vertices)
    {
        var graph = new Graph(false);
        foreach (Vertex vertex in vertices)
        {
            graph.vertices.Add(vertex);
            graph.byLabel[vertex.getLabel()] = vertex;
        }
        return graph;
    }
}

public class Vertex(string label)
{
    private readonly List<Edge> edges = new List<Edge>();

    public string getLabel() => label;

    public List<Edge> getEdges() => edges;

    public void addEdge(Edge edge) => edges.Add(edge);
}

public class Edge(Vertex target, string label)
{
    public Vertex getTarget() => target;

    public string getLabel() => label;
}

/// <summary>
/// A cycle met while sorting: the edge from one vertex back to one on the current path.
/// </summary>
public class CycleException(string from, string to) : Exception($"Cycle from {from} to {to}.")
{
    public string From { get; } = from;
    public string To { get; } = to;
}
