/*
 * Builds the 3D bridge geometry for the world map as child nodes of this node. Render first frees
 * whatever the previous call built. It then takes the edges that BridgeRenderRules accepts and
 * draws continuous smoothed decks along the track paths through them. Next it adds per-edge
 * supports, trusses and sometimes a single-box deck, and finally plain track beds on existing
 * bridges that have no track. Junctions are found by counting how often each hex appears as an
 * endpoint of a visible track edge. Every top-level node goes into _bridges so that the next Clear
 * can free it, and the materials built in _Ready must exist before Render runs.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.Rendering;

public partial class BridgeRenderer : Node3D
{
	private const float DeckTopHeight = 0.208f;
	/// <summary>
	/// The value is negative, so the deck top sits 1 cm below the sampled track height. Deck
	/// placement and AddSupport both use it, which keeps each pier top flush with the deck
	/// underside.
	/// </summary>
	private const float ContinuousDeckSurfaceAboveTrack = -0.01f;
	/// <summary>
	/// Deck widths are picked from major/double flags in AddDeckSegment, AddDeck and
	/// AddArchedTruss. AddSupports uses only the two single-track widths.
	/// </summary>
	private const float BasicDeckWidth = 0.58f;
	private const float MajorDeckWidth = 0.70f;
	private const float DoubleBasicDeckWidth = 1.02f;
	private const float DoubleMajorDeckWidth = 1.12f;
	private const float BasicDeckThickness = 0.045f;
	private const float MajorDeckThickness = 0.075f;
	private const float SupportWidth = 0.14f;
	private const float SupportDepth = 0.46f;
	private const float SideGirderWidth = 0.038f;
	/// <summary>
	/// The Bridge* clearances keep supports, girders and trusses away from bridge ends. The Deck*
	/// clearances below decide which continuous deck segments are skipped near path ends.
	/// </summary>
	private const float BridgeEndClearance = 0.28f;
	private const float BridgeJunctionClearance = 0.72f;
	private const float DeckEndClearance = 0.18f;
	private const float DeckJunctionClearance = 0.52f;
	private const float WaterSurfaceHeight = 0.0f;
	/// <summary>
	/// Piers start just above ground on land. When either hex is water they start 0.16 below the
	/// water surface, so they appear to sink into it.
	/// </summary>
	private const float LandSupportBottom = 0.02f;
	private const float WaterSupportBottom = -0.16f;

	/// <summary>
	/// Holds each top-level node this renderer adds. Child meshes are freed with their parent
	/// group.
	/// </summary>
	private readonly System.Collections.Generic.List<Node3D> _bridges = new();
	private StandardMaterial3D _basicDeckMaterial = null!;
	private StandardMaterial3D _majorDeckMaterial = null!;
	private StandardMaterial3D _supportMaterial = null!;
	private StandardMaterial3D _girderMaterial = null!;
	private StandardMaterial3D _railMaterial = null!;
	private StandardMaterial3D _sleeperMaterial = null!;

	/// <summary>
	/// Builds the shared materials once. Every mesh gets one of them through
	/// SetSurfaceOverrideMaterial, so Render before _Ready would hand out null materials.
	/// </summary>
	public override void _Ready()
	{
		_basicDeckMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#70685D"),
			Roughness = 0.92f,
			Metallic = 0.0f
		};

		_majorDeckMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#4D555A"),
			Roughness = 0.68f,
			Metallic = 0.22f
		};

		_supportMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#65605A"),
			Roughness = 0.96f,
			Metallic = 0.0f
		};

		_girderMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#41494D"),
			Roughness = 0.68f,
			Metallic = 0.34f
		};

		_railMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#41474B"),
			Metallic = 0.82f,
			Roughness = 0.32f
		};

		_sleeperMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#704A30"),
			Roughness = 0.95f,
			Metallic = 0.0f
		};
	}

	public void Render(World.World world)
	{
		Clear();

		var bridgeEdges = world.Edges
			.Where(edge => BridgeRenderRules.ShouldRender(world, edge))
			.ToList();
		RenderContinuousDecks(world, bridgeEdges);

		// Each visible track edge adds both endpoints, so a count is the number of edge ends at
		// that hex. A hex where three edges meet has count 3, and here that turns off the pier at
		// that end of the bridge.
		var occupiedCoordinateCounts = world.Edges
			.Where(TrackTopologyBuilder.IsVisibleTrackEdge)
			.SelectMany(edge => new[] { edge.A, edge.B })
			.GroupBy(coordinate => coordinate)
			.ToDictionary(group => group.Key, group => group.Count());

		foreach (var edge in bridgeEdges)
		{
			RenderBridgeSupports(
				world,
				edge,
				occupiedCoordinateCounts.GetValueOrDefault(edge.A) >= 3,
				occupiedCoordinateCounts.GetValueOrDefault(edge.B) >= 3);
		}

		// Runs after the decks and supports, so these track beds come last in the child order.
		RenderUnusedExistingBridgeTrackBeds(world, bridgeEdges);

		GD.Print($"Rendered {bridgeEdges.Count} bridge sections.");
	}

	private void RenderUnusedExistingBridgeTrackBeds(
		World.World world,
		System.Collections.Generic.IEnumerable<Map.MapEdge> bridgeEdges)
	{
		var trackHeightSampler = new TerrainHeightSampler(world);

		// Applies only to existing bridges with no track that is built, being built or queued.
		foreach (var edge in bridgeEdges.Where(edge =>
			edge.Type == Map.EdgeType.ExistingBridge
			&& !edge.HasTrack
			&& !edge.IsUnderConstruction
			&& !edge.IsQueued))
		{
			// A two-point path from hex centre to hex centre lets the normal track pipeline draw
			// rails and sleepers across the bridge.
			var trackPath = new TrackPath
			{
				Coordinates = new[] { edge.A, edge.B },
				Points = new[] { HexGeometry.Centre(edge.A), HexGeometry.Centre(edge.B) },
				Edges = new[] { edge }
			};
			var smoothedPath = TrackPathSmoother.Smooth(trackPath);
			// The 0.01 height offset lifts this bed slightly relative to what the builder would
			// otherwise place.
			var trackBed = TrackSkinBuilder.Build(
				new[] { smoothedPath },
				trackHeightSampler,
				_railMaterial,
				_sleeperMaterial,
				heightOffset: 0.01f);
			trackBed.Name = "ExistingBridgeTrackBed";
			AddChild(trackBed);
			_bridges.Add(trackBed);
		}
	}

	private void RenderContinuousDecks(
		World.World world,
		System.Collections.Generic.IReadOnlyList<Map.MapEdge> bridgeEdges)
	{
		// The topology is built from bridge edges only, so paths stop where a bridge meets
		// ordinary track. With no visible edges nothing is added.
		var topology = TrackTopologyBuilder.Build(bridgeEdges);
		if (topology.VisibleEdges.Count == 0)
		{
			return;
		}

		var trackHeightSampler = new TerrainHeightSampler(world);
		var occupiedCoordinateCounts = world.Edges
			.Where(TrackTopologyBuilder.IsVisibleTrackEdge)
			.SelectMany(edge => new[] { edge.A, edge.B })
			.GroupBy(coordinate => coordinate)
			.ToDictionary(group => group.Key, group => group.Count());
		var smoothedPaths = TrackPathBuilder.Build(topology)
			.Paths
			.Select(path => TrackPathSmoother.Smooth(path))
			.ToList();

		foreach (var smoothedPath in smoothedPaths)
		{
			// Samples are requested every 0.11 along the path. A path with fewer than two samples
			// cannot form a segment.
			var samples = TrackSampleBuilder.Build(smoothedPath, 0.11f, trackHeightSampler);
			if (samples.Count < 2)
			{
				continue;
			}

			// Any major or double edge on a path makes the whole path's deck major or
			// double-width.
			var isMajorBridge = smoothedPath.Edges.Any(edge => edge.TrackStructure == Map.TrackStructureType.MajorBridge);
			var isDoubleBridge = smoothedPath.Edges.Any(edge =>
				edge.HasDoubleTrack
				|| edge.TargetTrackCapacity == Map.TrackCapacity.Double);
			var deck = new Node3D
			{
				Name = isMajorBridge ? "ContinuousMajorBridge" : "ContinuousRiverBridge"
			};
			AddChild(deck);
			_bridges.Add(deck);

			// Both endpoints of every edge in the path are checked. One angled continuation
			// anywhere turns off side girders for every segment of this path.
			var hasStartAngledContinuation = smoothedPath.Edges.Any(edge =>
				HasAngledTrackContinuation(world, edge, edge.A)
				|| HasAngledTrackContinuation(world, edge, edge.B));
			// A closed path or one with no coordinates gets no clearance. Otherwise an endpoint
			// touched by two or more edge ends counts as a junction and gets 0.72 instead of 0.28.
			var startSupportClearance = smoothedPath.IsClosed || smoothedPath.SourcePath.Coordinates.Count == 0
				? 0.0f
				: occupiedCoordinateCounts.GetValueOrDefault(smoothedPath.SourcePath.Coordinates[0]) >= 2
					? BridgeJunctionClearance
					: BridgeEndClearance;
			var endSupportClearance = smoothedPath.IsClosed || smoothedPath.SourcePath.Coordinates.Count == 0
				? 0.0f
				: occupiedCoordinateCounts.GetValueOrDefault(smoothedPath.SourcePath.Coordinates[^1]) >= 2
					? BridgeJunctionClearance
					: BridgeEndClearance;
			var deckStartPoint = samples[0].Position;
			var deckEndPoint = samples[^1].Position;
			// Deck trimming uses a stricter test: at least three edge ends must meet before the
			// wider 0.52 clearance applies.
			var deckStartClearance = smoothedPath.IsClosed || smoothedPath.SourcePath.Coordinates.Count == 0
				? 0.0f
				: occupiedCoordinateCounts.GetValueOrDefault(smoothedPath.SourcePath.Coordinates[0]) >= 3
					? DeckJunctionClearance
					: DeckEndClearance;
			var deckEndClearance = smoothedPath.IsClosed || smoothedPath.SourcePath.Coordinates.Count == 0
				? 0.0f
				: occupiedCoordinateCounts.GetValueOrDefault(smoothedPath.SourcePath.Coordinates[^1]) >= 3
					? DeckJunctionClearance
					: DeckEndClearance;

			for (var sampleIndex = 0; sampleIndex < samples.Count - 1; sampleIndex++)
			{
				var midpoint = (samples[sampleIndex].Position + samples[sampleIndex + 1].Position) * 0.5f;
				// Segments are dropped when their midpoint is too near the first or last sample
				// position. If samples are 0.11 apart and DeckEndClearance is 0.18, midpoints fall
				// at about 0.055 and 0.165 (both dropped) and then 0.275 (kept).
				if (midpoint.DistanceTo(deckStartPoint) < deckStartClearance
					|| midpoint.DistanceTo(deckEndPoint) < deckEndClearance)
				{
					continue;
				}

				// Girders appear only where the segment is beyond both support clearances and the
				// path has no angled continuation.
				var supportsGeometry = !hasStartAngledContinuation
					&& midpoint.DistanceTo(deckStartPoint) >= startSupportClearance
					&& midpoint.DistanceTo(deckEndPoint) >= endSupportClearance;
				AddDeckSegment(
					deck,
					samples[sampleIndex],
					samples[sampleIndex + 1],
					isMajorBridge,
					isDoubleBridge,
					addSideGirders: supportsGeometry);
			}
		}
	}

	/// <summary>
	/// Draws one box between two consecutive samples, plus optional girders on both sides. Both
	/// endpoints are lowered so the box centre sits half a thickness below the deck top. For a
	/// basic deck that is -0.01 - 0.0225 = -0.0325 relative to the track.
	/// </summary>
	private void AddDeckSegment(
		Node3D parent,
		TrackSample startSample,
		TrackSample endSample,
		bool isMajor,
		bool isDouble,
		bool addSideGirders)
	{
		var deckWidth = isMajor
			? (isDouble ? DoubleMajorDeckWidth : MajorDeckWidth)
			: (isDouble ? DoubleBasicDeckWidth : BasicDeckWidth);
		var deckThickness = isMajor ? MajorDeckThickness : BasicDeckThickness;
		var start = startSample.Position;
		var end = endSample.Position;
		var surfaceAboveTrackMetres = ContinuousDeckSurfaceAboveTrack;
		start.Y += surfaceAboveTrackMetres - deckThickness * 0.5f;
		end.Y += surfaceAboveTrackMetres - deckThickness * 0.5f;
		var segment = end - start;
		var length = segment.Length();
		if (length < 0.001f)
		{
			return;
		}

		// The side direction must be horizontal, so a segment with almost no XZ extent is skipped
		// rather than normalised.
		var direction = new Vector3(segment.X, 0.0f, segment.Z);
		if (direction.LengthSquared() < 0.0001f)
		{
			return;
		}
		direction = direction.Normalized();
		var sideDirection = new Vector3(-direction.Z, 0.0f, direction.X);

		// Looking along -segment points local +Z along the segment, so the box's Z size runs along
		// it. The extra 0.025 length makes neighbouring segments overlap at their joins.
		var deckSegment = new MeshInstance3D
		{
			Name = isMajor ? "MajorBridgeDeckSegment" : "BridgeDeckSegment",
			Mesh = new BoxMesh
			{
				Size = new Vector3(deckWidth, deckThickness, length + 0.025f)
			},
			Position = (start + end) * 0.5f,
			Basis = Basis.LookingAt(-segment.Normalized(), Vector3.Up),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		deckSegment.SetSurfaceOverrideMaterial(0, isMajor ? _majorDeckMaterial : _basicDeckMaterial);
		parent.AddChild(deckSegment);

		if (!addSideGirders)
		{
			return;
		}

		var girderHeight = isMajor ? 0.11f : 0.075f;
		// The girder centre is 0.0095 outside the deck edge. With a half-width of 0.019, its inner
		// face overlaps the deck by 0.0095.
		var girderOffset = deckWidth * 0.5f + 0.0095f;
		for (var side = -1; side <= 1; side += 2)
		{
			// The girder centre is raised 0.025 above the deck top, measured from the deck centre.
			var position = (start + end) * 0.5f
				+ sideDirection * (girderOffset * side)
				+ Vector3.Up * (deckThickness * 0.5f + 0.025f);
			var girder = new MeshInstance3D
			{
				Name = isMajor ? "MajorSideGirder" : "BridgeSideGirder",
				Mesh = new BoxMesh
				{
					Size = new Vector3(SideGirderWidth, girderHeight, length + 0.02f)
				},
				Position = position,
				Basis = Basis.LookingAt(-segment.Normalized(), Vector3.Up),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.On
			};
			girder.SetSurfaceOverrideMaterial(0, _girderMaterial);
			parent.AddChild(girder);
		}
	}

	/// <summary>
	/// Places piers, an optional deck box and an arched truss for one bridge edge. A missing hex
	/// logs an error and adds nothing.
	/// </summary>
	private void RenderBridgeSupports(
		World.World world,
		Map.MapEdge edge,
		bool sharedJunctionAtStart,
		bool sharedJunctionAtEnd)
	{
		if (!world.Hexes.TryGetValue(edge.A, out var hexA)
			|| !world.Hexes.TryGetValue(edge.B, out var hexB))
		{
			GD.PrintErr(
				$"Bridge edge references missing hex: {edge.A.Q},{edge.A.R} -> {edge.B.Q},{edge.B.R}");
			return;
		}

		var start = HexGeometry.EdgeStart(edge);
		var end = HexGeometry.EdgeEnd(edge);
		var trackHeightSampler = new TerrainHeightSampler(world);
		start.Y = trackHeightSampler.GetTrackHeight(start);
		end.Y = trackHeightSampler.GetTrackHeight(end);
		var direction = end - start;
		direction.Y = 0.0f;
		var length = direction.Length();
		if (length < 0.001f)
		{
			return;
		}
		direction = direction.Normalized();

		const float startEndClearance = BridgeEndClearance;
		const float endEndClearance = BridgeEndClearance;
		var startSupportClearance = sharedJunctionAtStart ? BridgeJunctionClearance : startEndClearance;
		var endSupportClearance = sharedJunctionAtEnd ? BridgeJunctionClearance : endEndClearance;

		// The support span is inset from each end, and its height is interpolated along the slope.
		// With length 1.0 and both ends at 0.28, the span runs from 0.28 to 0.72 and is 0.44 long.
		// A junction at the start (0.72) leaves a span of 0, which returns below.
		var supportStart = start + direction * startSupportClearance;
		supportStart.Y = Mathf.Lerp(start.Y, end.Y, startSupportClearance / length);
		var supportEnd = end - direction * endSupportClearance;
		supportEnd.Y = Mathf.Lerp(start.Y, end.Y, 1.0f - endSupportClearance / length);
		var supportLength = supportStart.DistanceTo(supportEnd);

		// Short spans return before the group is created, so such an edge gets no deck box, piers
		// or truss.
		if (supportLength < 0.2f)
		{
			return;
		}

		var isMajor = edge.TrackStructure == Map.TrackStructureType.MajorBridge;
		var hasAngledContinuation = HasAngledTrackContinuation(world, edge, edge.A)
								|| HasAngledTrackContinuation(world, edge, edge.B);
		var bridgeGroup = new Node3D
		{
			Name = $"Bridge_{edge.A.Q}_{edge.A.R}_{edge.B.Q}_{edge.B.R}"
		};
		AddChild(bridgeGroup);
		_bridges.Add(bridgeGroup);

		// A per-edge deck box is drawn only for edges without track or for major bridges.
		if (!edge.HasTrack
			|| edge.TrackStructure == Map.TrackStructureType.MajorBridge)
		{
			AddDeck(
				bridgeGroup,
				start,
				end,
				direction,
				isMajor,
				edge.HasDoubleTrack
				|| edge.TargetTrackCapacity == Map.TrackCapacity.Double,
				!hasAngledContinuation);
		}

		AddSupports(bridgeGroup, hexA, hexB, supportStart, supportEnd, direction, supportLength, isMajor, sharedJunctionAtStart, sharedJunctionAtEnd);
		if (!hasAngledContinuation)
		{
			AddArchedTruss(bridgeGroup, supportStart, supportEnd, direction, isMajor, edge.HasDoubleTrack || edge.TargetTrackCapacity == Map.TrackCapacity.Double);
		}
	}

	/// <summary>
	/// Reports whether another tracked edge at the coordinate leaves in a direction that is not
	/// nearly straight ahead. The bridge's away-direction and a straight continuation's
	/// away-direction are opposite, giving a dot near -1. For unit directions, any dot above -0.96
	/// (an angle under about 164°) counts as angled. A zero bridge direction returns false.
	/// </summary>
	private static bool HasAngledTrackContinuation(
		World.World world,
		Map.MapEdge bridgeEdge,
		World.HexCoordinate coordinate)
	{
		var bridgeDirection = TrackTopologyBuilder.GetDirectionAwayFromNode(coordinate, bridgeEdge);
		if (bridgeDirection == Vector3.Zero)
		{
			return false;
		}

		return world.Edges.Any(edge =>
		{
			if (edge.Id == bridgeEdge.Id || !edge.HasTrack || (edge.A != coordinate && edge.B != coordinate))
			{
				return false;
			}

			var direction = TrackTopologyBuilder.GetDirectionAwayFromNode(coordinate, edge);
			return direction.Dot(bridgeDirection) > -0.96f;
		});
	}

	/// <summary>
	/// Builds a six-panel arched truss on both sides of the span, just outside the deck edge. Deck
	/// points are 0.055 above the span line. Crown points are 0.085 plus sin(πt)·rise, so a basic
	/// bridge peaks at 0.315 in the middle and sits at 0.085 at the ends.
	/// </summary>
	private void AddArchedTruss(
		Node3D parent,
		Vector3 start,
		Vector3 end,
		Vector3 direction,
		bool isMajor,
		bool isDouble)
	{
		var deckWidth = isMajor
			? (isDouble ? DoubleMajorDeckWidth : MajorDeckWidth)
			: (isDouble ? DoubleBasicDeckWidth : BasicDeckWidth);
		var sideDirection = new Vector3(-direction.Z, 0.0f, direction.X);
		var sideOffset = deckWidth * 0.5f + 0.035f;
		var archRise = isMajor ? 0.34f : 0.23f;
		var beamThickness = isMajor ? 0.034f : 0.027f;

		for (var side = -1; side <= 1; side += 2)
		{
			const int panels = 6;
			var deckPoints = new Vector3[panels + 1];
			var crownPoints = new Vector3[panels + 1];

			// The literal 6 must match panels, or the arrays would be filled wrongly.
			for (var pointIndex = 0; pointIndex <= 6; pointIndex++)
			{
				var t = pointIndex / 6.0f;
				var deckPoint = start.Lerp(end, t) + sideDirection * (sideOffset * side);
				deckPoints[pointIndex] = deckPoint + Vector3.Up * 0.055f;
				crownPoints[pointIndex] = deckPoint
					+ Vector3.Up * (0.085f + Mathf.Sin(t * Mathf.Pi) * archRise);
			}

			for (var panel = 0; panel < panels; panel++)
			{
				AddBeamBetween(parent, "BridgeArchChord", crownPoints[panel], crownPoints[panel + 1], beamThickness);
				// Even panels run deck-to-next-crown and odd panels run crown-to-next-deck, so the
				// diagonals zigzag along the span.
				var lowerStart = panel % 2 == 0 ? deckPoints[panel] : crownPoints[panel];
				var upperEnd = panel % 2 == 0 ? crownPoints[panel + 1] : deckPoints[panel + 1];
				AddBeamBetween(parent, "BridgeTrussDiagonal", lowerStart, upperEnd, beamThickness * 0.72f);
			}

			// Posts stand only at the five interior points. The ends, where the crown is lowest,
			// get none.
			for (var panel = 1; panel < panels; panel++)
			{
				AddBeamBetween(parent, "BridgeTrussPost", deckPoints[panel], crownPoints[panel], beamThickness * 0.62f);
			}
		}
	}

	/// <summary>
	/// Draws a square-section beam from start to end, 0.008 longer so beams overlap at shared
	/// joints.
	/// </summary>
	private void AddBeamBetween(
		Node3D parent,
		string name,
		Vector3 start,
		Vector3 end,
		float thickness)
	{
		var segment = end - start;
		var length = segment.Length();
		if (length < 0.001f)
		{
			return;
		}

		// LookingAt fails when the look direction is parallel to the up hint, so near-vertical
		// beams (|dot| > 0.97) use Right instead.
		var upHint = Mathf.Abs(segment.Normalized().Dot(Vector3.Up)) > 0.97f
			? Vector3.Right
			: Vector3.Up;
		var beam = new MeshInstance3D
		{
			Name = name,
			Mesh = new BoxMesh
			{
				Size = new Vector3(thickness, thickness, length + 0.008f)
			},
			Position = (start + end) * 0.5f,
			Basis = Basis.LookingAt(-segment.Normalized(), upHint),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		beam.SetSurfaceOverrideMaterial(0, _girderMaterial);
		parent.AddChild(beam);
	}

	/// <summary>
	/// Draws one deck box over the whole edge, with the same lowering as AddDeckSegment. It is 0.08
	/// longer than the edge, and its girders are 0.05 longer.
	/// </summary>
	private void AddDeck(
		Node3D parent,
		Vector3 start,
		Vector3 end,
		Vector3 direction,
		bool isMajor,
		bool isDouble,
		bool addSideGirders)
	{
		var deckWidth = isMajor
			? (isDouble ? DoubleMajorDeckWidth : MajorDeckWidth)
			: (isDouble ? DoubleBasicDeckWidth : BasicDeckWidth);
		var deckThickness = isMajor ? MajorDeckThickness : BasicDeckThickness;
		var deckStart = start;
		var deckEnd = end;
		var surfaceAboveTrackMetres = ContinuousDeckSurfaceAboveTrack;
		deckStart.Y += surfaceAboveTrackMetres - deckThickness * 0.5f;
		deckEnd.Y += surfaceAboveTrackMetres - deckThickness * 0.5f;
		var segment = deckEnd - deckStart;
		var length = segment.Length();

		if (length < 0.001f)
		{
			return;
		}

		var deck = new MeshInstance3D
		{
			Name = isMajor ? "MajorBridgeDeck" : "BridgeDeck",
			Mesh = new BoxMesh
			{
				Size = new Vector3(deckWidth, deckThickness, length + 0.08f)
			},
			Position = (deckStart + deckEnd) * 0.5f,
			Basis = Basis.LookingAt(-segment.Normalized(), Vector3.Up),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		deck.SetSurfaceOverrideMaterial(0, isMajor ? _majorDeckMaterial : _basicDeckMaterial);
		parent.AddChild(deck);

		if (!addSideGirders)
		{
			return;
		}

		var sideDirection = new Vector3(-direction.Z, 0.0f, direction.X);
		for (var side = -1; side <= 1; side += 2)
		{
			var girderHeight = isMajor ? 0.11f : 0.075f;
			var girderOffset = deckWidth * 0.5f + 0.0095f;
			AddOrientedBox(
				parent,
				isMajor ? "MajorSideGirder" : "BridgeSideGirder",
				(deckStart + deckEnd) * 0.5f
				+ sideDirection * (girderOffset * side)
				+ Vector3.Up * (deckThickness * 0.5f + 0.025f),
				segment,
				new Vector3(SideGirderWidth, girderHeight, length + 0.05f),
				_girderMaterial);
		}
	}

	/// <summary>
	/// The inset is 22% of the span, capped at 0.34. A 0.44 span gives 0.0968. Major bridges always
	/// get a middle pier, even when both end piers are omitted at junctions.
	/// </summary>
	private void AddSupports(
		Node3D parent,
		World.Hex hexA,
		World.Hex hexB,
		Vector3 start,
		Vector3 end,
		Vector3 direction,
		float length,
		bool isMajor,
		bool omitStartSupport,
		bool omitEndSupport)
	{
		var supportInset = Mathf.Min(0.34f, length * 0.22f);
		var deckWidth = isMajor ? MajorDeckWidth : BasicDeckWidth;
		var deckThickness = isMajor ? MajorDeckThickness : BasicDeckThickness;
		var supportBottom = GetSupportBottom(hexA.Terrain, hexB.Terrain);

		if (!omitStartSupport)
		{
			AddSupport(
				parent,
				start + direction * supportInset,
				direction,
				supportBottom,
				deckWidth,
				deckThickness,
				Mathf.Lerp(start.Y, end.Y, supportInset / length));
		}

		if (!omitEndSupport)
		{
			AddSupport(
				parent,
				end - direction * supportInset,
				direction,
				supportBottom,
				deckWidth,
				deckThickness,
				Mathf.Lerp(start.Y, end.Y, 1.0f - supportInset / length));
		}

		if (!isMajor)
		{
			return;
		}

		AddSupport(
			parent,
			(start + end) * 0.5f,
			direction,
			supportBottom,
			MajorDeckWidth,
			MajorDeckThickness,
			(start.Y + end.Y) * 0.5f);
	}

	/// <summary>
	/// The pier top is the deck underside: track height minus 0.01 minus deck thickness. With a
	/// basic deck, track height 0.3 and land, the top is 0.245 and the height is 0.225. Piers whose
	/// top does not clear the bottom by more than 0.01 are skipped.
	/// </summary>
	private void AddSupport(
		Node3D parent,
		Vector3 horizontalPosition,
		Vector3 bridgeDirection,
		float supportBottom,
		float bridgeWidth,
		float deckThickness,
		float trackSurfaceHeight)
	{
		var supportTop = trackSurfaceHeight + ContinuousDeckSurfaceAboveTrack - deckThickness;
		var supportHeight = supportTop - supportBottom;

		if (supportHeight <= 0.01f)
		{
			return;
		}

		// The box's X size spans 78% of the deck width across the bridge. After the yaw rotation,
		// its SupportWidth depth lies along the bridge.
		var support = new MeshInstance3D
		{
			Name = "BridgeSupport",
			Mesh = new BoxMesh
			{
				Size = new Vector3(bridgeWidth * 0.78f, supportHeight, SupportWidth)
			},
			Position = new Vector3(
				horizontalPosition.X,
				supportBottom + supportHeight * 0.5f,
				horizontalPosition.Z),
			Rotation = new Vector3(0.0f, GetYaw(bridgeDirection), 0.0f),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		support.SetSurfaceOverrideMaterial(0, _supportMaterial);
		parent.AddChild(support);
	}

	private static float GetSupportBottom(World.TerrainType terrainA, World.TerrainType terrainB)
	{
		return terrainA == World.TerrainType.Water || terrainB == World.TerrainType.Water
			? WaterSupportBottom
			: LandSupportBottom;
	}

	/// <summary>
	/// atan2(x, z) is the Y rotation that turns local +Z onto the given horizontal direction.
	/// </summary>
	private static float GetYaw(Vector3 direction)
	{
		return Mathf.Atan2(direction.X, direction.Z);
	}

	private static void AddOrientedBox(
		Node3D parent,
		string name,
		Vector3 position,
		Vector3 direction,
		Vector3 size,
		Material material)
	{
		var mesh = new MeshInstance3D
		{
			Name = name,
			Mesh = new BoxMesh
			{
				Size = size
			},
			Position = position,
			Basis = Basis.LookingAt(-direction.Normalized(), Vector3.Up),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};
		mesh.SetSurfaceOverrideMaterial(0, material);
		parent.AddChild(mesh);
	}

	/// <summary>
	/// IsInstanceValid skips nodes already freed elsewhere. QueueFree defers deletion to the end of
	/// the frame, so the old nodes stay in the tree until then.
	/// </summary>
	private void Clear()
	{
		foreach (var bridge in _bridges)
		{
			if (GodotObject.IsInstanceValid(bridge))
			{
				bridge.QueueFree();
			}
		}

		_bridges.Clear();
	}
}
