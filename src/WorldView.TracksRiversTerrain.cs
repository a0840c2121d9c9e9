/*
 * Draws the map's overlays onto this Control in screen space: track sleepers, curved track paths,
 * tunnel and bridge marks, rivers, terrain edges, the context boundary, and the hex fills and
 * highlights. Every position goes through WorldToScreen, which uses the shared _zoom and _pan, and
 * ZoomAt is the only method here that changes both. Track curves are built as Bézier paths from
 * neighbouring same-company edges and cached by edge id in _trackPathByEdgeId. River edges are
 * turned into screen segments, joined end to end into chains, smoothed and drawn in layers. Shared
 * hex sides come from GetEdgeIndex, which throws for hexes that are not neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

public partial class WorldView : Control
{
	private void DrawTrackSleepers(Vector2[] path, float trackWidth)
	{
		// A single point has no segment to place sleepers along.
		if (path.Length < 2) return;

		// Sizes have pixel floors so sleepers stay visible when zoomed out; at zoom 1 the spacing
		// is max(7, 10) = 10 px.
		float sleeperSpacing = Mathf.Max(7f, 10f * _zoom);
		float sleeperLength = Mathf.Max(7f, trackWidth * 1.55f);
		float sleeperWidth = Mathf.Max(1.2f, 1.45f * _zoom);
		float distanceTravelled = 0f;
		// The first sleeper sits 0.55 of a spacing from the start, so at zoom 1 sleepers fall at
		// 5.5, 15.5, 25.5 px and so on along the whole path.
		float nextSleeperDistance = sleeperSpacing * 0.55f;

		for (int i = 1; i < path.Length; i++)
		{
			Vector2 segment = path[i] - path[i - 1];
			float segmentLength = segment.Length();
			// Zero-length segments are skipped so the division by segmentLength below cannot
			// divide by zero.
			if (segmentLength <= 0.0001f)
			{
				continue;
			}

			Vector2 direction = segment / segmentLength;
			Vector2 normal = new(-direction.Y, direction.X);
			// distanceTravelled carries over between segments, so spacing stays even across the
			// path's bends instead of restarting at each vertex.
			while (nextSleeperDistance <= distanceTravelled + segmentLength)
			{
				Vector2 sleeperCenter = path[i - 1] + direction * (nextSleeperDistance - distanceTravelled);
				Vector2 sleeperStart = sleeperCenter - normal * (sleeperLength / 2f);
				Vector2 sleeperEnd = sleeperCenter + normal * (sleeperLength / 2f);
				// A wider, semi-transparent dark line is drawn first and the brown sleeper on top,
				// which gives each sleeper an outline.
				DrawLine(sleeperStart, sleeperEnd, new Color(0f, 0f, 0f, 0.62f), sleeperWidth + Mathf.Max(0.8f, _zoom), true);
				DrawLine(sleeperStart, sleeperEnd, new Color("#6A5037"), sleeperWidth, true);
				nextSleeperDistance += sleeperSpacing;
			}

			distanceTravelled += segmentLength;
		}
	}

	private Vector2[] GetTrackPath(TrackRenderEdge track, Vector2 a, Vector2 b)
	{
		// Bridges and tunnels stay straight, and so do calls whose endpoints differ from the
		// track's own, so that only the track's true endpoints use or fill the cache.
		if (track.Edge.TrackStructure is TrackStructureType.MajorBridge or TrackStructureType.Tunnel
			|| a != track.A
			|| b != track.B)
		{
			return new[] { a, b };
		}

		// A cached path is returned as it is, with no check against the current a and b beyond the
		// test above.
		if (_trackPathByEdgeId.TryGetValue(track.Edge.Id, out Vector2[]? cachedPath))
		{
			return cachedPath;
		}

		Vector2 worldDelta = b - a;
		float length = worldDelta.Length();
		if (length <= 0.0001f) return new[] { a, b };

		// Both tangents point along the curve's direction of travel from A to B. The B tangent is
		// computed from B's side and then negated so that it points into B.
		Vector2 firstDirection = GetTrackEndpointTangent(track.Edge, track.Edge.A, track.Edge.B);
		Vector2 secondDirection = -GetTrackEndpointTangent(track.Edge, track.Edge.B, track.Edge.A);
		// Handles are 28% of the chord, so a 100 px track gets control points 28 px out from each
		// end along their tangents.
		float handleLength = length * 0.28f;
		Vector2 c1 = a + firstDirection * handleLength;
		Vector2 c2 = b - secondDirection * handleLength;

		// Eleven samples (t = 0, 0.1, …, 1) of a cubic Bézier. The first and last points equal a
		// and b exactly.
		const int steps = 10;
		Vector2[] points = new Vector2[steps + 1];
		for (int i = 0; i <= steps; i++)
		{
			float t = i / (float)steps;
			float inv = 1f - t;
			points[i] = inv * inv * inv * a
				+ 3f * inv * inv * t * c1
				+ 3f * inv * t * t * c2
				+ t * t * t * b;
		}
		_trackPathByEdgeId[track.Edge.Id] = points;
		return points;
	}

	private Vector2 GetTrackEndpointTangent(MapEdge edge, HexCoordinate endpoint, HexCoordinate otherEndpoint)
	{
		// The fallback is the straight direction from this endpoint toward the far end of the
		// edge.
		Vector2 towardOther = WorldToScreen(HexToWorld(otherEndpoint)) - WorldToScreen(HexToWorld(endpoint));
		Vector2 fallback = towardOther.Normalized();
		if (_world == null)
			return fallback;

		// The lookup key uses the first company id that is set (owner, then builder, then queued),
		// so only track under the same company bends this curve.
		Guid? companyId = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
		Vector2 best = fallback;
		// Any dot product of unit vectors is at least -1, so the first connected edge always beats
		// this start value.
		float bestDot = -2f;
		if (!_trackEdgesByEndpoint.TryGetValue((companyId, endpoint), out List<MapEdge>? connectedEdges))
			return fallback;

		foreach (MapEdge connectedEdge in connectedEdges.Where(candidate => candidate != edge))
		{
			HexCoordinate otherCoordinate = connectedEdge.A == endpoint ? connectedEdge.B : connectedEdge.A;
			// This is the direction a train arrives at the endpoint from the neighbour. The
			// neighbour best aligned with the fallback is the straightest continuation.
			towardOther = WorldToScreen(HexToWorld(endpoint)) - WorldToScreen(HexToWorld(otherCoordinate));
			Vector2 candidate = towardOther.Normalized();
			float dot = candidate.Dot(fallback);
			if (dot <= bestDot)
				continue;

			bestDot = dot;
			// The chosen tangent is the average of the arrival and departure directions. If they
			// cancel out (a neighbour doubling straight back), the fallback is used.
			Vector2 averaged = candidate + fallback;
			best = averaged.LengthSquared() <= 0.0001f ? fallback : averaged.Normalized();
		}

		return best;
	}

	private static Vector2[] OffsetPolyline(Vector2[] path, float offset)
	{
		Vector2[] offsetPath = new Vector2[path.Length];
		for (int i = 0; i < path.Length; i++)
		{
			// The end vertices use one-sided differences by clamping the neighbour index. Inner
			// vertices use the chord from the previous to the next point.
			Vector2 previous = path[Math.Max(0, i - 1)];
			Vector2 next = path[Math.Min(path.Length - 1, i + 1)];
			Vector2 tangent = (next - previous).Normalized();
			Vector2 normal = new(-tangent.Y, tangent.X);
			// Positive offsets move along (-tangent.Y, tangent.X), so one sign puts the copy on
			// one side of the path and the other sign on the opposite side.
			offsetPath[i] = path[i] + normal * offset;
		}
		return offsetPath;
	}

	private IEnumerable<(Vector2 From, Vector2 To)> GetVisibleTrackSegments(TrackRenderEdge track)
	{
		if (track.Edge.TrackStructure != TrackStructureType.Tunnel)
		{
			yield return (track.A, track.B);
			yield break;
		}

		bool portalAtA = HasConnectedTunnelAt(track.Edge, track.Edge.A);
		bool portalAtB = HasConnectedTunnelAt(track.Edge, track.Edge.B);
		// A tunnel with no connected tunnel at either end shows both approaches, leaving a gap
		// from 44% to 56% where DrawTunnelPortal draws the portal.
		if (!portalAtA && !portalAtB)
		{
			yield return (track.A, track.A.Lerp(track.B, 0.44f));
			yield return (track.A.Lerp(track.B, 0.56f), track.B);
			yield break;
		}

		// An end joined to another tunnel runs underground and is not drawn. With both ends
		// joined, nothing is yielded.
		if (!portalAtA)
		{
			yield return (track.A, track.A.Lerp(track.B, 0.44f));
		}

		if (!portalAtB)
		{
			yield return (track.A.Lerp(track.B, 0.56f), track.B);
		}
	}

	private void DrawTrackStructureDetails(TrackRenderEdge track)
	{
		switch (track.Edge.TrackStructure)
		{
			case TrackStructureType.Tunnel:
				// A portal is drawn only when at least one end is not joined to another
				// same-company tunnel, so interior tunnel pieces stay invisible.
				if (!HasConnectedTunnelAt(track.Edge, track.Edge.A) || !HasConnectedTunnelAt(track.Edge, track.Edge.B))
					DrawTunnelPortal(track);
				break;
			case TrackStructureType.MajorBridge:
				Vector2 bridgeDirection = (track.B - track.A).Normalized();
				Vector2 bridgeNormal = new(-bridgeDirection.Y, bridgeDirection.X);
				// Three cross ticks at 25%, 50% and 75% of the span mark a major bridge.
				for (int i = 1; i <= 3; i++)
				{
					Vector2 point = track.A.Lerp(track.B, i / 4f);
					DrawLine(point - bridgeNormal * Mathf.Max(4f, 5f * _zoom), point + bridgeNormal * Mathf.Max(4f, 5f * _zoom), new Color("#EEE1BC"), Mathf.Max(1f, 1.5f * _zoom), true);
				}
				break;
		}
	}

	private void DrawTunnelPortal(TrackRenderEdge track)
	{
		Vector2 center = track.A.Lerp(track.B, 0.5f);
		Vector2 direction = (track.B - track.A).Normalized();
		Vector2 normal = new(-direction.Y, direction.X);
		float width = Mathf.Max(4f, 5f * _zoom);
		DrawLine(center - normal * width, center + normal * width, new Color("#080A0B"), Mathf.Max(2.5f, 3.5f * _zoom), true);
	}

	private bool HasConnectedTunnelAt(MapEdge edge, HexCoordinate coordinate)
	{
		Guid? companyId = edge.OwnerCompanyId ?? edge.BuildingCompanyId ?? edge.QueuedCompanyId;
		int connectedTunnelCount = _tunnelCountByEndpoint.GetValueOrDefault((companyId, coordinate));
		// A tunnel edge counts itself at its own endpoint, so it needs a second entry
		// to be connected to another same-company tunnel at this hex.
		return edge.TrackStructure == TrackStructureType.Tunnel ? connectedTunnelCount > 1 : connectedTunnelCount > 0;
	}

	private void DrawRoundedLine(Vector2 a, Vector2 b, Color colour, float width)
	{
		DrawLine(a, b, colour, width, true);
		// The circles at both ends act as round line caps, with a radius of half the width.
		float capRadius = width / 2f;
		DrawCircle(a, capRadius, colour);
		DrawCircle(b, capRadius, colour);
	}

	private void DrawConstructionProgress(TrackRenderEdge track)
	{
		// Progress is a ratio of build seconds. Format P0 shows it as a whole percentage, so 0.37
		// appears as about 37 %.
		float progress = track.Edge.BuildProgressSeconds / track.Edge.BuildTimeSeconds;
		Vector2 labelPosition = track.A.Lerp(track.B, 0.5f);
		DrawString(ThemeDB.FallbackFont, labelPosition, $"{progress:P0}", HorizontalAlignment.Center, -1, 10, Colors.White);
	}

	private void DrawRivers()
	{
		if (_world == null) return;

		List<RiverRenderSegment> segments = _world.Edges
			.Where(edge => edge.HasRiver)
			.Select(edge =>
			{
				// Each river edge becomes the screen segment of the side shared by its two hexes.
				// Non-adjacent pairs throw from GetEdgeIndex and are dropped here.
				try
				{
					(Vector2 screenA, Vector2 screenB) = GetSharedHexEdgePoints(edge.A, edge.B);
					return new RiverRenderSegment(edge, screenA, screenB);
				}
				catch (InvalidOperationException exception)
				{
					// A save can contain stale river topology after map changes. Do not fail the
					// whole view over one impossible edge.
					GD.PrintErr(exception.Message);
					// The null is filtered out by the OfType call below, which keeps only the
					// built segments.
					return (RiverRenderSegment?)null;
				}
			})
			.OfType<RiverRenderSegment>()
			.ToList();

		foreach (Vector2[] source in BuildRiverChains(segments))
		{
			bool farView = _zoom < 0.95f;
			// Each smoothing pass doubles the point count, so the far view uses one pass and the
			// near view two.
			Vector2[] flowingPath = SmoothRiverChain(source, farView ? 1 : 2);

			if (farView)
			{
				DrawRiverLayer(flowingPath, new Color("#237DB3"), 2.6f);
				continue;
			}

			// Three depth/channel passes plus a pale centreline; at far zoom it collapses to a single flow.
			DrawRiverLayer(flowingPath, new Color(0.015f, 0.08f, 0.12f, 0.72f), Mathf.Max(7f, 9f * _zoom));
			DrawRiverLayer(flowingPath, new Color("#1A5F8F"), Mathf.Max(5f, 7f * _zoom));
			DrawRiverLayer(flowingPath, new Color("#2C91CE"), Mathf.Max(3f, 5f * _zoom));
			DrawRiverLayer(flowingPath, new Color(0.72f, 0.91f, 1f, 0.46f), Mathf.Max(0.9f, 1.25f * _zoom));
		}

		// Bridges only appear at the near zoom, drawn after all river layers so they sit on top of
		// the water.
		if (_zoom < 0.95f) return;
		foreach (RiverRenderSegment segment in segments.Where(segment => segment.Edge.Type == EdgeType.ExistingBridge))
		{
			DrawBridge(segment.A, segment.B);
		}
	}

	private static List<Vector2[]> BuildRiverChains(IReadOnlyList<RiverRenderSegment> segments)
	{
		List<Vector2[]> chains = new();
		// Every segment starts out unused. Each loop takes an arbitrary one, grows it backward and
		// then forward, and emits one chain.
		HashSet<int> unused = Enumerable.Range(0, segments.Count).ToHashSet();

		while (unused.Count > 0)
		{
			int first = unused.First();
			unused.Remove(first);
			LinkedList<Vector2> points = new();
			points.AddLast(segments[first].A);
			points.AddLast(segments[first].B);

			// At a fork only one branch can keep extending a chain. Any other branch is left
			// unused and later forms its own chain.
			ExtendRiverChain(points, unused, segments, false);
			ExtendRiverChain(points, unused, segments, true);
			chains.Add(points.ToArray());
		}

		return chains;
	}

	private static void ExtendRiverChain(LinkedList<Vector2> points, HashSet<int> unused, IReadOnlyList<RiverRenderSegment> segments, bool extendFront)
	{
		while (true)
		{
			Vector2 endpoint = extendFront ? points.First!.Value : points.Last!.Value;
			// Matching is a linear scan of the unused segments, so building all chains costs
			// roughly quadratic time in the number of segments.
			int connected = unused.FirstOrDefault(
				index => RiverPointsMatch(segments[index].A, endpoint) || RiverPointsMatch(segments[index].B, endpoint), -1);
			if (connected < 0) return;

			unused.Remove(connected);
			RiverRenderSegment segment = segments[connected];
			// Whichever end of the found segment touches the chain's end, its other end becomes
			// the new tip.
			Vector2 opposite = RiverPointsMatch(segment.A, endpoint) ? segment.B : segment.A;
			if (extendFront)
			{
				points.AddFirst(opposite);
			}
			else
			{
				points.AddLast(opposite);
			}
		}
	}

	private static bool RiverPointsMatch(Vector2 a, Vector2 b)
	{
		// A squared-distance limit of 0.25 means points within 0.5 px count as the same place,
		// which absorbs float error between corners computed from neighbouring hexes.
		return a.DistanceSquaredTo(b) < 0.25f;
	}

	private static Vector2[] SmoothRiverChain(Vector2[] source, int iterations)
	{
		// Two points have no corner to round, so they are returned unchanged.
		if (source.Length < 3) return source;

		List<Vector2> points = source.ToList();
		for (int iteration = 0; iteration < iterations; iteration++)
		{
			List<Vector2> smoothed = new() { points[0] };
			// Corner cutting replaces each segment with points at 24% and 76% along it and keeps
			// the original ends. Each pass turns n points into 2n, so 3 points become 6 and then
			// 12.
			for (int i = 0; i < points.Count - 1; i++)
			{
				Vector2 a = points[i];
				Vector2 b = points[i + 1];
				smoothed.Add(a.Lerp(b, 0.24f));
				smoothed.Add(a.Lerp(b, 0.76f));
			}
			smoothed.Add(points[^1]);
			points = smoothed;
		}
		return points.ToArray();
	}

	private void DrawRiverLayer(Vector2[] points, Color colour, float width)
	{
		if (points.Length < 2) return;
		DrawPolyline(points, colour, width, true);
		// Circles at the ends round off the river tips, since the polyline has flat ends.
		DrawCircle(points[0], width / 2f, colour);
		DrawCircle(points[^1], width / 2f, colour);
	}

	private void DrawTerrainEdges()
	{
		if (_world == null) return;

		// Only woods and mountain edges get decoration. GetSharedHexEdgePoints throws here,
		// uncaught, for non-adjacent hexes.
		foreach (MapEdge edge in _world.Edges.Where(edge => edge.Type == EdgeType.Woods || edge.Type == EdgeType.Mountain))
		{
			(Vector2 screenA, Vector2 screenB) = GetSharedHexEdgePoints(edge.A, edge.B);
			if (edge.Type == EdgeType.Woods)
				DrawWoodsEdge(screenA, screenB);
			else
				DrawMountainEdge(screenA, screenB);
		}
	}

	private void DrawContextBoundary()
	{
		if (_world == null) return;

		// A boundary is drawn where exactly one of the two hexes is a context hex. Both
		// coordinates are looked up in Hexes.
		foreach (MapEdge edge in _world.Edges.Where(edge => _world.Hexes[edge.A].IsContext != _world.Hexes[edge.B].IsContext))
		{
			(Vector2 screenA, Vector2 screenB) = GetSharedHexEdgePoints(edge.A, edge.B);
			// The dark wide line underneath outlines the gold line drawn on top.
			DrawLine(screenA, screenB, new Color(0.05f, 0.06f, 0.06f, 0.9f), Mathf.Max(2.8f, 3.8f * _zoom), true);
			DrawLine(screenA, screenB, new Color(0.82f, 0.69f, 0.37f, 0.92f), Mathf.Max(1.1f, 1.45f * _zoom), true);
		}
	}

	private void DrawWoodsEdge(Vector2 p1, Vector2 p2)
	{
		Vector2 direction = (p2 - p1).Normalized();
		Vector2 normal = new(-direction.Y, direction.X);
		float trunkLength = Mathf.Max(1.4f, 2.2f * _zoom);
		float canopyRadius = Mathf.Max(1.2f, 1.8f * _zoom);

		// Three small trees sit at the quarter points along the shared side, each with a trunk
		// drawn across the side and a darker ring behind the canopy.
		for (int i = 1; i <= 3; i++)
		{
			Vector2 p = p1.Lerp(p2, i / 4f);
			DrawLine(p - normal * trunkLength, p + normal * trunkLength, new Color("#274533"), Mathf.Max(0.8f, _zoom), true);
			DrawCircle(p, canopyRadius + 0.7f, new Color("#173A26"));
			DrawCircle(p, canopyRadius, new Color("#579565"));
		}
	}

	private void DrawMountainEdge(Vector2 p1, Vector2 p2)
	{
		Vector2 direction = (p2 - p1).Normalized();
		Vector2 normal = new(-direction.Y, direction.X);
		Vector2[] points = new Vector2[7];
		for (int i = 0; i < points.Length; i++)
		{
			// The ends stay on the side and the inner points alternate sides: i = 1, 3, 5 go to
			// -2.2·zoom and i = 2, 4 to +2.2·zoom, which gives a zigzag ridge.
			float offset = i is 0 or 6 ? 0f : (i % 2 == 0 ? 2.2f : -2.2f) * _zoom;
			points[i] = p1.Lerp(p2, i / 6f) + normal * offset;
		}
		DrawPolyline(points, new Color("#69747A"), Mathf.Max(1.3f, 1.9f * _zoom), true);
	}

	private void DrawBridge(Vector2 p1, Vector2 p2)
	{
		Vector2 middle = p1.Lerp(p2, 0.5f);
		Vector2 direction = (p2 - p1).Normalized();
		Vector2 normal = new(-direction.Y, direction.X);
		float radius = Mathf.Max(8f, 13f * _zoom);
		float width = Mathf.Max(3f, 5f * _zoom);
		float laneOffset = Mathf.Max(2f, 3f * _zoom);
		// The deck runs along the normal, across the shared hex side, so the bridge spans from one
		// hex into the other. The two pale lines are shifted along the side as the deck's edges.
		Vector2 start = middle - normal * (radius / 2f);
		Vector2 end = middle + normal * (radius / 2f);
		DrawLine(start, end, new Color("#2F2118"), width + Mathf.Max(2f, 2f * _zoom), true);
		DrawLine(start, end, new Color("#C9A46B"), width, true);
		DrawLine(start - direction * laneOffset, end - direction * laneOffset, new Color("#F0D8A8"), Mathf.Max(1f, 1.4f * _zoom), true);
		DrawLine(start + direction * laneOffset, end + direction * laneOffset, new Color("#F0D8A8"), Mathf.Max(1f, 1.4f * _zoom), true);
	}

	private (Vector2 Shared1, Vector2 Shared2) GetSharedHexEdgePoints(HexCoordinate a, HexCoordinate b)
	{
		Vector2 centre1 = WorldToScreen(HexToWorld(a));
		// Both corners come from hex a alone. Corners edge and edge + 1 (wrapping 5 to 0) bound
		// the side that faces b.
		Vector2[] corners1 = GetHexPoints(centre1, HexSize * _zoom);

		int edge = GetEdgeIndex(a, b);

		return (corners1[edge], corners1[(edge + 1) % 6]);
	}

	private int GetEdgeIndex(HexCoordinate a, HexCoordinate b)
	{
		// Neighbour offsets depend on whether a's Q column is odd. A negative odd Q gives a
		// remainder of -1, which still counts as odd. For example, a = (2, 5) and b = (3, 4) give
		// dq = 1, dr = -1 in an even column, so side 5.
		int dq = b.Q - a.Q;
		int dr = b.R - a.R;
		bool oddRow = (a.Q % 2) != 0;

		if (dq == 0 && dr == -1) return 4;
		if (dq == 1 && dr == -1 && !oddRow) return 5;
		if (dq == 1 && dr == 0 && !oddRow) return 0;
		if (dq == 1 && dr == 0 && oddRow) return 5;
		if (dq == 1 && dr == 1 && oddRow) return 0;
		if (dq == 0 && dr == 1) return 1;
		if (dq == -1 && dr == 1 && oddRow) return 2;
		if (dq == -1 && dr == 0 && oddRow) return 3;
		if (dq == -1 && dr == 0 && !oddRow) return 2;
		if (dq == -1 && dr == -1 && !oddRow) return 3;

		// Any pair not listed above, including a hex with itself, is not a neighbour and throws.
		// DrawRivers catches this exception.
		throw new InvalidOperationException($"Hexes are not adjacent: {a.Q},{a.R} -> {b.Q},{b.R}");
	}

	private Color GetCityRoleColour(EconomicRole role)
	{
		return role switch
		{
			EconomicRole.Agriculture => Colors.White,
			EconomicRole.City => new Color("#D18B47"),
			EconomicRole.Industrial => new Color("#333333"),
			EconomicRole.Port => new Color("#E0C15A"),
			_ => Colors.Magenta
		};
	}

	private string GetCityRoleIcon(EconomicRole role)
	{
		return role switch
		{
			EconomicRole.Agriculture => "●",
			EconomicRole.City => "■",
			EconomicRole.Industrial => "◆",
			EconomicRole.Port => "●",
			_ => "?"
		};
	}

	private void DrawHoveredHex(Hex hex)
	{
		Vector2 center = WorldToScreen(HexToWorld(hex.Coordinate));
		Vector2[] points = GetHexPoints(center, HexSize * _zoom);
		// The first corner is appended to close the six-sided outline, since DrawPolyline does not
		// join the ends.
		DrawPolyline(points.Append(points[0]).ToArray(), new Color(0.55f, 0.86f, 0.94f, 0.88f), Mathf.Max(1f, 1.25f * _zoom), true);
	}

	private void DrawSelectedHex(Hex hex)
	{
		Vector2 center = WorldToScreen(HexToWorld(hex.Coordinate));
		Vector2[] points = GetHexPoints(center, HexSize * _zoom);
		DrawPolygon(points, new[] { new Color(0.95f, 0.76f, 0.3f, 0.12f) });
		DrawPolyline(points.Append(points[0]).ToArray(), new Color("#F0CB73"), Mathf.Max(2f, 2.4f * _zoom), true);
	}

	private void ZoomAt(Vector2 screenPosition, float factor)
	{
		float previousZoom = _zoom;
		// Zoom is clamped to 0.4–3.5. At a limit the clamped value equals the old one and nothing
		// changes or redraws.
		float newZoom = Mathf.Clamp(_zoom * factor, 0.4f, 3.5f);
		if (Mathf.IsEqualApprox(previousZoom, newZoom)) return;

		// Keep the world point under the cursor stationary as zoom changes.
		Vector2 worldFocus = ScreenToWorld(screenPosition);
		_zoom = newZoom;
		// _zoom must be updated before this second conversion. The gap between the two world
		// points, scaled by the new zoom, is the pan needed to restore the cursor point. For
		// example, from zoom 1 to 2 with pan 0 and the cursor at x = 100, world 100 becomes 50,
		// pan moves by (50 − 100)·2 = −100, and 100·2 − 100 = 100 again.
		Vector2 screenFocusAfterZoom = ScreenToWorld(screenPosition);

		_pan += (screenFocusAfterZoom - worldFocus) * _zoom;
		SyncTerrainTransform();
		SyncTrainOverlayCamera();
		QueueRedraw();
	}

	private Vector2 WorldToScreen(Vector2 worldPosition)
	{
		// ScreenToWorld is the exact inverse of this, as long as _zoom is not zero.
		return worldPosition * _zoom + _pan;
	}

	private Vector2 ScreenToWorld(Vector2 screenPosition)
	{
		return (screenPosition - _pan) / _zoom;
	}

    private Color GetTerrainColour(TerrainType terrain)
    {
        return terrain switch
        {
            TerrainType.Plains => new Color("#87A45E"),
            TerrainType.Forest => new Color("#2E5A40"),
            TerrainType.Hills => new Color("#967754"),
            TerrainType.Mountains => new Color("#70797E"),
            TerrainType.Water => new Color("#3D82AD"),
            TerrainType.Marsh => new Color("#59683D"),
            _ => Colors.Magenta
        };
    }

	private void DrawHex(Hex hex)
	{
		Vector2 center = WorldToScreen(HexToWorld(hex.Coordinate));
		float visibilityCullingPadding = HexSize * _zoom + 3f;
		// Culling tests only the centre, padded by one hex radius plus 3 px, so hexes partly on
		// screen are still drawn.
		if (center.X < -visibilityCullingPadding || center.Y < -visibilityCullingPadding || center.X > Size.X + visibilityCullingPadding || center.Y > Size.Y + visibilityCullingPadding) return;

		Vector2[] points = GetHexPoints(center, HexSize * _zoom);
		Color colour = ApplyTerrainVariation(GetTerrainColour(hex.Terrain), hex.Coordinate);
		if (_hoverHex == hex.Coordinate) colour = colour.Lightened(0.06f);
		DrawPolygon(points, new[] { colour });
		// Below zoom 1.05 only the flat fill is drawn. From 1.05 the outline appears, and
		// DrawTerrainDetail adds icons only from 1.2.
		if (_zoom < 1.05f) return;
		DrawTerrainDetail(hex, center);
		// Outlines are only drawn at zoom 1.05 or more, where (1.05 − 0.45) / 2.2 ≈ 0.27 already
		// exceeds the cap, so the alpha here is always 0.13.
		float emphasisStrength = Mathf.Clamp((_zoom - 0.45f) / 2.2f, 0.025f, 0.13f);
		DrawPolyline(points.Append(points[0]).ToArray(), new Color(0.03f, 0.06f, 0.055f, emphasisStrength), Mathf.Clamp(0.65f * _zoom, 0.55f, 1.25f), true);
	}

	private static Color ApplyTerrainVariation(Color colour, HexCoordinate coordinate)
	{
		// A position-stable lightness offset gives subtle variation between hexes.
		uint seed = unchecked((uint)(coordinate.Q * 73_856_093 ^ coordinate.R * 19_349_663));
		// seed % 1000 maps to a lightness shift from -0.0375 (remainder 0) to +0.0375 (remainder
		// 999). Negative values darken and positive values lighten.
		float variation = (seed % 1000) / 999f * 0.075f - 0.0375f;
		return variation >= 0f ? colour.Lightened(variation) : colour.Darkened(-variation);
	}

	private static Color ContextualizeTerrainColour(Color colour)
	{
		// Context map should feel consciously background, not merely a second-class playable map.
		return colour.Lerp(new Color("#626865"), 0.56f).Darkened(0.08f);
	}

	private void DrawTerrainDetail(Hex hex, Vector2 center)
	{
		// Terrain types without a loaded texture get no icon.
		if (_zoom < 1.2f || !_terrainDetailTextures.TryGetValue(hex.Terrain, out Texture2D? texture)) return;

		// Because of the zoom check above, the clamp only applies its 1.65 cap here, so icons stop
		// growing past that zoom.
		float detailZoom = Mathf.Clamp(_zoom, 0.75f, 1.65f);
		uint jitterSeed = unchecked((uint)(hex.Coordinate.Q * 83_492_791 ^ hex.Coordinate.R * 297_657_976));
		// Each axis gets a coordinate-stable offset of -2 to 2 steps of 0.45·detailZoom px, so
		// icons don't line up on a perfect grid. At zoom 1.2 a step is 0.54 px and the icon is
		// 21.6 px.
		Vector2 jitter = new Vector2((int)(jitterSeed % 5) - 2, (int)(jitterSeed / 7 % 5) - 2) * 0.45f * detailZoom;
		float iconSize = 18f * detailZoom;
		DrawTextureRect(texture, new Rect2(center + jitter - Vector2.One * iconSize / 2, new Vector2(iconSize, iconSize)), false);
	}
}
