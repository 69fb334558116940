/*
 * Graph edge contract: comparable, with read-only Source and Target vertices.
 */
using System;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
public interface IEdge : IComparable
{   
    IVertex Source
    {
        get;
    }

    IVertex Target
    {
        get;
    }
}
}
