/*
 * Each call recomputes traffic control for every train for one tick. It resets the train's speed
 * multiplier and message, then builds a journey for each enabled, running service: the path, the
 * head position in edge units, and the single-track run ahead. It then applies rules in a fixed
 * order. Trains meeting head-on on single track make one train per conflict group reverse.
 * Single-track edges are reserved through MapEdge.ReservedByTrainId, junction routes are granted
 * by priority, and followers are slowed by their gap. Finally, one train is sent back at any
 * junction where all requesting trains are stopped. The steps share the mutable train and edge
 * fields, so each one depends on what the earlier steps wrote.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Trains;

public static class TrackTrafficDispatcher
{
    /// <summary>
    /// Distances are in edge units, where one path edge spans 1.0. This value is the clear gap at
    /// which a follower stops, the tolerance for head-on overlap, and the length of each carriage.
    /// </summary>
    private const double MinimumFollowingGapEdges = 0.30;
    /// <summary>
    /// The clear gap at which a follower runs unrestricted, which is 0.95. Between 0.30 and 0.95
    /// the speed scales linearly.
    /// </summary>
    private const double FullSpeedFollowingGapEdges = MinimumFollowingGapEdges + 0.65;
    /// <summary>
    /// A train starts requesting its route through a path node once its head is within this
    /// distance before the node.
    /// </summary>
    private const double JunctionApproachDistanceEdges = 1.0;
    /// <summary>
    /// A train keeps its junction movement until its tail is this far past the node.
    /// </summary>
    private const double JunctionExitClearanceEdges = 0.35;

    /// <summary>
    /// Must run once per tick. It writes TrafficSpeedMultiplier, TrafficMessage and
    /// IsReturningForTraffic on trains, and ReservedByTrainId on edges.
    /// </summary>
    public static void Update(GameState state)
    {
        foreach (CompanyTrain train in state.CompanyTrains)
        {
            // Starting from full speed each tick means a stop lasts only while its cause is still
            // found. Later steps lower the multiplier, except the deadlock resolver, which raises
            // it back to 1.0.
            train.TrafficSpeedMultiplier = 1.0f;
            train.TrafficMessage = null;
        }

        List<Journey> journeys = BuildJourneys(state);
        if (ResolveOpposingOverlap(journeys))
        {
            // A train that was just set to return travels its leg in reverse, so rebuild the active
            // paths before handling junction and single-track ownership for the rest of this tick.
            journeys = BuildJourneys(state);
        }

        // Each train may appear in only one journey, because ToDictionary throws when two running
        // services name the same train.
        Dictionary<Guid, Journey> journeyByTrainId = journeys.ToDictionary(journey => journey.Train.Id);
        // Releasing edges first means that edges a holder has already passed, or no longer needs,
        // are free before this tick's claims are made.
        ReleaseStaleReservations(state, journeyByTrainId);

        // Returning trains claim first. Trains already holding part of their section come next, so
        // they keep it before newcomers check. Ordering by Id makes the outcome deterministic.
        foreach (Journey journey in journeys
                     .OrderByDescending(journey => journey.Train.IsReturningForTraffic)
                     .ThenByDescending(journey => journey.RequiredSingleSection.Any(edge =>
                         edge.ReservedByTrainId == journey.Train.Id))
                     .ThenBy(journey => journey.Train.Id))
        {
            // An empty section means the train is on double track and the next edge is also double
            // track or the path ends.
            if (journey.RequiredSingleSection.Count == 0)
            {
                continue;
            }

            if (journey.Train.IsReturningForTraffic)
            {
                // Returning trains always take their single-track section, whoever held it before.
                foreach (MapEdge edge in journey.RequiredSingleSection)
                {
                    edge.ReservedByTrainId = journey.Train.Id;
                }

                continue;
            }

            // An edge blocks when another train holds it and that holder either has no journey
            // this tick or runs the opposite way on that edge. A holder going the same way lets
            // this train share the section.
            bool blocked = journey.RequiredSingleSection.Any(edge =>
                edge.ReservedByTrainId is { } reservedBy
                && reservedBy != journey.Train.Id
                && (!journeyByTrainId.TryGetValue(reservedBy, out Journey? reservingJourney)
                    || !TravelsSameDirectionOnEdge(journey, reservingJourney, edge.Id)));
            if (blocked)
            {
                // A blocked train claims none of its edges, so it cannot hold half a section.
                journey.Train.TrafficSpeedMultiplier = 0.0f;
                journey.Train.TrafficMessage = "Waiting for a clear single-track section";
                continue;
            }

            foreach (MapEdge edge in journey.RequiredSingleSection)
            {
                // Only an unclaimed edge is acquired here; edges already reserved by a train
                // travelling the same way are shared rather than taken over.
                if (!edge.ReservedByTrainId.HasValue)
                {
                    edge.ReservedByTrainId = journey.Train.Id;
                }
            }
        }

        // Junctions are handled after single-track reservation, so trains stopped there do not
        // take junction routes unless they are already inside. Following skips junction waiters,
        // and the deadlock check runs last so it sees the final multipliers.
        ApplyJunctionReservations(journeys);
        ApplyFollowing(state, journeys);
        ResolveStoppedJunctionDeadlocks(journeys);
    }

    /// <summary>
    /// This repeats the junction grouping but keeps stopped trains as well. At any junction where
    /// two or more trains are all stopped and their requested routes cross, one of them is picked
    /// to reverse.
    /// </summary>
    private static void ResolveStoppedJunctionDeadlocks(IReadOnlyCollection<Journey> journeys)
    {
        IEnumerable<IGrouping<HexCoordinate, JunctionMovement>> junctions = journeys
            .SelectMany(BuildJunctionMovements)
            .GroupBy(movement => movement.Junction);

        foreach (IGrouping<HexCoordinate, JunctionMovement> junction in junctions)
        {
            List<JunctionMovement> movements = junction.ToList();
            // One train can contribute several movements to the same node, so trains are counted
            // once here, while pairs are checked per movement below.
            List<Journey> requestingTrains = movements
                .Select(movement => movement.Journey)
                .DistinctBy(journey => journey.Train.Id)
                .ToList();
            // A deadlock needs at least two trains at the junction, all of them stopped.
            if (requestingTrains.Count < 2 || requestingTrains.Any(journey => journey.Train.TrafficSpeedMultiplier > 0.01f))
            {
                continue;
            }

            Dictionary<Guid, int> conflictCounts = requestingTrains.ToDictionary(journey => journey.Train.Id, _ => 0);
            // Every pair of movements from different trains is tested once. Each crossing adds one
            // to the count for both trains.
            for (int first = 0; first < movements.Count; first++)
            {
                for (int second = first + 1; second < movements.Count; second++)
                {
                    JunctionMovement firstMovement = movements[first];
                    JunctionMovement secondMovement = movements[second];
                    if (firstMovement.Journey.Train.Id == secondMovement.Journey.Train.Id)
                    {
                        continue;
                    }

                    if (MovementsConflict(firstMovement, secondMovement))
                    {
                        // A crossing counts against both requested branches.
                        conflictCounts[firstMovement.Journey.Train.Id]++;
                        conflictCounts[secondMovement.Journey.Train.Id]++;
                    }
                }
            }

            // When all trains are stopped but none of their routes cross, they are waiting on
            // single track or on a leader, not on each other. They are left alone.
            if (conflictCounts.Values.All(count => count == 0))
            {
                continue;
            }

            // Only one train per junction is sent back to clear the deadlock.
            Journey resolver = requestingTrains
                .OrderByDescending(journey => journey.Train.IsReturningForTraffic)
                .ThenByDescending(journey => conflictCounts[journey.Train.Id])
                .ThenBy(journey => journey.EdgePosition / journey.Path.Count)
                .ThenBy(journey => journey.Train.Id)
                .First();
            // The next tick's BuildJourneys reverses this train's leg. Raising its multiplier to
            // 1.0 overrides the stop set earlier in this tick.
            resolver.Train.IsReturningForTraffic = true;
            resolver.Train.TrafficSpeedMultiplier = 1.0f;
            resolver.Train.TrafficMessage = "Reversing to the previous stop to clear a traffic deadlock";
            foreach (MapEdge edge in resolver.RequiredSingleSection)
            {
                edge.ReservedByTrainId = resolver.Train.Id;
            }
        }
    }

    /// <summary>
    /// Collects every pair of trains whose bodies overlap head-on on a single-track edge and links
    /// them into connected groups by breadth-first search. In each group that has no returning
    /// train yet, exactly one train is marked returning. Returns true only when it marked a train,
    /// so the caller knows to rebuild the journeys.
    /// </summary>
    private static bool ResolveOpposingOverlap(IReadOnlyList<Journey> journeys)
    {
        List<(Journey First, Journey Second)> overlaps = [];
        // Comparing Guid ids visits each unordered pair once.
        foreach (Journey first in journeys.OrderBy(journey => journey.Train.Id))
        {
            foreach (Journey second in journeys.Where(candidate => candidate.Train.Id.CompareTo(first.Train.Id) > 0))
            {
                if (OpposingTrainBodiesOverlap(first, second))
                {
                    overlaps.Add((first, second));
                }
            }
        }

        if (overlaps.Count == 0)
        {
            return false;
        }

        bool changed = false;
        Dictionary<Guid, Journey> journeysById = journeys.ToDictionary(journey => journey.Train.Id);
        Dictionary<Guid, HashSet<Guid>> neighbours = [];
        foreach ((Journey first, Journey second) in overlaps)
        {
            AddConflictNeighbour(neighbours, first.Train.Id, second.Train.Id);
            AddConflictNeighbour(neighbours, second.Train.Id, first.Train.Id);
        }

        HashSet<Guid> visited = [];
        // Visiting roots in Id order keeps the grouping and choice deterministic.
        foreach (Guid root in neighbours.Keys.OrderBy(id => id))
        {
            if (!visited.Add(root))
            {
                continue;
            }

            List<Guid> component = [];
            Queue<Guid> pending = new();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                Guid current = pending.Dequeue();
                component.Add(current);
                foreach (Guid neighbour in neighbours[current])
                {
                    if (visited.Add(neighbour))
                    {
                        pending.Enqueue(neighbour);
                    }
                }
            }

            // A group that already contains a returning train is already clearing, so it gets no
            // second reversal.
            if (component.Any(id => journeysById[id].Train.IsReturningForTraffic))
            {
                continue;
            }

            // The train with the most overlap partners reverses. If A overlaps both B and C, only
            // A backs off, not B and C. Ties go to the train with the least progress along its
            // path, then the lowest Id.
            Journey contractor = component.Select(id => journeysById[id])
                .OrderByDescending(journey => neighbours[journey.Train.Id].Count)
                .ThenBy(journey => journey.EdgePosition / journey.Path.Count)
                .ThenBy(journey => journey.Train.Id)
                .First();
            // No speed change is made here; the reversal takes effect when the caller rebuilds the
            // journeys.
            contractor.Train.IsReturningForTraffic = true;
            foreach (MapEdge edge in contractor.RequiredSingleSection)
            {
                edge.ReservedByTrainId = contractor.Train.Id;
            }

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Builds an adjacency set. Because HashSet ignores duplicates, adding the same link twice does
    /// nothing.
    /// </summary>
    private static void AddConflictNeighbour(
        Dictionary<Guid, HashSet<Guid>> neighbours,
        Guid trainId,
        Guid neighbourId)
    {
        if (!neighbours.TryGetValue(trainId, out HashSet<Guid>? values))
        {
            values = [];
            neighbours[trainId] = values;
        }

        values.Add(neighbourId);
    }

    /// <summary>
    /// Both trains' occupied spans are expressed in the edge's A-to-B frame, so the intervals can
    /// be compared directly. They count as overlapping when they come within
    /// MinimumFollowingGapEdges of each other. For example, [0.2,0.6] going +1 against [0.8,1.0]
    /// going −1 gives 0.2 &lt; 1.3 and 0.8 &lt; 0.9, so they overlap.
    /// </summary>
    private static bool OpposingTrainBodiesOverlap(Journey first, Journey second)
    {
        // A path can cross the same edge more than once, so each edge maps to all of the second
        // train's spans on it.
        Dictionary<Guid, OccupiedEdge[]> secondByEdge = GetOccupiedEdges(second)
            .GroupBy(occupied => occupied.EdgeId)
            .ToDictionary(group => group.Key, group => group.ToArray());

        foreach (OccupiedEdge firstOccupied in GetOccupiedEdges(first))
        {
            if (firstOccupied.HasDoubleTrack || !secondByEdge.TryGetValue(firstOccupied.EdgeId, out OccupiedEdge[]? overlaps))
            {
                continue;
            }

            foreach (OccupiedEdge secondOccupied in overlaps)
            {
                // Trains heading the same way are handled by following, not by reversal.
                if (secondOccupied.HasDoubleTrack || firstOccupied.Direction == secondOccupied.Direction)
                {
                    continue;
                }

                if (firstOccupied.Start < secondOccupied.End + MinimumFollowingGapEdges
                    && secondOccupied.Start < firstOccupied.End + MinimumFollowingGapEdges)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The body spans [EdgePosition − length, EdgePosition], and edge i covers [i, i+1] of the
    /// path. Each edge yields its intersection in local 0–1 units, flipped when the train runs B to
    /// A. For example, at 2.3 with length 0.98, edge 1 gets [0.32,1.0] and edge 2 gets [0,0.3]. If
    /// edge 2 runs B to A, it becomes [0.7,1.0] with direction −1. Any part of the body before the
    /// path start is dropped.
    /// </summary>
    private static IEnumerable<OccupiedEdge> GetOccupiedEdges(Journey journey)
    {
        double trainLength = GetTrainLengthEdges(journey.Train);
        double bodyStart = journey.EdgePosition - trainLength;
        double bodyEnd = journey.EdgePosition;

        int edgeIndex = 0;
        while (edgeIndex < journey.Path.Count)
        {
            double occupiedStart = Math.Max(bodyStart, edgeIndex);
            double occupiedEnd = Math.Min(bodyEnd, edgeIndex + 1.0);
            // Slivers under 0.0001 of an edge are ignored, so a body ending exactly on a node does
            // not claim the next edge.
            if (occupiedEnd <= occupiedStart + 0.0001)
            {
                edgeIndex++;
                continue;
            }

            MapEdge edge = journey.Path[edgeIndex];
            HexCoordinate edgeStart = GetCoordinateAt(journey.Path, journey.Start, edgeIndex);
            double localStart = occupiedStart - edgeIndex;
            double localEnd = occupiedEnd - edgeIndex;
            bool followsCanonicalDirection = edgeStart == edge.A;
            yield return followsCanonicalDirection
                ? new OccupiedEdge(edge.Id, localStart, localEnd, Direction: 1, edge.HasDoubleTrack)
                : new OccupiedEdge(edge.Id, 1.0 - localEnd, 1.0 - localStart, Direction: -1, edge.HasDoubleTrack);
            edgeIndex++;
        }
    }

    /// <summary>
    /// Only movements already inside a junction, or from trains still moving, take part, so trains
    /// stopped for single track do not block others here. Requests are granted in order: inside
    /// first, then returning, then nearest, then by Id. Each grant blocks any later crossing
    /// request at the same node.
    /// </summary>
    private static void ApplyJunctionReservations(IReadOnlyCollection<Journey> journeys)
    {
        IEnumerable<IGrouping<HexCoordinate, JunctionMovement>> junctions = journeys
            .SelectMany(BuildJunctionMovements)
            .Where(movement => movement.IsInsideJunction || movement.Journey.Train.TrafficSpeedMultiplier > 0.01f)
            .GroupBy(movement => movement.Junction);

        foreach (IGrouping<HexCoordinate, JunctionMovement> junction in junctions)
        {
            List<JunctionMovement> reservedMovements = [];
            IOrderedEnumerable<JunctionMovement> requests = junction
                .OrderByDescending(candidate => candidate.IsInsideJunction)
                .ThenByDescending(candidate => candidate.Journey.Train.IsReturningForTraffic)
                .ThenBy(candidate => candidate.DistanceToJunction)
                .ThenBy(candidate => candidate.Journey.Train.Id);
            foreach (JunctionMovement movement in requests)
            {
                if (movement.Journey.Train.IsReturningForTraffic)
                {
                    // A returning train always gets its route through the junction.
                    reservedMovements.Add(movement);
                    continue;
                }

                // A request is checked only against routes already granted at this node. A train's
                // own other movements never block it.
                bool conflicts = reservedMovements.Any(existing =>
                    existing.Journey.Train.Id != movement.Journey.Train.Id
                    && MovementsConflict(existing, movement));
                if (conflicts)
                {
                    movement.Journey.Train.TrafficSpeedMultiplier = 0.0f;
                    movement.Journey.Train.TrafficMessage = "Waiting for a clear junction";
                }
                else
                {
                    reservedMovements.Add(movement);
                }
            }
        }
    }

    /// <summary>
    /// Every node between path edges i−1 and i is treated as a junction at position i. A movement
    /// is emitted while the head is at most 1.0 before the node and the tail is less than 0.35 past
    /// it. For example, at 2.4 with length 0.68 (tail at 1.72), node 3 is approaching (0.6 away)
    /// and node 2 is inside (−0.4), while node 1 is dropped because 1.72 ≥ 1.35.
    /// </summary>
    private static IEnumerable<JunctionMovement> BuildJunctionMovements(Journey journey)
    {
        double trainLength = GetTrainLengthEdges(journey.Train);
        for (int outgoingIndex = 1; outgoingIndex < journey.Path.Count; outgoingIndex++)
        {
            double junctionPosition = outgoingIndex;
            double distanceToJunction = junctionPosition - journey.EdgePosition;
            if (distanceToJunction > JunctionApproachDistanceEdges
                || journey.EdgePosition - trainLength >= junctionPosition + JunctionExitClearanceEdges)
            {
                continue;
            }

            HexCoordinate junction = GetCoordinateAt(journey.Path, journey.Start, outgoingIndex);
            MapEdge incomingEdge = journey.Path[outgoingIndex - 1];
            MapEdge outgoingEdge = journey.Path[outgoingIndex];
            yield return new JunctionMovement(
                journey,
                junction,
                incomingEdge,
                outgoingEdge,
                OtherEnd(incomingEdge, junction),
                OtherEnd(outgoingEdge, junction),
                distanceToJunction,
                IsInsideJunction: distanceToJunction <= 0.0);
        }
    }

    /// <summary>
    /// Returns true when two routes through the same node cannot be used at once. The checks run in
    /// order: identical route, exact head-on route, any shared edge, and finally a geometric
    /// crossing of the hex sides.
    /// </summary>
    private static bool MovementsConflict(JunctionMovement first, JunctionMovement second)
    {
        // Two trains taking the same route through the junction do not cross each other.
        if (first.IncomingEdge.Id == second.IncomingEdge.Id && first.OutgoingEdge.Id == second.OutgoingEdge.Id)
        {
            return false;
        }

        // Opposing movements over the same pair of edges can only pass when both are double track.
        bool opposingLine = first.IncomingEdge.Id == second.OutgoingEdge.Id
            && first.OutgoingEdge.Id == second.IncomingEdge.Id;
        if (opposingLine)
        {
            return !first.UsesDoubleTrack || !second.UsesDoubleTrack;
        }

        // Sharing one edge without being the same route or an exact reversal means merging or
        // diverging onto a common edge. That always conflicts.
        bool sharedSection = first.IncomingEdge.Id == second.IncomingEdge.Id
            || first.IncomingEdge.Id == second.OutgoingEdge.Id
            || first.OutgoingEdge.Id == second.IncomingEdge.Id;
        if (sharedSection || first.OutgoingEdge.Id == second.OutgoingEdge.Id)
        {
            return true;
        }

        int firstIncoming = DirectionIndex(first.Junction, first.IncomingSide);
        int firstOutgoing = DirectionIndex(first.Junction, first.OutgoingSide);
        int secondIncoming = DirectionIndex(second.Junction, second.IncomingSide);
        int secondOutgoing = DirectionIndex(second.Junction, second.OutgoingSide);
        // A side that is not an adjacent hex has no position around the node, so the pair is
        // treated as conflicting.
        if (firstIncoming < 0 || firstOutgoing < 0 || secondIncoming < 0 || secondOutgoing < 0)
        {
            return true;
        }

        // Two chords across the six sides cross when each chord's ends lie on opposite sides of
        // the other. For example, 0→3 against 1→4 is separated both ways, so they conflict.
        // Against 1→2, both ends lie inside 0..3, so they do not.
        bool separatedInOneCyclicOrder = IsStrictlyBetween(secondIncoming, firstIncoming, firstOutgoing)
            != IsStrictlyBetween(secondOutgoing, firstIncoming, firstOutgoing);
        bool separatedInOppositeCyclicOrder = IsStrictlyBetween(firstIncoming, secondIncoming, secondOutgoing)
            != IsStrictlyBetween(firstOutgoing, secondIncoming, secondOutgoing);
        return separatedInOneCyclicOrder && separatedInOppositeCyclicOrder;
    }

    /// <summary>
    /// The crossing test uses this index as a position around the hex, so it depends on
    /// GetNeighbours yielding the neighbours in rotational order. It returns −1 when the coordinate
    /// is not a neighbour.
    /// </summary>
    private static int DirectionIndex(HexCoordinate junction, HexCoordinate neighbour)
    {
        int index = 0;
        foreach (HexCoordinate candidate in HexCoordinate.GetNeighbours(junction))
        {
            if (candidate == neighbour)
            {
                return index;
            }

            index++;
        }

        return -1;
    }

    /// <summary>
    /// When start is greater than end, the range wraps past zero. For example, start 4 and end 1
    /// count only 5 and 0 as between.
    /// </summary>
    private static bool IsStrictlyBetween(int value, int start, int end)
        => start < end ? value > start && value < end : value > start || value < end;

    /// <summary>
    /// Assumes the junction is one end of the edge. Any other coordinate returns A.
    /// </summary>
    private static HexCoordinate OtherEnd(MapEdge edge, HexCoordinate junction)
        => edge.A == junction ? edge.B : edge.A;

    /// <summary>
    /// For each enabled, running service, this finds its train and route by Id. It takes the
    /// segment being driven: the positioning segment from headquarters, or the current leg. It
    /// turns elapsed time into a progress fraction, reverses the segment for returning trains, and
    /// locates the head on a freshly found track path.
    /// </summary>
    private static List<Journey> BuildJourneys(GameState state)
    {
        List<Journey> journeys = [];
        foreach (TrainService service in state.TrainServices.Where(service => service.IsEnabled && service.IsRunning))
        {
            CompanyTrain? train = state.CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
            TrainRoute? route = state.TrainRoutes.FirstOrDefault(candidate => candidate.Id == service.TrainRouteId);
            if (train is null || route is null
                || train.RunState is not TrainRunState.PositioningToRouteStart and not TrainRunState.Running
                || route.Legs.Count == 0)
            {
                continue;
            }

            HexCoordinate from;
            HexCoordinate to;
            double duration;
            string fromName;
            if (train.RunState == TrainRunState.PositioningToRouteStart)
            {
                if (TrainStateMachine.GetCurrentPositioningSegment(state, train, route) is not { } positioning)
                {
                    continue;
                }

                from = positioning.From;
                to = positioning.To;
                duration = positioning.DurationSeconds;
                fromName = "headquarters";
            }
            else
            {
                // Clamping keeps an out-of-range leg index on the first or last leg instead of
                // throwing.
                int legIndex = Math.Clamp(train.CurrentLegIndex, 0, route.Legs.Count - 1);
                TrainScheduleLeg leg = route.Legs[legIndex];
                from = route.Stops[leg.FromStopIndex].Location;
                to = route.Stops[leg.ToStopIndex].Location;
                duration = TrainStateMachine.GetLegTravelSeconds(state, train, route);
                fromName = route.Stops[leg.FromStopIndex].Name;
            }

            double elapsed = train.RunState == TrainRunState.PositioningToRouteStart
                ? TrainStateMachine.GetCurrentPositioningSegment(state, train, route)?.ElapsedSeconds ?? 0.0
                : train.StateElapsedSeconds;
            // A zero duration divides by 0.001 instead. The upper clamp keeps progress just below
            // 1.
            double progress = Math.Clamp(elapsed / Math.Max(0.001, duration), 0.0, 0.999999);
            if (train.IsReturningForTraffic)
            {
                HexCoordinate previousFrom = from;
                from = to;
                to = previousFrom;
                // Swapping the ends and mirroring progress turns 30% along A→B into 70% along B→A.
                progress = 1.0 - progress;
                // This message is set after Update's reset. Later steps this tick can still
                // overwrite it.
                train.TrafficMessage = train.IsManuallyReturningToPreviousStop
                    ? $"Returning to {fromName} by order"
                    : $"Reversing to {fromName} to clear opposing traffic";
            }

            List<MapEdge>? path = TrackRouteFinder.FindPath(state, service.CompanyId, from, to);
            if (path is null || path.Count == 0)
            {
                continue;
            }

            double edgePosition = TrainStateMachine.GetPathEdgePosition(state, path, progress);
            // The whole part of the head position picks the current edge. For example, 2.7 gives
            // edge 2, clamped into the path.
            int currentEdgeIndex = Math.Clamp((int)Math.Floor(edgePosition), 0, path.Count - 1);
            IReadOnlyList<MapEdge> requiredSingleSection = FindRequiredSingleSection(path, currentEdgeIndex);
            // The direction key comes from the node at the start of the current edge.
            // ApplyFollowing compares it with other trains' keys.
            string directionKey = GetDirectionKey(path[currentEdgeIndex], GetCoordinateAt(path, from, currentEdgeIndex));
            journeys.Add(new Journey(train, service, path, from, currentEdgeIndex, edgePosition, requiredSingleSection, directionKey));
        }

        return journeys;
    }

    /// <summary>
    /// Returns the unbroken run of single-track edges starting at the current edge, or at the next
    /// edge when the current one is double track, and stops at the first double-track edge. With
    /// edges S S D S, index 0 gives the first two edges and index 2 gives the last one.
    /// </summary>
    private static IReadOnlyList<MapEdge> FindRequiredSingleSection(IReadOnlyList<MapEdge> path, int currentEdgeIndex)
    {
        int index = currentEdgeIndex;
        if (path[index].HasDoubleTrack)
        {
            // Double track is not reserved; the section beyond it is what can conflict.
            index++;
            if (index >= path.Count || path[index].HasDoubleTrack)
            {
                return Array.Empty<MapEdge>();
            }
        }

        List<MapEdge> section = [];
        for (int edgeIndex = index; edgeIndex < path.Count; edgeIndex++)
        {
            if (path[edgeIndex].HasDoubleTrack)
            {
                break;
            }

            section.Add(path[edgeIndex]);
        }

        return section;
    }

    /// <summary>
    /// An edge stays reserved only while its holder has a journey this tick and that journey's
    /// section still contains the edge. This also frees edges a train has already passed.
    /// </summary>
    private static void ReleaseStaleReservations(GameState state, IReadOnlyDictionary<Guid, Journey> journeys)
    {
        // A despawned train cannot leave the corresponding single-track section reserved forever.
        foreach (MapEdge edge in state.World.Edges.Where(edge => edge.ReservedByTrainId.HasValue))
        {
            Guid reservedBy = edge.ReservedByTrainId!.Value;
            if (!journeys.TryGetValue(reservedBy, out Journey? journey)
                || !journey.RequiredSingleSection.Any(required => required.Id == edge.Id))
            {
                edge.ReservedByTrainId = null;
            }
        }
    }

    /// <summary>
    /// For each train not returning and not held at a junction, this finds the nearest train ahead
    /// on the same current edge in the same direction, within 3 edges. It measures the clear gap
    /// behind that train's body and lowers speed from both the gap and the speed ratio.
    /// </summary>
    private static void ApplyFollowing(GameState state, IReadOnlyCollection<Journey> journeys)
    {
        foreach (Journey train in journeys)
        {
            if (train.Train.IsReturningForTraffic)
            {
                continue;
            }

            // The message check picks out trains stopped by ApplyJunctionReservations, so their
            // junction message is kept.
            if (train.Train.TrafficSpeedMultiplier <= 0.01f && train.Train.TrafficMessage == "Waiting for a clear junction")
            {
                continue;
            }

            Journey? nearestLeader = null;
            double nearestGap = double.MaxValue;
            foreach (Journey candidate in journeys)
            {
                if (candidate.Train.Id == train.Train.Id)
                {
                    continue;
                }

                // A candidate qualifies only if its path includes this train's current edge and it
                // travels that edge the same way.
                int candidateIndex = FindEdgeIndex(candidate.Path, train.Path[train.CurrentEdgeIndex].Id);
                if (candidateIndex < 0
                    || GetDirectionKey(candidate.Path[candidateIndex], GetCoordinateAt(candidate.Path, candidate.Start, candidateIndex))
                        != train.DirectionKey)
                {
                    continue;
                }

                // Both heads are measured from the start of the shared edge, since the path
                // indices differ. For example, a train at 4.2 on index 4 sits at 0.2. A leader at
                // 2.5 with that edge at index 1 sits at 1.5. The gap is 1.3, which is 0.62 once a
                // 0.68 leader length is removed.
                double candidateGlobal = candidate.EdgePosition - candidateIndex;
                double trainGlobal = train.EdgePosition - train.CurrentEdgeIndex;
                double gap = candidateGlobal - trainGlobal;
                if (gap <= 0.0 || gap > 3.0)
                {
                    continue;
                }

                double paddedGap = gap - GetTrainLengthEdges(candidate.Train);
                if (paddedGap < nearestGap)
                {
                    nearestGap = paddedGap;
                    nearestLeader = candidate;
                }
            }

            if (nearestLeader is null || nearestGap >= FullSpeedFollowingGapEdges)
            {
                continue;
            }

            float leaderSpeed = TrainStateMachine.GetEffectiveSpeedKph(state, nearestLeader.Train);
            float trainSpeed = TrainStateMachine.GetEffectiveSpeedKph(state, train.Train);
            // A zero own speed leaves the ratio at 1. Otherwise the follower is capped at the
            // leader's share of its speed. For example, 60 against 100 kph gives 0.6, and a clear
            // gap of 0.62 gives (0.62−0.30)/0.65 ≈ 0.49, so 0.49 applies.
            float matchedSpeedMultiplier = trainSpeed <= 0.0f ? 1.0f : Math.Clamp(leaderSpeed / trainSpeed, 0.0f, 1.0f);
            float gapSpeedMultiplier = nearestGap <= MinimumFollowingGapEdges
                ? 0.0f
                : (float)Math.Clamp((nearestGap - MinimumFollowingGapEdges)
                    / (FullSpeedFollowingGapEdges - MinimumFollowingGapEdges), 0.0, 1.0);
            float effectiveMultiplier = Math.Min(matchedSpeedMultiplier, gapSpeedMultiplier);
            // Math.Min keeps any stricter limit already set this tick, such as a single-track
            // stop.
            train.Train.TrafficSpeedMultiplier = Math.Min(train.Train.TrafficSpeedMultiplier, effectiveMultiplier);
            train.Train.TrafficMessage = train.Train.TrafficSpeedMultiplier <= 0.01f
                ? "Waiting behind another train"
                : $"Following {nearestLeader.Train.Name} at reduced speed";
        }
    }

    /// <summary>
    /// Returns the first position of the edge in the path, or −1 when it is absent.
    /// </summary>
    private static int FindEdgeIndex(IReadOnlyList<MapEdge> path, Guid edgeId)
    {
        for (int index = 0; index < path.Count; index++)
        {
            if (path[index].Id == edgeId)
            {
                return index;
            }
        }

        return -1;
    }


    /// <summary>
    /// An edge missing from either path returns false. Update treats that as opposing traffic, so
    /// the reservation blocks.
    /// </summary>
    private static bool TravelsSameDirectionOnEdge(Journey first, Journey second, Guid edgeId)
    {
        int firstIndex = FindEdgeIndex(first.Path, edgeId);
        int secondIndex = FindEdgeIndex(second.Path, edgeId);
        if (firstIndex < 0 || secondIndex < 0)
        {
            return false;
        }

        HexCoordinate firstStart = GetCoordinateAt(first.Path, first.Start, firstIndex);
        HexCoordinate secondStart = GetCoordinateAt(second.Path, second.Start, secondIndex);
        return GetDirectionKey(first.Path[firstIndex], firstStart) == GetDirectionKey(second.Path[secondIndex], secondStart);
    }

    /// <summary>
    /// The engine counts as 0.38 and each carriage adds 0.30, so two carriages give 0.98 edges.
    /// </summary>
    private static double GetTrainLengthEdges(CompanyTrain train)
    {
        // The close-following gap must include the engine and all carriages.
        return 0.38 + train.Carriages.Count * MinimumFollowingGapEdges;
    }

    /// <summary>
    /// Walks from the path start, stepping to the far end of each edge in turn, to get the node
    /// where edge edgeIndex begins. This assumes consecutive edges share a node, and it costs one
    /// step per edge before the index.
    /// </summary>
    internal static HexCoordinate GetCoordinateAt(IReadOnlyList<MapEdge> path, HexCoordinate start, int edgeIndex)
    {
        HexCoordinate current = start;
        for (int index = 0; index < edgeIndex; index++)
        {
            current = path[index].A == current ? path[index].B : path[index].A;
        }

        return current;
    }

    /// <summary>
    /// The key reads "q,r&gt;q,r" from the entry node to the exit node. Two trains on the same edge
    /// get equal keys only when they run the same way.
    /// </summary>
    private static string GetDirectionKey(MapEdge edge, HexCoordinate from)
        => from == edge.A ? $"{edge.A.Q},{edge.A.R}>{edge.B.Q},{edge.B.R}" : $"{edge.B.Q},{edge.B.R}>{edge.A.Q},{edge.A.R}";

    /// <summary>
    /// EdgePosition is the head position along Path in edge units. Its whole part, clamped, is
    /// CurrentEdgeIndex. Start is the node where Path begins, which is the destination when the
    /// train is returning.
    /// </summary>
    private sealed record Journey(
        CompanyTrain Train,
        TrainService Service,
        IReadOnlyList<MapEdge> Path,
        HexCoordinate Start,
        int CurrentEdgeIndex,
        double EdgePosition,
        IReadOnlyList<MapEdge> RequiredSingleSection,
        string DirectionKey);

    /// <summary>
    /// IncomingSide and OutgoingSide are the far nodes of the two edges, which MovementsConflict
    /// uses to place the route around the junction.
    /// </summary>
    private sealed record JunctionMovement(
        Journey Journey,
        HexCoordinate Junction,
        MapEdge IncomingEdge,
        MapEdge OutgoingEdge,
        HexCoordinate IncomingSide,
        HexCoordinate OutgoingSide,
        double DistanceToJunction,
        bool IsInsideJunction)
    {
        /// <summary>
        /// Only a route whose incoming and outgoing edges are both double track can pass an
        /// opposing train on the same edges.
        /// </summary>
        public bool UsesDoubleTrack => IncomingEdge.HasDoubleTrack && OutgoingEdge.HasDoubleTrack;
    }

    /// <summary>
    /// Start and End are fractions of the edge in its A-to-B frame. Direction is +1 for travel from
    /// A to B and −1 otherwise.
    /// </summary>
    private sealed record OccupiedEdge(Guid EdgeId, double Start, double End, int Direction, bool HasDoubleTrack);
}
