/*
 * Declares the terrain types of track edges, the structures built on track, and single or double
 * track capacity.
 */
namespace ValteBex.Map;

public enum EdgeType
{
    Plain,
    Woods,
    Mountain,
    River,
    ExistingBridge,
    BridgeSite,
    MountainPass,
    Blocked
}

public enum TrackStructureType
{
    None,
    Tunnel,
    MajorBridge
}

public enum TrackCapacity
{
    Single,
    Double
}
