namespace ValteBex.Map;

/// <summary>
/// Main track and structure mode for a construction expansion.
/// </summary>
public enum TrackConstructionMode
{
    /// <summary>
    /// Lays level track for a new single-track route.
    /// </summary>
    LayTrack = 0,

    /// <summary>
    /// Lays level track for a new double-track route.
    /// </summary>
    LayDoubleTrack = 3,

    /// <summary>
    /// Builds a single-track tunnel for relief beyond surface track.
    /// </summary>
    BuildTunnel = 1,

    /// <summary>
    /// Builds a double-track tunnel for relief beyond surface track.
    /// </summary>
    BuildDoubleTunnel = 4,

    /// <summary>
    /// Builds a single-track bridge for river terrain.
    /// </summary>
    BuildBridge = 2,

    /// <summary>
    /// Builds a double-track bridge for river terrain.
    /// </summary>
    BuildDoubleBridge = 5,

    /// <summary>
    /// Selects company track to upgrade or remove.
    /// </summary>
    TrackWorks = 6
}

/// <summary>
/// Small predicates used by construction endpoint callers and map feedback.
/// </summary>
public static class TrackConstructionModeExtensions
{
    /// <summary>
    /// True for tools that install a second parallel main line.
    /// </summary>
    public static bool BuildsDoubleTrack(this TrackConstructionMode mode) => mode switch
    {
        TrackConstructionMode.LayDoubleTrack or
        TrackConstructionMode.BuildDoubleTunnel or
        TrackConstructionMode.BuildDoubleBridge => true,
        _ => false
    };

    /// <summary>
    /// Converts double construction modes to their physical structure mode.
    /// </summary>
    public static TrackConstructionMode StructureMode(this TrackConstructionMode mode) => mode switch
    {
        TrackConstructionMode.LayDoubleTrack => TrackConstructionMode.LayTrack,
        TrackConstructionMode.BuildDoubleTunnel => TrackConstructionMode.BuildTunnel,
        TrackConstructionMode.BuildDoubleBridge => TrackConstructionMode.BuildBridge,
        _ => mode
    };
}
