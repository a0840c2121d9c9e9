namespace ValteBex.Rendering;

/// <summary>
/// How the visible track edges meet at one cell of the track topology.
/// </summary>
public enum TrackNodeType
{
    /// <summary>One edge: the line ends here.</summary>
    Endpoint,
    /// <summary>Two edges on opposite sides: the line runs straight through.</summary>
    Through,
    /// <summary>Two edges that are not opposite: the line turns.</summary>
    Bend,
    /// <summary>Three edges: a junction.</summary>
    ThreeWay,
    /// <summary>No edges, four or more, or a forced boundary.</summary>
    Complex
}
