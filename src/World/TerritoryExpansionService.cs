/*
 * Builds and expands a hex map outward in fixed-size chunks arranged in a five-by-five grid of
 * slots around the starting playable area. Create records the starting bounds and coast sides,
 * projects a land mask for all 24 surrounding slots, and turns some boundary water into plains
 * where projected land meets it. GetPreviews and GetPreview list which slots can be opened and
 * why. Purchase checks a slot, generates a separate random world of chunk size, copies its land,
 * cities, factories and edges inside the saved mask, and charges the player. Saved projections in
 * TerritoryExpansionState are reused so that a slot's land stays the same across calls.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;

namespace ValteBex.World;

public static class TerritoryExpansionService
{
    /// <summary>
    /// Slot coordinates run from -2 to 2 on each axis, so the grid holds 25 slots, and 24 of them
    /// can be surveyed because the centre is the starting map.
    /// </summary>
    public const int MaximumExpansionRing = 2;
    /// <summary>
    /// Each non-centre slot column spans 30 Q values and each non-centre slot row spans 16 R
    /// values; slots with X or Y equal to 0 use the starting map's own width or height on that
    /// axis.
    /// </summary>
    public const int ExpansionChunkWidth = 30;
    public const int ExpansionChunkHeight = 16;
    public const decimal SurveyCost = 100m;

    /// <summary>
    /// Must run once, on the starting world, before any purchase, because every later slot bound is
    /// measured from the Original* values fixed here.
    /// </summary>
    public static TerritoryExpansionState Create(World world, int seed, CityNameStyle cityNameStyle)
    {
        var playable = world.Hexes.Values
            .Where(hex => hex.IsPlayable)
            .ToList();

        // With no playable hexes, DefaultIfEmpty makes every bound 0 and Enabled is false, so
        // previews come back empty and purchases are refused.
        var expansion = new TerritoryExpansionState
        {
            Enabled = playable.Count > 0,
            RootSeed = seed,
            CityNameStyle = cityNameStyle,
            OriginalMinQ = playable.Select(hex => hex.Coordinate.Q).DefaultIfEmpty().Min(),
            OriginalMaxQ = playable.Select(hex => hex.Coordinate.Q).DefaultIfEmpty().Max(),
            OriginalMinR = playable.Select(hex => hex.Coordinate.R).DefaultIfEmpty().Min(),
            OriginalMaxR = playable.Select(hex => hex.Coordinate.R).DefaultIfEmpty().Max(),
            OriginalCoastSides = playable.Count > 0 ? DetectCoastSides(playable) : CoastOrientation.None,
            ProjectionVersion = 5
        };

        // Saves a projection for every slot, including empty ones for coast-blocked slots, so the
        // count reaches 24 and EnsureCurrentProjectionVersion does not rebuild on the next call.
        PopulateAllProjections(world, expansion);
        // Runs after projecting because it reads the saved land masks to decide which starting
        // coast water to fill.
        ReconcileProjectedCoastlines(world, expansion);
        return expansion;
    }

    public static IReadOnlyList<TerritoryPreview> GetPreviews(GameState state)
    {
        var expansion = state.TerritoryExpansion;
        if (!expansion.Enabled)
        {
            return Array.Empty<TerritoryPreview>();
        }

        // Ensure projections are regenerated if needed
        EnsureCurrentProjectionVersion(state.World, expansion);

        // A slot is offered only if it is not the centre and not yet bought. It must also be one
        // of the four slots that touch the centre along an edge, or sit next to a bought slot,
        // diagonals included. For example, (2,2) appears only after (1,1), (1,2) or (2,1) has been
        // bought.
        var purchased = expansion.PurchasedSlots.ToHashSet();
        var previews = new List<TerritorySlot>();

        for (var x = -MaximumExpansionRing; x <= MaximumExpansionRing; x++)
        {
            for (var y = -MaximumExpansionRing; y <= MaximumExpansionRing; y++)
            {
                var slot = new TerritorySlot(x, y);
                if ((x != 0 || y != 0) && !purchased.Contains(slot) && HasSurveyedInwardNeighbours(slot, purchased))
                {
                    previews.Add(slot);
                }
            }
        }

        // A listed slot can still be unavailable; CreatePreview sets Available and the reason
        // text.
        return previews.Select(slot => CreatePreview(state.World, expansion, slot)).ToList();
    }

    /// <summary>
    /// Skips the adjacency check in GetPreviews, so a caller can look at a slot that cannot yet be
    /// bought.
    /// </summary>
    public static TerritoryPreview GetPreview(GameState state, TerritorySlot slot)
    {
        EnsureCurrentProjectionVersion(state.World, state.TerritoryExpansion);
        return CreatePreview(state.World, state.TerritoryExpansion, slot);
    }

    /// <summary>
    /// Rebuilds projections when the stored version is below 5 or fewer than 24 are saved.
    /// Projections for bought slots are kept, so land that already exists is not projected again.
    /// </summary>
    private static void EnsureCurrentProjectionVersion(World world, TerritoryExpansionState expansion)
    {
        if (expansion.ProjectionVersion >= 5 && expansion.Projections.Count >= 24)
        {
            return;
        }

        expansion.Projections.RemoveAll(projection => !expansion.PurchasedSlots.Contains(projection.Slot));
        expansion.ProjectionVersion = 5;
        PopulateAllProjections(world, expansion);
    }

    private static void PopulateAllProjections(World world, TerritoryExpansionState expansion)
    {
        for (var x = -MaximumExpansionRing; x <= MaximumExpansionRing; x++)
        {
            for (var y = -MaximumExpansionRing; y <= MaximumExpansionRing; y++)
            {
                if (x == 0 && y == 0)
                {
                    continue;
                }
                // CreatePreview saves a projection as a side effect; its return value is not
                // needed here.
                CreatePreview(world, expansion, new TerritorySlot(x, y));
            }
        }

        // Pruning needs the full set, so it runs after every slot has been projected.
        PruneUnreachableProjections(expansion);
    }

    /// <summary>
    /// Clears the land of any unbought slot whose land is too small or that cannot be reached from
    /// the centre through slots that keep their land. A cleared slot then fails the land-count test
    /// in CreatePreview for good.
    /// </summary>
    private static void PruneUnreachableProjections(TerritoryExpansionState expansion)
    {
        var projections = expansion.Projections.ToDictionary(projection => projection.Slot);
        var reachable = new HashSet<TerritorySlot>();
        // Sorted by ring (largest absolute coordinate) and then by total absolute coordinate, so
        // (1,0) comes before (1,1) and every ring-1 slot before ring 2. A slot's inward neighbours
        // are therefore judged before the slot itself.
        foreach (var projection in expansion.Projections.OrderBy(projection => Math.Max(Math.Abs(projection.Slot.X), Math.Abs(projection.Slot.Y))).ThenBy(projection => Math.Abs(projection.Slot.X) + Math.Abs(projection.Slot.Y)))
        {
            if (expansion.PurchasedSlots.Contains(projection.Slot))
            {
                reachable.Add(projection.Slot);
                continue;
            }
            var (minimumQ, maximumQ, minimumR, maximumR) = GetSlotBounds(expansion, projection.Slot);
            // Uses the same threshold as CreatePreview. A 30-by-16 chunk gives 480 × 0.08 = 38.4,
            // rounded to 38. A slot 40 wide with Y = 0 and a 16-row chunk gives 51. Small chunks
            // never go below 12.
            var minimumLand = Math.Max(12, (int)Math.Round((maximumQ - minimumQ + 1) * (maximumR - minimumR + 1) * 0.08));
            if (projection.Land.Count < minimumLand || !HasReachableInwardNeighbours(projection.Slot, reachable))
            {
                projection.Land.Clear();
            }
            else
            {
                reachable.Add(projection.Slot);
            }
        }
    }

    /// <summary>
    /// Turns a starting-map boundary water hex into plains when each of its neighbours that lies
    /// inside some slot's bounds is projected land for that slot. This stops water strips from
    /// staying between the old map and new land.
    /// </summary>
    private static void ReconcileProjectedCoastlines(World world, TerritoryExpansionState expansion)
    {
        var projected = expansion.Projections
            .Select(projection =>
            {
                var bounds = GetSlotBounds(expansion, projection.Slot);
                return (Projection: projection, Bounds: bounds);
            })
            .ToList();

        var refreshed = new List<HexCoordinate>();
        // Only playable water on the outermost row or column of the starting bounds is examined.
        foreach (var hex in world.Hexes.Values.Where(hex =>
            hex.IsPlayable
            && hex.Terrain == TerrainType.Water
            && (hex.Coordinate.Q == expansion.OriginalMinQ
                || hex.Coordinate.Q == expansion.OriginalMaxQ
                || hex.Coordinate.R == expansion.OriginalMinR
                || hex.Coordinate.R == expansion.OriginalMaxR))
            .ToList())
        {
            // Neighbours that fall inside no slot's bounds (for example, inside the starting map)
            // are dropped. Only neighbours that fall inside a slot's bounds take part in the test
            // below.
            var neighbourSlots = HexCoordinate.GetNeighbours(hex.Coordinate)
                .Select(coordinate => (
                    Coordinate: coordinate,
                    Item: projected.FirstOrDefault(item =>
                        coordinate.Q >= item.Bounds.MinimumQ
                        && coordinate.Q <= item.Bounds.MaximumQ
                        && coordinate.R >= item.Bounds.MinimumR
                        && coordinate.R <= item.Bounds.MaximumR)))
                .Where(item => item.Item.Projection is not null)
                .ToList();
            // A hex with no such neighbour, or with any of them outside its slot's land mask,
            // stays water.
            if (neighbourSlots.Count == 0
                || neighbourSlots.Any(item => !item.Item.Projection.Land.Contains(item.Coordinate)))
            {
                continue;
            }

            hex.Terrain = TerrainType.Plains;
            refreshed.Add(hex.Coordinate);
        }

        // Edges touching the changed hexes are rebuilt from their new terrain, keeping each edge's
        // type.
        RefreshTerrainEdges(world, refreshed);

        if (refreshed.Count > 0)
        {
            world.TouchVisuals();
        }
    }

    /// <summary>
    /// Same rule as HasSurveyedInwardNeighbours, but checked against slots that survived pruning
    /// instead of bought slots.
    /// </summary>
    private static bool HasReachableInwardNeighbours(TerritorySlot slot, IReadOnlySet<TerritorySlot> reachable)
    {
        if (Math.Abs(slot.X) + Math.Abs(slot.Y) == 1)
        {
            return true;
        }

        return reachable.Any(surveyed =>
            Math.Max(Math.Abs(surveyed.X - slot.X), Math.Abs(surveyed.Y - slot.Y)) == 1);
    }

    /// <summary>
    /// Returns the number of hexes added, which can be 0 if no projected hex was free to fill.
    /// </summary>
    public static int Purchase(GameState state, Guid playerId, TerritorySlot slot)
    {
        var expansion = state.TerritoryExpansion;
        if (!expansion.Enabled)
        {
            throw new InvalidOperationException("Territory surveying is unavailable on this map.");
        }

        // Checked before the preview lookup so that out-of-range and centre slots get a specific
        // message.
        if (Math.Abs(slot.X) > MaximumExpansionRing || Math.Abs(slot.Y) > MaximumExpansionRing || (slot.X == 0 && slot.Y == 0))
        {
            throw new InvalidOperationException("That territory lies outside the current survey range.");
        }

        if (expansion.PurchasedSlots.Contains(slot))
        {
            throw new InvalidOperationException("That territory has already been surveyed.");
        }

        // Reuses GetPreviews, so a slot that does not touch the centre or a bought slot is refused
        // here.
        var preview = GetPreviews(state).FirstOrDefault(candidate => candidate.Slot == slot)
            ?? throw new InvalidOperationException("Survey the adjoining territories before opening this one.");
        if (!preview.Available)
        {
            throw new InvalidOperationException(preview.UnavailableReason);
        }

        var player = state.Players.SingleOrDefault(candidate => candidate.Id == playerId)
            ?? throw new InvalidOperationException("Player not found.");
        if (player.Cash < SurveyCost)
        {
            throw new InvalidOperationException($"Surveying this territory costs £{SurveyCost:N0}.");
        }

        // Generation runs before cash is taken and before the slot is recorded, so if it throws,
        // neither changes.
        var added = AddTerritory(state.World, expansion, preview);
        player.Cash -= SurveyCost;
        expansion.PurchasedSlots.Add(slot);
        // The world now has new cities and factories, so passenger pools and charter fees are
        // recomputed afterwards.
        state.InitializePassengerPools();
        state.World.AssignCharterFees();
        state.World.TouchVisuals();
        return added;
    }

    // ── Projection and generation ───────────────────────────────────────────

    private static TerritoryPreview CreatePreview(World world, TerritoryExpansionState expansion, TerritorySlot slot)
    {
        var (minimumQ, maximumQ, minimumR, maximumR) = GetSlotBounds(expansion, slot);

        // The baseline starts available with zero estimated hexes; the blocked branch and the
        // final return override these.
        var baseline = new TerritoryPreview(slot, minimumQ, maximumQ, minimumR, maximumR, 0, true, "");
        if (IsBlockedByOriginalCoast(expansion, slot))
        {
            // An empty projection is still saved, so the slot counts toward the 24 and is never
            // projected again.
            SaveProjection(expansion, slot, []);
            return baseline with { Available = false, UnavailableReason = "The established coast prevents surveying in that direction." };
        }

        // A saved projection wins over a fresh build, so a slot's land stays fixed once projected,
        // even after the world grows.
        var savedProjection = expansion.Projections.FirstOrDefault(projection => projection.Slot == slot);
        var projectedLand = savedProjection is null
            ? BuildProjectedLand(world, expansion, baseline)
            : savedProjection.Land.ToHashSet();

        if (savedProjection is null)
        {
            SaveProjection(expansion, slot, projectedLand);
        }

        var estimated = projectedLand.Count;
        var minimumLand = Math.Max(12, (int)Math.Round((maximumQ - minimumQ + 1) * (maximumR - minimumR + 1) * 0.08));
        // Judged against the current world, so a slot can become connected after a neighbouring
        // purchase adds land next to it.
        var connected = HasConnectionToExistingWorld(world, projectedLand);
        var available = estimated >= minimumLand && connected;

        return baseline with
        {
            EstimatedPlayableHexes = estimated,
            ProjectedLand = projectedLand,
            Available = available,
            UnavailableReason = available
                ? ""
                : estimated < minimumLand
                    ? "There is too little viable land in this direction."
                    : "This territory is not yet connected to surveyed land."
        };
    }

    /// <summary>
    /// True when a projected hex lies next to an existing non-water hex, or next to water that
    /// itself touches a non-water hex other than that projected hex. Land across a single water hex
    /// therefore still counts as connected.
    /// </summary>
    private static bool HasConnectionToExistingWorld(World world, IReadOnlySet<HexCoordinate> projectedLand)
    {
        foreach (var coordinate in projectedLand)
        {
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (!world.Hexes.TryGetValue(neighbour, out var hex))
                {
                    continue;
                }
                if (hex.Terrain != TerrainType.Water)
                {
                    return true;
                }
                // Sea canyons are narrow, but two-tile sea channels are valid and
                // should not block otherwise generous map-completing land.
                foreach (var waterNeighbour in HexCoordinate.GetNeighbours(neighbour))
                {
                    if (waterNeighbour == coordinate || !world.Hexes.TryGetValue(waterNeighbour, out var waterHex))
                    {
                        continue;
                    }
                    if (waterHex.Terrain != TerrainType.Water)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Worked example: with starting Q bounds 0 to 39, X = -1 gives Q -30 to -1, X = 1 gives 40 to
    /// 69, and X = 2 gives 70 to 99. X = 0 keeps 0 to 39. R uses the same rule with chunks of 16.
    /// </summary>
    private static (int MinimumQ, int MaximumQ, int MinimumR, int MaximumR) GetSlotBounds(TerritoryExpansionState expansion, TerritorySlot slot)
    {
        int minimumQ, maximumQ, minimumR, maximumR;
        minimumQ = slot.X switch
        {
            < 0 => expansion.OriginalMinQ + slot.X * ExpansionChunkWidth,
            > 0 => expansion.OriginalMaxQ + 1 + (slot.X - 1) * ExpansionChunkWidth,
            _ => expansion.OriginalMinQ
        };
        maximumQ = slot.X == 0 ? expansion.OriginalMaxQ : minimumQ + ExpansionChunkWidth - 1;
        minimumR = slot.Y switch
        {
            < 0 => expansion.OriginalMinR + slot.Y * ExpansionChunkHeight,
            > 0 => expansion.OriginalMaxR + 1 + (slot.Y - 1) * ExpansionChunkHeight,
            _ => expansion.OriginalMinR
        };
        maximumR = slot.Y == 0 ? expansion.OriginalMaxR : minimumR + ExpansionChunkHeight - 1;

        return (minimumQ, maximumQ, minimumR, maximumR);
    }

    /// <summary>
    /// Sorts the land by Q and then R so the saved list has a stable order. The first projection
    /// saved for a slot is kept and later calls do nothing.
    /// </summary>
    private static void SaveProjection(
        TerritoryExpansionState expansion,
        TerritorySlot slot,
        IEnumerable<HexCoordinate> projectedLand)
    {
        if (expansion.Projections.Any(projection => projection.Slot == slot))
        {
            return;
        }

        expansion.Projections.Add(new TerritoryProjection
        {
            Slot = slot,
            Land = projectedLand
                .OrderBy(coordinate => coordinate.Q)
                .ThenBy(coordinate => coordinate.R)
                .ToList()
        });
    }

    /// <summary>
    /// Slots whose absolute coordinates sum to 1 are the four that touch the centre along an edge,
    /// so they need no bought neighbour.
    /// </summary>
    private static bool HasSurveyedInwardNeighbours(TerritorySlot slot, IReadOnlySet<TerritorySlot> purchased)
    {
        if (Math.Abs(slot.X) + Math.Abs(slot.Y) == 1)
        {
            return true;
        }

        return purchased.Any(surveyed =>
            Math.Max(Math.Abs(surveyed.X - slot.X), Math.Abs(surveyed.Y - slot.Y)) == 1);
    }

    /// <summary>
    /// Flags a side as coast when at least 65% of the hexes on that outermost row or column are
    /// water; for example, 13 water out of 20 gives exactly 0.65 and is flagged.
    /// </summary>
    private static CoastOrientation DetectCoastSides(IReadOnlyCollection<Hex> playable)
    {
        var minimumQ = playable.Min(hex => hex.Coordinate.Q);
        var maximumQ = playable.Max(hex => hex.Coordinate.Q);
        var minimumR = playable.Min(hex => hex.Coordinate.R);
        var maximumR = playable.Max(hex => hex.Coordinate.R);
        var coast = CoastOrientation.None;
        if (BoundaryWaterShare(playable.Where(hex => hex.Coordinate.R == minimumR)) >= 0.65) coast |= CoastOrientation.North;
        if (BoundaryWaterShare(playable.Where(hex => hex.Coordinate.Q == maximumQ)) >= 0.65) coast |= CoastOrientation.East;
        if (BoundaryWaterShare(playable.Where(hex => hex.Coordinate.R == maximumR)) >= 0.65) coast |= CoastOrientation.South;
        if (BoundaryWaterShare(playable.Where(hex => hex.Coordinate.Q == minimumQ)) >= 0.65) coast |= CoastOrientation.West;
        return coast;
    }

    /// <summary>
    /// An empty boundary counts as 0% water, so no side is flagged from it.
    /// </summary>
    private static double BoundaryWaterShare(IEnumerable<Hex> boundary)
    {
        var values = boundary.ToList();
        return values.Count == 0 ? 0 : (double)values.Count(hex => hex.Terrain == TerrainType.Water) / values.Count;
    }

    /// <summary>
    /// A map with coast on all four sides blocks nothing, so an island start can still grow in
    /// every direction.
    /// </summary>
    private static bool IsBlockedByOriginalCoast(TerritoryExpansionState expansion, TerritorySlot slot)
    {
        var coast = expansion.OriginalCoastSides;
        if (coast == (CoastOrientation.North | CoastOrientation.East | CoastOrientation.South | CoastOrientation.West))
        {
            return false;
        }
        // A diagonal slot is blocked if either of its sides is coast; for example, (-1,-1) is
        // blocked by a west or a north coast.
        return (slot.X < 0 && coast.HasFlag(CoastOrientation.West))
            || (slot.X > 0 && coast.HasFlag(CoastOrientation.East))
            || (slot.Y < 0 && coast.HasFlag(CoastOrientation.North))
            || (slot.Y > 0 && coast.HasFlag(CoastOrientation.South));
    }

    public static bool IsProjectedLand(TerritoryPreview preview, int q, int r) => preview.ProjectedLand.Contains(new HexCoordinate(q, r));

    /// <summary>
    /// Projects land from the starting map's outermost ring of playable hexes. A point becomes land
    /// where it is closer to boundary land than to boundary water, with sine waves added to the
    /// gap. The result is then clipped to one large rounded outline.
    /// </summary>
    private static HashSet<HexCoordinate> BuildProjectedLand(
        World world,
        TerritoryExpansionState expansion,
        TerritoryPreview preview)
    {
        var originalHexes = world.Hexes.Values
            .Where(hex => hex.IsPlayable
                && hex.Coordinate.Q >= expansion.OriginalMinQ
                && hex.Coordinate.Q <= expansion.OriginalMaxQ
                && hex.Coordinate.R >= expansion.OriginalMinR
                && hex.Coordinate.R <= expansion.OriginalMaxR
                && (hex.Coordinate.Q == expansion.OriginalMinQ
                    || hex.Coordinate.Q == expansion.OriginalMaxQ
                    || hex.Coordinate.R == expansion.OriginalMinR
                    || hex.Coordinate.R == expansion.OriginalMaxR))
            .ToList();
        var originalLand = originalHexes
            .Where(hex => hex.Terrain != TerrainType.Water)
            .Select(hex => hex.Coordinate)
            .ToList();
        // If the boundary has no land, all starting land inside the bounds seeds the distances. If
        // there is still none, no land is projected.
        var originalLandSeeds = originalLand.Count > 0
            ? originalLand
            : world.Hexes.Values
                .Where(hex => hex.IsPlayable
                    && hex.Terrain != TerrainType.Water
                    && hex.Coordinate.Q >= expansion.OriginalMinQ
                    && hex.Coordinate.Q <= expansion.OriginalMaxQ
                    && hex.Coordinate.R >= expansion.OriginalMinR
                    && hex.Coordinate.R <= expansion.OriginalMaxR)
                .Select(hex => hex.Coordinate)
                .ToList();
        var originalWater = originalHexes
            .Where(hex => hex.Terrain == TerrainType.Water)
            .Select(hex => hex.Coordinate)
            .ToList();
        var land = new HashSet<HexCoordinate>();
        if (originalLandSeeds.Count == 0)
        {
            return land;
        }

        // Only the boundary facing the empty chunk determines its landform.
        var faces = GetFacingBoundaryWaterShare(world, preview.Slot) >= 0.75;
        for (var q = preview.MinQ; q <= preview.MaxQ; q++)
        {
            for (var r = preview.MinR; r <= preview.MaxR; r++)
            {
                var coordinate = new HexCoordinate(q, r);
                var landDistance = originalLandSeeds.Min(seed => ProjectionDistance(coordinate, seed));
                var waterDistance = originalWater.Count == 0 ? double.MaxValue : originalWater.Min(seed => ProjectionDistance(coordinate, seed));
                var nearest = Math.Min(landDistance, waterDistance);
                // The wave's strength grows with distance from the nearest boundary hex, from 7 up
                // to 41 for the first term and from 3 up to 15 for the second, so far-off
                // coastlines vary more.
                var wave = Math.Sin(ProjectedX(coordinate) * 0.019 + Math.Sin(ProjectedZ(coordinate) * 0.008) * 2.2)
                    * (7d + Math.Min(nearest * 0.055, 34))
                    + Math.Sin(ProjectedZ(coordinate) * 0.027 - ProjectedX(coordinate) * 0.006)
                    * (3d + Math.Min(nearest * 0.02, 12));
                // With no boundary water the score is fixed at 100, so every hex is land unless
                // the outline removes it.
                var score = originalWater.Count == 0 ? 100 : waterDistance - landDistance + wave;
                var islandFace = originalWater.Count > 0 && waterDistance + 0.2 < landDistance;
                // The wave is at least -56, so 100 + wave is at least 44. An island-facing hex is
                // therefore always land unless the outline rejects it.
                if (islandFace && faces) score = 100 + wave;
                if (score <= 0 || !KeepIslandSilhouette(expansion, coordinate)) continue;
                land.Add(coordinate);
            }
        }
        return land;
    }

    /// <summary>
    /// Unlike the coast sides stored at creation, this measures the current playable area, so the
    /// result changes as territories are added. A slot with X not equal to 0 is judged by its west
    /// or east column; only slots with X = 0 use the north or south row.
    /// </summary>
    private static double GetFacingBoundaryWaterShare(World world, TerritorySlot slot)
    {
        var playable = world.Hexes.Values.Where(hex => hex.IsPlayable).ToList();
        // An empty world or empty boundary counts as fully water.
        if (playable.Count == 0) return 1;
        var minimumQ = playable.Min(hex => hex.Coordinate.Q);
        var maximumQ = playable.Max(hex => hex.Coordinate.Q);
        var minimumR = playable.Min(hex => hex.Coordinate.R);
        var maximumR = playable.Max(hex => hex.Coordinate.R);
        var boundary = playable.Where(hex => slot.X < 0 ? hex.Coordinate.Q == minimumQ
            : slot.X > 0 ? hex.Coordinate.Q == maximumQ
            : slot.Y < 0 ? hex.Coordinate.R == minimumR : hex.Coordinate.R == maximumR).ToList();
        return boundary.Count == 0 ? 1 : (double)boundary.Count(hex => hex.Terrain == TerrainType.Water) / boundary.Count;
    }

    /// <summary>
    /// Straight-line distance between hex centres in the plane given by ProjectedX and ProjectedZ.
    /// </summary>
    private static double ProjectionDistance(HexCoordinate a, HexCoordinate b)
    {
        var x = ProjectedX(a) - ProjectedX(b);
        var z = ProjectedZ(a) - ProjectedZ(b);
        return Math.Sqrt(x * x + z * z);
    }

    private static double ProjectedX(HexCoordinate coordinate) => 1.5 * coordinate.Q;

    /// <summary>
    /// Rows are √3 apart and odd columns are shifted half a row, so for example (1,0) sits at Z ≈
    /// 0.866.
    /// </summary>
    private static double ProjectedZ(HexCoordinate coordinate) => Math.Sqrt(3) * (coordinate.R + 0.5 * (coordinate.Q & 1));

    /// <summary>
    /// Keeps a hex when it falls inside a rounded box, with exponent 3.25, that covers the whole
    /// five-by-five slot area, with the edge slightly wavy. The centre scores 0 and is always kept.
    /// A hex on the outermost column with its R at the centre scores about 1 and is kept or dropped
    /// depending on the wave.
    /// </summary>
    private static bool KeepIslandSilhouette(TerritoryExpansionState expansion, HexCoordinate coordinate)
    {
        var minimumQ = expansion.OriginalMinQ - ExpansionChunkWidth * 2;
        var maximumQ = expansion.OriginalMaxQ + ExpansionChunkWidth * 2;
        var minimumR = expansion.OriginalMinR - ExpansionChunkHeight * 2;
        var maximumR = expansion.OriginalMaxR + ExpansionChunkHeight * 2;
        var centerQ = (minimumQ + maximumQ) * 0.5;
        var centerR = (minimumR + maximumR) * 0.5;
        var radiusQ = Math.Max(1, (maximumQ - minimumQ + 1) * 0.5);
        var radiusR = Math.Max(1, (maximumR - minimumR + 1) * 0.5);
        var oddsA = Math.Abs((coordinate.Q - centerQ) / radiusQ);
        var oddsB = Math.Abs((coordinate.R - centerR) / radiusR);
        var power = Math.Pow(oddsA, 3.25) + Math.Pow(oddsB, 3.25);
        var wave = Math.Sin(coordinate.Q * 0.31 + coordinate.R * 0.09) * 0.045
            + Math.Sin(coordinate.R * 0.27 - coordinate.Q * 0.07) * 0.035;
        // The two waves together shift the limit by at most ±0.08 around 1.02.
        return power <= 1.02 + wave;
    }

    private static int AddTerritory(World world, TerritoryExpansionState expansion, TerritoryPreview preview)
    {
        var width = preview.MaxQ - preview.MinQ + 1;
        var height = preview.MaxR - preview.MinR + 1;
        // A given root seed and slot always give the same derived seed, so generation repeats
        // exactly for that slot.
        var derivedSeed = DeriveSeed(expansion.RootSeed, preview.Slot.X, preview.Slot.Y);
        var random = new Random(derivedSeed ^ 0x2D2816FE);
        var generated = WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions
        {
            Seed = derivedSeed,
            CityNameStyle = expansion.CityNameStyle,
            Width = width,
            Height = height,
            CityCount = Math.Max(3, width * height / 95),
            CoastSide = CoastOrientation.None,
            WaterPercent = random.Next(8, 19)
        });

        // A generated coordinate (q, r) becomes (q + MinQ, r + MinR).
        var offset = new HexCoordinate(preview.MinQ, preview.MinR);
        // Captured before any hexes are added, so protection near existing land is measured only
        // against land that was there before the purchase.
        var occupied = world.Hexes.Values
            .Where(hex => hex.Terrain != TerrainType.Water)
            .Select(hex => hex.Coordinate)
            .ToHashSet();
        var addedCoordinates = new HashSet<HexCoordinate>();
        foreach (var sourceHex in generated.Hexes.Values.Where(hex => hex.IsPlayable))
        {
            var coordinate = Translate(sourceHex.Coordinate, offset);
            // Hexes already in the world are never replaced, and generated hexes outside the saved
            // land mask are dropped.
            if (world.Hexes.ContainsKey(coordinate) || !IsProjectedLand(preview, coordinate.Q, coordinate.R))
            {
                continue;
            }

            var terrain = sourceHex.Terrain;
            // Mountains and hills are flattened where the mask ends or within two hexes of
            // existing land, so crossings between old and new land stay on plains.
            if (terrain is TerrainType.Mountains or TerrainType.Hills
                && IsProtectedSurveyConnection(coordinate, preview, occupied))
            {
                terrain = TerrainType.Plains;
            }

            world.Hexes[coordinate] = new Hex(coordinate, terrain);
            addedCoordinates.Add(coordinate);
        }

        var cityMap = new Dictionary<HexCoordinate, City>();
        var occupiedCities = world.Cities.Select(city => city.Location).ToHashSet();
        // One random stream is shared by city and factory placement, so reordering these loops
        // would change the results for a given seed.
        var placementRandom = new Random(derivedSeed ^ 1640531527);
        foreach (var source in generated.Cities)
        {
            var coordinate = Translate(source.Location, offset);
            // A city whose translated spot is unusable moves to the best open added hex at least 3
            // hexes from other cities. It is skipped only when no added hex is open.
            var target = FindSuitableProjectedHex(world, addedCoordinates, coordinate, occupiedCities, 3, false, placementRandom);
            if (target is null) continue;
            var city = CloneCity(source, target.Value, CreateTerritoryName(source.Name, preview.Slot));
            world.Cities.Add(city);
            world.Hexes[target.Value].City = city;
            occupiedCities.Add(target.Value);
            cityMap[source.Location] = city;
        }

        var factoryOccupied = world.Factories.Select(factory => factory.Location).ToHashSet();
        foreach (var sourceFactory in generated.Factories)
        {
            // A factory that stood on a generated city follows that city to its new spot; other
            // factories search the added hexes, at least 3 from other factories.
            var mappedCity = cityMap.GetValueOrDefault(sourceFactory.Location);
            var preferred = mappedCity?.Location ?? Translate(sourceFactory.Location, offset);
            var target = mappedCity is null
                ? FindSuitableProjectedHex(world, addedCoordinates, preferred, factoryOccupied, 3, false, placementRandom)
                : mappedCity.Location;
            if (target is null) continue;

            var factoryName = sourceFactory.Name;
            var linkedCity = generated.Cities.FirstOrDefault(city => city.Location == sourceFactory.Location);
            // When the factory name begins with its generated city's name, that prefix is replaced
            // with the new city name, so the two names stay matched.
            if (linkedCity is not null && mappedCity is not null && factoryName.StartsWith(linkedCity.Name, StringComparison.OrdinalIgnoreCase))
            {
                factoryName = mappedCity.Name + factoryName[linkedCity.Name.Length..];
            }

            world.Factories.Add(new Factory
            {
                Name = factoryName,
                Location = target.Value,
                PrimaryInput = sourceFactory.PrimaryInput,
                SecondaryInput = sourceFactory.SecondaryInput,
                OutputResource = sourceFactory.OutputResource,
                AvailableFromYear = sourceFactory.AvailableFromYear
            });
            factoryOccupied.Add(target.Value);
        }

        foreach (var edge in generated.Edges)
        {
            var a = Translate(edge.A, offset);
            var b = Translate(edge.B, offset);
            if (!world.Hexes.ContainsKey(a) || !world.Hexes.ContainsKey(b))
            {
                continue;
            }

            // An edge with an endpoint outside the mask joins old and new hexes, so it is rebuilt
            // as plain from both terrains instead of copying generated track data.
            if (!IsProjectedLand(preview, a.Q, a.R) || !IsProjectedLand(preview, b.Q, b.R))
            {
                var coastalEdge = new ValteBex.Map.MapEdge(a, b);
                EdgeBuildRules.Apply(coastalEdge, world.Hexes[a].Terrain, world.Hexes[b].Terrain, ValteBex.Map.EdgeType.Plain);
                world.Edges.Add(coastalEdge);
                continue;
            }

            world.Edges.Add(CloneEdge(edge, a, b));
        }

        // Fill old-world mesh links that cross the survey boundary but were absent in
        // the independently generated chunk.
        foreach (var coordinate in addedCoordinates)
        {
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (!world.Hexes.ContainsKey(neighbour) || world.GetEdge(coordinate, neighbour) is not null)
                {
                    continue;
                }

                var edge = new ValteBex.Map.MapEdge(coordinate, neighbour);
                EdgeBuildRules.Apply(edge, world.Hexes[coordinate].Terrain, world.Hexes[neighbour].Terrain, ValteBex.Map.EdgeType.Plain);
                world.Edges.Add(edge);
            }
        }

        // Runs after edges exist, because RefreshTerrainEdges only updates edges that are already
        // present.
        ReconcileSurveyedCoastline(world, preview, addedCoordinates);
        return addedCoordinates.Count;
    }

    /// <summary>
    /// True when the hex touches a hex outside the land mask, or lies within two hexes of existing
    /// land. The square scan over Q and R from -2 to +2 keeps the 19 of its 25 positions that are
    /// within distance 2.
    /// </summary>
    private static bool IsProtectedSurveyConnection(
        HexCoordinate coordinate,
        TerritoryPreview preview,
        IReadOnlySet<HexCoordinate> existingLand)
    {
        if (HexCoordinate.GetNeighbours(coordinate).Any(neighbour => !preview.ProjectedLand.Contains(neighbour)))
        {
            return true;
        }

        for (var q = coordinate.Q - 2; q <= coordinate.Q + 2; q++)
        {
            for (var r = coordinate.R - 2; r <= coordinate.R + 2; r++)
            {
                var other = new HexCoordinate(q, r);
                if (HexDistance(coordinate, other) <= 2 && existingLand.Contains(other))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fills water outside the new chunk when it touches at least one added hex and each of its
    /// neighbours inside the chunk rectangle is projected land. Every world hex is scanned, not
    /// just those near the chunk.
    /// </summary>
    private static void ReconcileSurveyedCoastline(
        World world,
        TerritoryPreview preview,
        IReadOnlySet<HexCoordinate> addedCoordinates)
    {
        var refreshed = new List<HexCoordinate>();
        foreach (var hex in world.Hexes.Values.Where(hex =>
            hex.Terrain == TerrainType.Water && !addedCoordinates.Contains(hex.Coordinate)).ToList())
        {
            var neighbours = HexCoordinate.GetNeighbours(hex.Coordinate)
                .Where(coordinate =>
                    coordinate.Q >= preview.MinQ && coordinate.Q <= preview.MaxQ
                    && coordinate.R >= preview.MinR && coordinate.R <= preview.MaxR)
                .ToList();
            if (neighbours.Count == 0
                || !neighbours.Any(addedCoordinates.Contains)
                || neighbours.Any(coordinate => !preview.ProjectedLand.Contains(coordinate)))
            {
                continue;
            }

            // The fill takes the most common non-water terrain among those neighbours. Ties go to
            // the lowest enum value, and plains are used when none exists.
            hex.Terrain = neighbours
                .Where(world.Hexes.ContainsKey)
                .Select(coordinate => world.Hexes[coordinate].Terrain)
                .Where(terrain => terrain != TerrainType.Water)
                .GroupBy(terrain => terrain)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .Select(group => group.Key)
                .FirstOrDefault(TerrainType.Plains);
            refreshed.Add(hex.Coordinate);
        }

        RefreshTerrainEdges(world, refreshed);
    }

    /// <summary>
    /// Keeps each edge's type but re-applies the build rules for the current terrain on both sides.
    /// A hex without a neighbour or without an edge is skipped.
    /// </summary>
    private static void RefreshTerrainEdges(World world, IEnumerable<HexCoordinate> coordinates)
    {
        foreach (var coordinate in coordinates)
        {
            foreach (var neighbour in HexCoordinate.GetNeighbours(coordinate))
            {
                if (!world.Hexes.TryGetValue(neighbour, out var other)
                    || world.GetEdge(coordinate, neighbour) is not { } edge)
                {
                    continue;
                }

                EdgeBuildRules.Apply(edge, world.Hexes[coordinate].Terrain, other.Terrain, edge.Type);
            }
        }
    }

    /// <summary>
    /// Returns null only when no candidate hex is free of cities, not water and, unless allowed,
    /// not mountains.
    /// </summary>
    private static HexCoordinate? FindSuitableProjectedHex(
        World world,
        IReadOnlyCollection<HexCoordinate> candidates,
        HexCoordinate preferred,
        IReadOnlyCollection<HexCoordinate> occupied,
        int minimumSpacing,
        bool allowMountains,
        Random random)
    {
        var candidateSet = candidates as IReadOnlySet<HexCoordinate> ?? candidates.ToHashSet();
        var open = candidates
            .Where(coordinate =>
            {
                var hex = world.Hexes[coordinate];
                return hex.City is null
                    && hex.Terrain != TerrainType.Water
                    && (allowMountains || hex.Terrain != TerrainType.Mountains);
            })
            .ToList();
        if (open.Count == 0)
        {
            return null;
        }

        // The preferred hex wins outright when it is open and at least minimumSpacing from every
        // occupied hex.
        if (open.Contains(preferred) && occupied.All(existing => HexDistance(preferred, existing) >= minimumSpacing))
            return preferred;
        var preferredSpaced = open.Where(coordinate => occupied.All(existing => HexDistance(coordinate, existing) >= minimumSpacing)).ToList();
        // If no open hex meets the spacing, the spacing rule is dropped and every open hex is
        // ranked.
        var target = preferredSpaced.Count > 0 ? preferredSpaced : open;
        // Ranked by number of neighbours among the candidates, then by distance to the nearest
        // occupied hex, then by a random draw. Hexes deep inside new land and far from others come
        // first.
        return target
            .Select(coordinate => new
            {
                Coordinate = coordinate,
                InteriorNeighbours = HexCoordinate.GetNeighbours(coordinate).Count(candidateSet.Contains),
                Separation = occupied.Count == 0 ? minimumSpacing : occupied.Min(existing => HexDistance(coordinate, existing)),
                Variation = random.NextDouble()
            })
            .OrderByDescending(candidate => candidate.InteriorNeighbours)
            .ThenByDescending(candidate => candidate.Separation)
            .ThenByDescending(candidate => candidate.Variation)
            .Select(candidate => candidate.Coordinate)
            .First();
    }

    /// <summary>
    /// Axial distance; for example, a difference of (2, -1) gives (2 + 1 + 1) / 2 = 2.
    /// </summary>
    private static int HexDistance(HexCoordinate a, HexCoordinate b)
    {
        var deltaQ = a.Q - b.Q;
        var deltaR = a.R - b.R;
        return (Math.Abs(deltaQ) + Math.Abs(deltaR) + Math.Abs(deltaQ + deltaR)) / 2;
    }

    /// <summary>
    /// New supply and demand profiles are made and filled per resource, so the city does not share
    /// profile objects with the generated one.
    /// </summary>
    private static City CloneCity(City source, HexCoordinate location, string name)
    {
        var city = new City(name, location, source.Population)
        {
            Role = source.Role,
            CharterFee = source.CharterFee,
            Supply = new ResourceProfile(),
            Demand = new ResourceProfile()
        };
        foreach (var resource in Enum.GetValues<ResourceType>())
        {
            city.Supply[resource] = source.Supply[resource];
            city.Demand[resource] = source.Demand[resource];
        }
        // Called after supply and demand are copied, so pools start from the copied values.
        city.EnsureResourcePoolsInitialized();
        return city;
    }

    /// <summary>
    /// Adds a direction word for the slot to the generated name; for example, a slot (1,0) city
    /// gets " East" appended. The centre or any slot outside the grid gets "Frontier".
    /// </summary>
    private static string CreateTerritoryName(string preferredName, TerritorySlot slot)
    {
        var direction = (slot.X, slot.Y) switch
        {
            (-2, -2) => "Far North West",
            (-1, -2) => "North March",
            (0, -2) => "Far North",
            (1, -2) => "North East March",
            (2, -2) => "Far North East",
            (-2, -1) => "North West March",
            (-1, -1) => "North West",
            (0, -1) => "North",
            (1, -1) => "North East",
            (2, -1) => "East North March",
            (-2, 0) => "Far West",
            (-1, 0) => "West",
            (1, 0) => "East",
            (2, 0) => "Far East",
            (-2, 1) => "West South March",
            (-1, 1) => "South West",
            (0, 1) => "South",
            (1, 1) => "South East",
            (2, 1) => "South East March",
            (-2, 2) => "Far South West",
            (-1, 2) => "South West March",
            (0, 2) => "Far South",
            (1, 2) => "South March",
            (2, 2) => "Far South East",
            _ => "Frontier"
        };
        return $"{preferredName} {direction}";
    }

    /// <summary>
    /// Copies track type, structure, cost and build time onto the translated endpoints.
    /// </summary>
    private static ValteBex.Map.MapEdge CloneEdge(
        ValteBex.Map.MapEdge source,
        HexCoordinate a,
        HexCoordinate b)
        => new(a, b)
        {
            Type = source.Type,
            TrackStructure = source.TrackStructure,
            BuildCost = source.BuildCost,
            BuildTimeSeconds = source.BuildTimeSeconds
        };

    private static HexCoordinate Translate(HexCoordinate value, HexCoordinate offset)
        => new(value.Q + offset.Q, value.R + offset.R);

    /// <summary>
    /// The multiplication wraps in unsigned arithmetic; for example, root seed 0 with slot (1,0)
    /// gives 16777619.
    /// </summary>
    private static int DeriveSeed(int rootSeed, int x, int y)
        => unchecked((int)((uint)rootSeed * 486187739u + (uint)x * 16777619u + (uint)y * 374761393u));
}
