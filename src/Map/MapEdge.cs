using ValteBex.World;

namespace ValteBex.Map;

/// <summary>
/// Represents a rail-building link between two adjacent hexes.
/// The edge exists even when it has no built track.
/// </summary>
public class MapEdge
{
    /// <summary>
    /// Endpoints are stored in the given order; nothing here normalises A and B, so the same link
    /// built as (b, a) has swapped endpoints and a different Id.
    /// </summary>
    public MapEdge(HexCoordinate a, HexCoordinate b)
    {
        // Type, TrackStructure and capacities keep their defaults: plain terrain, single track
        // with single target, cost 100 and a 3-second build.
        A = a;
        B = b;
    }

    /// <summary>
    /// Parameterless form leaves A and B at their defaults and still draws a fresh Id, so a
    /// deserializer must supply Id to keep it stable.
    /// </summary>
    public MapEdge()
    {
    }

    /// <summary>
    /// Unique edge identifier.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// First hex endpoint of the edge.
    /// </summary>
    public HexCoordinate A { get; init; }

    /// <summary>
    /// Second hex endpoint of the edge.
    /// </summary>
    public HexCoordinate B { get; init; }

    /// <summary>
    /// Terrain or river type for this edge.
    /// This describes the physical edge, not whether track has been built.
    /// </summary>
    public EdgeType Type { get; set; } = EdgeType.Plain;

    /// <summary>
    /// Structure installed for this edge, if any.
    /// </summary>
    public TrackStructureType TrackStructure { get; set; }

    /// <summary>
    /// Current number of main track lines on this edge.
    /// </summary>
    public TrackCapacity TrackCapacity { get; set; } = TrackCapacity.Single;

    /// <summary>
    /// Main track capacity that completion of the current expansion will install.
    /// Equal to <see cref="TrackCapacity"/> for ordinary projects.
    /// </summary>
    public TrackCapacity TargetTrackCapacity { get; set; } = TrackCapacity.Single;

    /// <summary>
    /// Cost to build track on this edge.
    /// </summary>
    public decimal BuildCost { get; set; } = 100m;

    /// <summary>
    /// Full construction duration for the currently shown project.
    /// </summary>
    public float BuildTimeSeconds { get; set; } = 3f;

    /// <summary>
    /// Full construction duration of the active clearing or install project.
    /// When positive it takes precedence over BuildTimeSeconds.
    /// </summary>
    public float ActiveBuildTimeSeconds { get; set; }

    /// <summary>
    /// Company that currently owns completed track on this edge.
    /// Null means no completed track exists here yet.
    /// </summary>
    public Guid? OwnerCompanyId { get; set; }

    /// <summary>
    /// Company that is currently building on this edge, if any.
    /// Non-null while a build is in progress.
    /// </summary>
    public Guid? BuildingCompanyId { get; set; }

    /// <summary>
    /// Seconds already spent on the current build project.
    /// </summary>
    public float BuildProgressSeconds { get; set; }

    /// <summary>
    /// Company holding the queued (reserved) build on this edge, if any.
    /// </summary>
    public Guid? QueuedCompanyId { get; set; }

    /// <summary>
    /// Priority order inside a company's pending build queue.
    /// Lower value activates first.
    /// </summary>
    public int? QueueOrder { get; set; }

    /// <summary>
    /// Simulation train that physically started the current construction work.
    /// </summary>
    public Guid? ReservedByTrainId { get; set; }

    /// <summary>
    /// True when the edge already has completed track from some company.
    /// </summary>
    public bool HasTrack => OwnerCompanyId != null;

    /// <summary>
    /// True when construction has started but the project is unfinished.
    /// </summary>
    public bool IsUnderConstruction => BuildingCompanyId != null;

    /// <summary>
    /// True when the edge has completed track or construction in progress.
    /// </summary>
    public bool IsBlocked => HasTrack || IsUnderConstruction;

    /// <summary>
    /// True when a company has reserved this edge in its build queue.
    /// </summary>
    public bool IsQueued => QueuedCompanyId != null;

    /// <summary>
    /// True when the edge cannot be claimed:
    /// owned track, an ongoing build, or a queue entry.
    /// </summary>
    public bool IsUnavailable => IsBlocked || IsQueued;

    /// <summary>
    /// True when completed track here is double track and can host two trains.
    /// </summary>
    public bool HasDoubleTrack =>
        HasTrack && TrackCapacity == TrackCapacity.Double;

    /// <summary>
    /// True when the active or visible project upgrades existing single track to double.
    /// </summary>
    public bool IsDoubleTrackUpgrade =>
        TargetTrackCapacity == TrackCapacity.Double && TrackCapacity != TrackCapacity.Double;

    /// <summary>
    /// Full duration used by the current physical construction project.
    /// </summary>
    public float CurrentBuildTimeSeconds =>
        ActiveBuildTimeSeconds > 0f ? ActiveBuildTimeSeconds : BuildTimeSeconds;

    /// <summary>
    /// True when the edge passes over a river, a built bridge or a bridge site.
    /// </summary>
    public bool HasRiver => Type == EdgeType.River ||
                            Type == EdgeType.ExistingBridge ||
                            Type == EdgeType.BridgeSite;
}
