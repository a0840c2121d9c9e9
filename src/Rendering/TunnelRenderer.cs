/*
 * Builds the 3D scene nodes for tunnel track on a hex map. Render frees the previous nodes and
 * samples terrain from the given world, groups tunnel edges into connected components, and handles
 * each component in three stages: portals where a tunnel edge meets surface terrain, junction
 * track at portal hexes shared by several double-track edges, and then an arched shell with track
 * and a company-coloured glow along each run between boundary hexes. Every node added directly to
 * the renderer is recorded in _tunnelRoots so the next Render or Clear can free it. _Ready must
 * run before Render, because the shared materials are created there. Geometry comes from polylines
 * sampled into TrackSample values, whose position, direction and sideways vectors place lanes,
 * rails, sleepers and arches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Rendering;

public partial class TunnelRenderer : Node3D
{
	/// <summary>
	/// Every node added directly to this renderer is recorded here so Clear can free it. Boxes and
	/// roofs added under a portal root are not listed, because they are freed with that root.
	/// </summary>
	private readonly List<Node3D> _tunnelRoots = new();
	/// <summary>
	/// The materials are assigned in _Ready, and the null-forgiving initialisers only silence the
	/// compiler. Any method that builds geometry must therefore run after _Ready.
	/// </summary>
	private StandardMaterial3D _railMaterial = null!;
	private StandardMaterial3D _sleeperMaterial = null!;
	/// <summary>
	/// Rebuilt from the world on each Render. While it is null, every height lookup falls back to
	/// GroundHeight.
	/// </summary>
	private TerrainHeightSampler? _terrainHeightSampler;
	private StandardMaterial3D _stoneMaterial = null!;
	private StandardMaterial3D _darkStoneMaterial = null!;
	private StandardMaterial3D _tunnelExteriorMaterial = null!;
	private StandardMaterial3D _openingMaterial = null!;

	/// <summary>
	/// Distance past the midpoint between the two hex centres, toward the mountain hex, at which a
	/// portal sits on an edge that is not a mountain pass.
	/// </summary>
	internal const float PortalMountainInset = 0.10f;
	private const float TunnelShellThickness = 0.045f;
	private const float TunnelInnerHalfWidth = 0.16f;
	private const float TunnelInnerHeight = 0.42f;
	/// <summary>
	/// The outer arch is the inner arch grown by the shell thickness: 0.16 + 0.045 = 0.205 half
	/// width and 0.42 + 0.045 = 0.465 height.
	/// </summary>
	private const float TunnelOuterHalfWidth = TunnelInnerHalfWidth + TunnelShellThickness;
	private const float TunnelOuterHeight = TunnelInnerHeight + TunnelShellThickness;
	private const float TunnelPortalOverlap = 0.025f;
	/// <summary>
	/// The lead position sits this far from a portal into the tunnel. It is the first interior
	/// control point, so the bore leaves the portal straight before smoothing bends it.
	/// </summary>
	private const float TunnelStraightLead = 0.3f;
	/// <summary>
	/// End caps are pulled this far inward from the ends of a run's samples.
	/// </summary>
	private const float TunnelEndCapInset = 0.16f;
	/// <summary>
	/// The half-circle arch is cut into 10 slices of 18 degrees each, for the shell and for the end
	/// caps alike.
	/// </summary>
	private const int TunnelArchSegments = 10;
	/// <summary>
	/// Each smoothing pass doubles the point count, so 2 passes turn n control points into 4n.
	/// </summary>
	private const int TunnelSmoothingIterations = 2;
	private const float TunnelInteriorSampleSpacing = 0.1f;
	/// <summary>
	/// World length covered by one brick texture repeat. Both shell UV axes are divided by it, so
	/// the bricks keep the same size along the tunnel and around the arch.
	/// </summary>
	private const float TunnelBrickTextureRepeat = 0.42f;
	private const float TunnelShellHalfWidth = 0.27f;
	private const float TunnelShellHeight = 0.36f;
	private const float TunnelInsideInset = 0.24f;
	private const float TunnelTubeOuterRadius = 0.24f;
	private const float TunnelTubeInnerRadius = 0.17f;
	private const float TunnelTubeVerticalScale = 0.78f;
	private const float TunnelTubeCentreHeight = 0.24f;
	private const float TunnelTubeSegmentOverlap = 0.08f;
	private const float TunnelPolylineSampleSpacing = 0.2f;
	/// <summary>
	/// Fallback terrain height, and also the datum for the absolute Y constants. For example, a
	/// rail top sits at sample height + (0.184 - 0.12) = +0.064.
	/// </summary>
	private const float GroundHeight = 0.12f;
	private const float TunnelRoofWidth = 0.50f;
	private const float TunnelRoofHeight = 0.18f;
	private const float TunnelRoofDepth = 0.28f;
	/// <summary>
	/// Several of these portal and bore sizes are only used by helper methods that build portal
	/// parts.
	/// </summary>
	private const float PortalOffsetFromNode = 0.62f;
	private const float PortalWidth = 0.58f;
	private const float PortalHeight = 0.62f;
	private const float PortalDepth = 0.12f;
	private const float PillarWidth = 0.10f;
	private const float LintelHeight = 0.10f;
	private const float OpeningWidth = 0.32f;
	private const float OpeningHeight = 0.42f;
	private const float BoreLength = 0.34f;
	/// <summary>
	/// Rails sit at lane ± gauge × 0.5 (±0.12) on single track, and at lane ± gauge × 0.41 (about
	/// ±0.098) on each lane of double track.
	/// </summary>
	private const float ApproachRailGauge = 0.24f;
	private const float ApproachRailWidth = 0.06f;
	private const float ApproachRailHeight = 0.042f;
	private const float ApproachSleeperWidth = 0.46f;
	private const float ApproachSleeperLength = 0.085f;
	private const float ApproachSleeperHeight = 0.028f;
	/// <summary>
	/// Minimum distance measured along the samples between two sleepers.
	/// </summary>
	private const float ApproachSleeperSpacing = 0.22f;
	/// <summary>
	/// Sleeper centres sit 0.022 above the sampled height and rail tops 0.064 above it, once
	/// GroundHeight is subtracted.
	/// </summary>
	private const float ApproachSleeperY = 0.142f;
	private const float ApproachRailY = 0.184f;

	/// <summary>
	/// Creates the materials every tunnel node shares. The one procedural stone texture is shared
	/// by all three stone materials.
	/// </summary>
	public override void _Ready()
	{
		_railMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#41474B"),
			Roughness = 0.32f,
			Metallic = 0.82f
		};

		_openingMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#080A0B"),
			Roughness = 1f,
			Metallic = 0f,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled
		};

		_sleeperMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#68462F"),
			Roughness = 0.95f,
			Metallic = 0f
		};

        // Generated once here and reused by three materials, instead of being built per tunnel.
        Texture2D stoneTexture = CreateTunnelStoneTexture();

        // Triplanar mapping textures boxes and cylinders without relying on their UVs, at 2.4
        // repeats per unit.
        _stoneMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#85898A"),
            AlbedoTexture = stoneTexture,
            Uv1Triplanar = true,
            Uv1Scale = Vector3.One * 2.4f,
            Roughness = 0.97f,
            Metallic = 0f
        };

        _darkStoneMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#5C6162"),
            AlbedoTexture = stoneTexture,
            Uv1Triplanar = true,
            Uv1Scale = Vector3.One * 2.4f,
            Roughness = 0.98f,
            Metallic = 0f
        };

		// Triplanar mapping is off, so the shell uses the UVs that BuildTunnelShellMesh writes in
		// brick-repeat units.
		_tunnelExteriorMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#626768"),
			AlbedoTexture = stoneTexture,
			Uv1Triplanar = false,
			Uv1Scale = Vector3.One,
			Roughness = 1f,
			Metallic = 0f
		};

		// The material is unshaded and draws both faces, so openings and end caps look the same
		// dark colour from any angle, whatever the lighting or triangle winding.
		_openingMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color("#101315"),
			Roughness = 1f,
			Metallic = 0f,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled
		};
	}

	/// <summary>
	/// Draws a 64×64 staggered brick pattern. Rows are 8 pixels tall and bricks 16 wide, and odd
	/// rows shift by 8 so their joints fall mid-brick. Example: pixel (8, 9) is in row 1 with
	/// offset 8, so brickX = 16 % 16 = 0, which makes it a vertical mortar joint.
	/// </summary>
	private static Texture2D CreateTunnelStoneTexture()
	{
		const int size = 64;

		Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				int brickRow = y / 8;
				int brickOffset = (brickRow % 2) * 8;
				int brickX = (x + brickOffset) % 16;

				bool mortar =
					y % 8 == 0 ||
					brickX == 0;

				// Each pixel gets a hash of its coordinates and brick row. The unchecked block
				// lets the int products wrap instead of throwing in a checked context. Only the
				// low 8 bits are used, as noise between 0 and 1.
				uint hash = unchecked(
					(uint)(
						(x * 73856093) ^
						(y * 19349663) ^
						(brickRow * 83492791)
					));

				float noise = (hash & 255) / 255.0f;
				// Mortar brightness falls between 0.36 and 0.42 and brick brightness between 0.70
				// and 0.90, so the joints read darker whatever the noise.
				float value = mortar
					? 0.36f + noise * 0.06f
					: 0.70f + noise * 0.2f;

				// Green is scaled by 0.98 and blue by 0.94, which gives the grey a slight warm
				// tint.
				image.SetPixel(
					x,
					y,
					new Color(
						value,
						value * 0.98f,
						value * 0.94f,
						1.0f));
			}
		}

		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// Entry point for a full rebuild. It frees earlier tunnel nodes first, so repeated calls
	/// replace the scene instead of adding to it. resolveCompanyColour may return null, in which
	/// case grey defaults are used.
	/// </summary>
	public void Render(
		World.World world,
		Func<Guid, Color?> resolveCompanyColour)
	{
		Clear();
		_terrainHeightSampler = new TerrainHeightSampler(world);

		// Only edges whose structure is Tunnel take part. Surface edges are read later, only to
		// shape approaches and junctions.
		List<MapEdge> tunnelEdges = world.Edges
			.Where(edge => edge.TrackStructure == TrackStructureType.Tunnel)
			.ToList();

		if (tunnelEdges.Count == 0)
		{
			return;
		}

		// Each connected group of tunnel edges is handled on its own, so separate tunnels do not
		// share boundaries or colours.
		List<List<MapEdge>> tunnelComponents = FindTunnelComponents(tunnelEdges);
		int portalCount = 0;

		foreach (List<MapEdge> tunnelComponent in tunnelComponents)
		{
			// Adds up the portal count that each component reports, for the log line below.
			portalCount += RenderTunnelComponent(
				world,
				tunnelComponent,
				resolveCompanyColour);
		}

		GD.Print($"Rendered {portalCount} tunnel portals " +
			$"across {tunnelComponents.Count} tunnel runs.");
	}

	/// <summary>
	/// Places portals at surface boundaries, keyed by hex and edge id. It then adds junction track
	/// at portal hexes and splits the component into runs bounded by portals, branches and ends,
	/// rendering each run's interior. Returns the number of portals created.
	/// </summary>
	private int RenderTunnelComponent(
		World.World world,
		IReadOnlyList<MapEdge> edges,
		Func<Guid, Color?> resolveCompanyColour)
	{
		Dictionary<HexCoordinate, List<MapEdge>> lookup = BuildEdgeLookup(edges);
		// The key pairs a hex with an edge id because one hex can host portals for several tunnel
		// edges.
		var portals = new Dictionary<(HexCoordinate, Guid), TunnelPortalInfo>();

		foreach (KeyValuePair<HexCoordinate, List<MapEdge>> pair in lookup)
		{
			foreach (MapEdge edge in pair.Value)
			{
				// The lookup lists each edge under both of its ends, so every edge is tried from
				// both sides. IsSurfaceTunnelBoundary then chooses which end gets the portal.
				HexCoordinate other = GetOtherCoordinate(edge, pair.Key);

				if (!IsSurfaceTunnelBoundary(world, edge, pair.Key, other))
				{
					continue;
				}

				TunnelPortalInfo? portal =
					RenderPortal(
						world, edge,
						pair.Key, other,
						resolveCompanyColour);

				if (portal is not null)
				{
					// RenderPortal returns null when a hex is missing or the two centres coincide.
					// Such an end gets no portal and is not treated as a run boundary.
					portals[(pair.Key, edge.Id)] = portal;
				}
			}
		}

		RenderSurfaceTunnelJunctions(
			world, portals, edges, resolveCompanyColour);

		// For each edge in turn, the owner, then the builder, then the queued company is tried.
		// The first edge that has any of them decides the colour of every run in the component.
		Guid? companyId = edges
			.Select(edge =>
				edge.OwnerCompanyId ??
				edge.BuildingCompanyId ??
				edge.QueuedCompanyId)
			.FirstOrDefault(id => id is not null);

		// Falls back to grey when no company is found or the resolver returns null.
		Color tunnelColour =
			companyId.HasValue
				? resolveCompanyColour(companyId.Value) ??
				  new Color("#596064")
				: new Color("#596064");

		// Portal hexes are added as extra run boundaries, so a run always stops at a portal even
		// when that hex has exactly two tunnel edges.
		HashSet<HexCoordinate> boundaryCoordinates = portals.Keys
			.Select(key => key.Item1)
			.ToHashSet();

		foreach (TunnelRun run in SplitTunnelRuns(edges, boundaryCoordinates))
		{
			// The lookup needs the run's first or last edge, not only its end hex, because a
			// portal belongs to a specific edge at that hex.
			bool hasStartPortal = portals.TryGetValue(
				(run.Start, run.Edges[0].Id),
				out TunnelPortalInfo? startPortal);

			bool hasEndPortal = portals.TryGetValue(
				(run.End, run.Edges[^1].Id),
				out TunnelPortalInfo? endPortal);

			// A run end without a portal, such as a branch hex inside the mountain, gets an
			// endpoint at the hex centre. The hasStartPortal and hasEndPortal flags become the cap
			// flags, so dark end caps appear only at portal ends.
			startPortal ??= CreateTunnelJunctionEndpoint(
				run.Start,
				GetOtherCoordinate(run.Edges[0], run.Start));

			endPortal ??= CreateTunnelJunctionEndpoint(
				run.End,
				GetOtherCoordinate(run.Edges[^1], run.End));

			RenderTunnelInterior(
				run.Edges,
				startPortal,
				endPortal,
				tunnelColour,
				hasStartPortal,
				hasEndPortal);
		}

		return portals.Count;
	}

	/// <summary>
	/// For each portal hex, only double-track tunnel edges are kept, grouped by company. A company
	/// with two or more such edges there uses them as the junction. With one edge, it is joined by
	/// that company's double-track surface edges at the hex, and at least three edges are needed.
	/// Each chosen pair gets junction paths from TrackRenderer, drawn as lane-centred double track
	/// with glow.
	/// </summary>
	private void RenderSurfaceTunnelJunctions(
		World.World world,
		IReadOnlyDictionary<(HexCoordinate, Guid), TunnelPortalInfo> portals,
		IReadOnlyList<MapEdge> tunnelEdges,
		Func<Guid, Color?> resolveCompanyColour)
	{
		Dictionary<Guid, MapEdge> edgeById = tunnelEdges.ToDictionary(edge => edge.Id);

		foreach (IGrouping<HexCoordinate, (HexCoordinate, Guid)> coordinateGroup
			in portals.Keys.GroupBy(key => key.Item1))
		{
			// The dictionary lookup cannot fail, because portal keys are only made from edges of
			// this same component.
			IEnumerable<MapEdge> tunnelJunctionEdges = coordinateGroup
				.Select(key => edgeById[key.Item2])
				.ToList()
				.Where(edge => edge.HasDoubleTrack ||
					edge.TargetTrackCapacity == TrackCapacity.Double);

			// The group key can be null. In that case the surface filter below matches edges where
			// any of the three company fields is null.
			var tunnelGroups = tunnelJunctionEdges.GroupBy(edge =>
				edge.OwnerCompanyId ??
				edge.BuildingCompanyId ??
				edge.QueuedCompanyId);

			foreach (IGrouping<Guid?, MapEdge> companyTunnelGroup in tunnelGroups)
			{
				Guid? companyId = companyTunnelGroup.Key;
				var claimedEdges = companyTunnelGroup.ToList();

				var connectedSegments = world.Edges
					.Where(edge =>
						edge.TrackStructure != TrackStructureType.Tunnel &&
						(edge.A == coordinateGroup.Key || edge.B == coordinateGroup.Key) &&
						(edge.HasDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double) &&
						(edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued) &&
						(edge.OwnerCompanyId == companyId ||
							edge.BuildingCompanyId == companyId ||
							edge.QueuedCompanyId == companyId))
					.ToList();

				// Surface edges are only added when the company has fewer than two tunnel edges at
				// this hex. DistinctBy keeps any edge from being counted twice.
				List<MapEdge> junctionEdges = claimedEdges.Count >= 2
					? claimedEdges
					: claimedEdges
						.Concat(connectedSegments)
						.DistinctBy(edge => edge.Id)
						.ToList();

				// Example: one tunnel edge plus one surface edge gives 2 edges and is skipped. One
				// tunnel edge plus two surface edges gives 3 and is rendered.
				if (claimedEdges.Count < 2 && junctionEdges.Count < 3)
				{
					continue;
				}

				Color colour = companyId is Guid realCompanyId
					? resolveCompanyColour(realCompanyId) ?? new Color("#777777")
					: new Color("#777777");

				foreach ((MapEdge first, MapEdge second) in GetTunnelJunctionPairs(
					coordinateGroup.Key,
					junctionEdges))
				{
					IReadOnlyList<SmoothedTrackPath> paths = TrackRenderer.BuildJunctionConnections(
						coordinateGroup.Key,
						first,
						second);

					foreach (SmoothedTrackPath junctionPath in paths)
					{
						// The junction samples are resampled onto terrain heights, so the junction
						// track follows the ground.
						List<TrackSample> junctionSamples = TrackSampleBuilder.Build(
							junctionPath,
							ApproachSampleSpacing,
							_terrainHeightSampler);

						AddApproachTrack(junctionSamples, doubleTrack: true, samplesAreLaneCentred: true);
						AddApproachGlow(junctionSamples, colour,
							doubleTrack: true, samplesAreLaneCentred: true,
							alpha: ApproachGlowAlpha, intensity: ApproachGlowIntensity,
							endWidth: 0.16f);
					}
				}
			}
		}
	}

	/// <summary>
	/// With three edges or fewer, every pair is returned: 3 edges give 3 pairs and 2 edges give 1.
	/// With more, pairs are taken greedily from the lowest dot product of the away directions, so
	/// straight-through pairs come first and each edge is used once. An edge left over is then
	/// joined to its most opposite partner, even if that partner is already paired.
	/// </summary>
	private static IReadOnlyList<(MapEdge, MapEdge)> GetTunnelJunctionPairs(
		HexCoordinate coordinate,
		IReadOnlyList<MapEdge> edges)
	{
		// With three or fewer edges every pairing is connected directly.
		if (edges.Count <= 3)
		{
			var directPairs = new List<(MapEdge, MapEdge)>();

			for (int i = 0; i < edges.Count - 1; i++)
			{
				for (int j = i + 1; j < edges.Count; j++)
				{
					directPairs.Add((edges[i], edges[j]));
				}
			}

			return directPairs;
		}

		var candidates = new List<(MapEdge First, MapEdge Second, float Score)>();

		for (int i = 0; i < edges.Count - 1; i++)
		{
			for (int j = i + 1; j < edges.Count; j++)
			{
				Vector3 firstDirection = TrackTopologyBuilder.GetDirectionAwayFromNode(
					coordinate,
					edges[i]);

				Vector3 secondDirection = TrackTopologyBuilder.GetDirectionAwayFromNode(
					coordinate,
					edges[j]);

				// The dot product is -1 for edges leaving in opposite directions, which is a
				// straight line through the hex, and +1 for edges leaving the same way.
				float score = firstDirection.Dot(secondDirection);
				candidates.Add((edges[i], edges[j], score));
			}
		}

		var used = new HashSet<Guid>();
		var result = new List<(MapEdge, MapEdge)>();

		foreach ((MapEdge first, MapEdge second, _) in candidates.OrderBy(candidate => candidate.Score))
		{
			if (used.Contains(first.Id) || used.Contains(second.Id))
			{
				continue;
			}

			used.Add(first.Id);
			used.Add(second.Id);
			result.Add((first, second));
		}

		// At most one edge can stay unused. Any two unused edges form a candidate pair, and the
		// greedy pass would have taken it.
		foreach (MapEdge unpairedEdge in edges.Where(edge => !used.Contains(edge.Id)))
		{
			(MapEdge First, MapEdge Second, float Score) best = candidates
				.Where(candidate =>
					candidate.First.Id == unpairedEdge.Id ||
					candidate.Second.Id == unpairedEdge.Id)
				.OrderBy(candidate => candidate.Score)
				.First();

			result.Add((
				unpairedEdge,
				best.First.Id == unpairedEdge.Id ? best.Second : best.First));
		}

		return result;
	}

	/// <summary>
	/// Called from both ends of each tunnel edge, and returns true for at most one of them. A
	/// non-pass edge is a boundary only at a present non-mountain end whose other end is a present
	/// mountain hex. Two mountain ends, two surface ends or a missing hex give false.
	/// </summary>
	private static bool IsSurfaceTunnelBoundary(
		World.World world,
		MapEdge edge,
		HexCoordinate coordinate,
		HexCoordinate otherCoordinate)
	{
		// Explicit portal segments always mark the boundary, but on one side only: the surface end
		// when just one end is tunnel terrain, otherwise end A.
		if (edge.Type == EdgeType.MountainPass)
		{
			// Mountains is the only terrain treated as tunnel terrain. A hex missing from the map
			// counts as not mountain here.
			bool nearIsTunnel = world.Hexes.TryGetValue(coordinate, out Hex? near) && near.Terrain == TerrainType.Mountains;
			bool farIsTunnel = world.Hexes.TryGetValue(otherCoordinate, out Hex? far) && far.Terrain == TerrainType.Mountains;
			return nearIsTunnel == farIsTunnel ? coordinate.Equals(edge.A) : farIsTunnel;
		}

		// Otherwise the edge must cross from surface terrain into tunnel terrain.
		return world.Hexes.TryGetValue(coordinate, out Hex? from) &&
			world.Hexes.TryGetValue(otherCoordinate, out Hex? to) &&
			from.Terrain != TerrainType.Mountains &&
			to.Terrain == TerrainType.Mountains;
	}

	/// <summary>
	/// Builds an endpoint for a run end that has no portal. Portal and mouth are both at the hex
	/// centre, on terrain height, and the lead point is TunnelStraightLead toward the adjacent hex
	/// along the run.
	/// </summary>
	private TunnelPortalInfo CreateTunnelJunctionEndpoint(
		HexCoordinate coordinate,
		HexCoordinate adjacentCoordinate)
	{
		Vector3 portalPos = HexGeometry.Centre(coordinate);
		portalPos.Y = _terrainHeightSampler?.GetHeight(portalPos) ?? GroundHeight;

		// Think of this like asking which way the track continues away from the hex
		// and using that direction for local track rendering.
		Vector3 tunnelDirection =
			HexGeometry.Centre(adjacentCoordinate) - portalPos;

		tunnelDirection.Y = 0;
		// Coincident centres would normalise a zero vector, so Vector3.Forward is used in that
		// case.
		tunnelDirection = tunnelDirection.LengthSquared() < 0.0001f
			? Vector3.Forward
			: tunnelDirection.Normalized();

		return new TunnelPortalInfo(
			coordinate,
			adjacentCoordinate,
			portalPos,
			portalPos,
			portalPos + tunnelDirection * TunnelStraightLead,
			tunnelDirection);
	}

	/// <summary>
	/// A cylinder of radius 0.25 and length 0.28 is turned 90 degrees about X to lie along local Z,
	/// then squashed to 0.55 height. It becomes a child of the given node, so it moves and is freed
	/// with the portal root.
	/// </summary>
	private void AddTunnelRoof(Node3D parent)
	{
		var roof = new MeshInstance3D
		{
			Name = "TunnelRoof",
			Mesh = new CylinderMesh
			{
				TopRadius = TunnelRoofWidth * 0.5f,
				BottomRadius = TunnelRoofWidth * 0.5f,
				Height = TunnelRoofDepth,
				RadialSegments = 10
			},
			Position = new Vector3(0, 0.42f, 0.14f),
			RotationDegrees = new Vector3(90, 0, 0),
			Scale = new Vector3(1, 0.55f, 1),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};

		roof.SetSurfaceOverrideMaterial(0, _darkStoneMaterial);
		parent.AddChild(roof);
	}

	/// <summary>
	/// Picks the surface hex and the tunnel hex and places a portal root between their centres,
	/// turned to face into the tunnel. It adds the frame and the approach track, plus a glow when a
	/// company is known. The returned info feeds RenderTunnelInterior. Returns null when a hex is
	/// missing or the centres coincide horizontally.
	/// </summary>
	private TunnelPortalInfo? RenderPortal(
		World.World world,
		MapEdge tunnelEdge,
		HexCoordinate endpointCoordinate,
		HexCoordinate otherCoordinate,
		Func<Guid, Color?> resolveCompanyColour)
	{
		if (!world.Hexes.TryGetValue(endpointCoordinate, out Hex? endpointHex) ||
			!world.Hexes.TryGetValue(otherCoordinate, out Hex? otherHex))
		{
			return null;
		}

		// For a mountain pass, the caller's end is already the surface end chosen by
		// IsSurfaceTunnelBoundary. Otherwise the non-mountain end facing a mountain hex is the
		// outside.
		HexCoordinate outsideCoordinate =
			tunnelEdge.Type == EdgeType.MountainPass
				? endpointCoordinate
				: endpointHex.Terrain != TerrainType.Mountains &&
				  otherHex.Terrain == TerrainType.Mountains
					? endpointCoordinate
					: otherCoordinate;

		HexCoordinate insideCoordinate =
			outsideCoordinate.Equals(endpointCoordinate)
				? otherCoordinate
				: endpointCoordinate;

		Vector3 outsideCentre = HexGeometry.Centre(outsideCoordinate);
		Vector3 insideCentre = HexGeometry.Centre(insideCoordinate);
		Vector3 direction = insideCentre - outsideCentre;
		direction.Y = 0;

		if (direction.LengthSquared() < 0.0001f)
		{
			return null;
		}

		direction = direction.Normalized();

		// Example with centres at x = 0 and x = 1: the midpoint is 0.5. A pass portal moves back
		// toward the outside hex, to 0.12, while other portals move into the mountain, to 0.6.
		Vector3 boundaryPosition =
			(outsideCentre + insideCentre) * 0.5f;

		boundaryPosition += tunnelEdge.Type == EdgeType.MountainPass
			? -direction * 0.38f
			: direction * PortalMountainInset;

		Vector3 portalPosition = boundaryPosition;
		portalPosition.Y = _terrainHeightSampler?.GetHeight(portalPosition) ?? GroundHeight;

		// GetYaw turns local +Z to the direction into the tunnel. The frame boxes, built around
		// local Z = 0, then face along the track.
		var portalRoot = new Node3D
		{
			Name = $"TunnelPortal_{outsideCoordinate.Q}_{outsideCoordinate.R}",
			Position = portalPosition,
			Rotation = new Vector3(0, GetYaw(direction), 0)
		};

		AddChild(portalRoot);
		_tunnelRoots.Add(portalRoot);

		bool isDoubleApproach = tunnelEdge.HasDoubleTrack ||
			tunnelEdge.TargetTrackCapacity == TrackCapacity.Double;
		if (isDoubleApproach)
		{
			AddDoublePortalFrame(portalRoot);
		}
		else
		{
			AddPortalFrame(portalRoot);
		}

		// The tunnel edge's owner is tried first, then the owner of a surface edge at the outside
		// hex. The tunnel edge's builder and queued company are not used here.
		Guid? companyId = tunnelEdge.OwnerCompanyId ??
			FindApproachCompanyId(world, outsideCoordinate);

		// This counts double-track tunnel edges at the outside hex for this company, including
		// queued and unfinished ones. At two or more, the approach is a short straight spur, and
		// the curved links between edges come from RenderSurfaceTunnelJunctions.
		bool isJunctionApproach = isDoubleApproach &&
			world.Edges.Count(edge =>
				edge.TrackStructure == TrackStructureType.Tunnel &&
				(edge.HasDoubleTrack ||
					edge.TargetTrackCapacity == TrackCapacity.Double) &&
				(edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued) &&
				(edge.A == outsideCoordinate || edge.B == outsideCoordinate) &&
				(edge.OwnerCompanyId ??
					edge.BuildingCompanyId ??
					edge.QueuedCompanyId) == companyId) >= 2;

		if (companyId is Guid realCompanyId)
		{
			Color colour = resolveCompanyColour(realCompanyId)
				?? new Color("#777777");

			// Double track gives two lane-offset sample lists and single track a list of one, so
			// one loop draws both cases.
			var laneSamplesList = isDoubleApproach
				? (isJunctionApproach
					? BuildDoubleJunctionApproachLaneSamples(outsideCoordinate, portalPosition, direction, _terrainHeightSampler)
					: BuildDoubleApproachLaneSamples(
						world,
						outsideCoordinate,
						portalPosition,
						direction,
						_terrainHeightSampler,
						companyId))
				: [BuildSingleApproachSamples(
					world, outsideCoordinate, portalPosition,
					direction, _terrainHeightSampler, companyId)];

			foreach (List<TrackSample> approachSamples in laneSamplesList)
			{
				// For double track the samples are already lane-centred, so AddApproachTrack must
				// not offset them a second time.
				AddApproachTrack(approachSamples, isDoubleApproach, isDoubleApproach);
				AddApproachGlow(
					approachSamples,
					colour,
					isDoubleApproach,
					samplesAreLaneCentred: isDoubleApproach,
					alpha: ApproachGlowAlpha,
					intensity: ApproachGlowIntensity,
					endWidth: isDoubleApproach ? 0.16f : ApproachSleeperSpacing);
			}
		}
		else
		{
			// Without a company there is no glow. Double track uses the centre path here, and
			// AddApproachTrack offsets both lanes itself.
			List<TrackSample> approachSamples =
				isDoubleApproach
					? BuildApproachSamples(
						world,
						outsideCoordinate,
						portalPosition,
						direction,
						_terrainHeightSampler,
						companyId)
					: BuildSingleApproachSamples(
						world,
						outsideCoordinate,
						portalPosition,
						direction,
						_terrainHeightSampler,
						companyId);

			AddApproachTrack(
				approachSamples,
				isDoubleApproach);
		}

		// The mouth is 0.035 and the lead 0.3 into the tunnel. Both keep the portal's height, so
		// the interior starts level with the portal.
		Vector3 mouthPosition =
			portalPosition +
			direction * 0.035f;

		mouthPosition.Y = portalPosition.Y;

		Vector3 leadPosition =
			portalPosition +
			direction * TunnelStraightLead;

		leadPosition.Y = portalPosition.Y;

		return new TunnelPortalInfo(
			outsideCoordinate,
			insideCoordinate,
			portalPosition,
			mouthPosition,
			leadPosition,
			direction);
	}

	/// <summary>
	/// Draws a curve from the incoming surface edge, through the outside hex centre, to the portal.
	/// The incoming edge is searched among the company's edges first, then among any company's.
	/// With no incoming edge, or a zero incoming direction, the result is a straight line from the
	/// hex centre to the portal.
	/// </summary>
	private static List<TrackSample> BuildSingleApproachSamples(
		World.World world,
		HexCoordinate outsideCoordinate,
		Vector3 portalPosition,
		Vector3 tunnelDirection,
		TerrainHeightSampler? terrainHeightSampler,
		Guid? companyId)
	{
		Vector3 pivot = HexGeometry.Centre(outsideCoordinate);
		pivot.Y = terrainHeightSampler?.GetTrackHeight(pivot) ?? GroundHeight;

		MapEdge? incomingEdge = FindIncomingSurfaceEdge(
			world,
			outsideCoordinate,
			tunnelDirection,
			companyId)
			?? FindIncomingSurfaceEdge(world, outsideCoordinate, tunnelDirection);

		if (incomingEdge is null)
		{
			return SamplePolyline([pivot, portalPosition], ApproachSampleSpacing);
		}

		HexCoordinate incomingCoordinate = incomingEdge.A == outsideCoordinate
			? incomingEdge.B
			: incomingEdge.A;

		Vector3 incomingCentre = HexGeometry.Centre(incomingCoordinate);
		Vector3 incomingDirection = pivot - incomingCentre;
		incomingDirection.Y = 0;

		if (incomingDirection.LengthSquared() < 0.0001f)
		{
			return SamplePolyline([pivot, portalPosition], ApproachSampleSpacing);
		}

		incomingDirection = incomingDirection.Normalized();

		// Example with the pivot at the origin and track arriving along +X: the curve starts at x
		// = -0.34 and ends 0.26 along the tunnel direction, then runs straight to the portal.
		Vector3 incomingDeparture = pivot - incomingDirection * 0.34f;
		incomingDeparture.Y = terrainHeightSampler?.GetTrackHeight(incomingDeparture) ?? GroundHeight;

		Vector3 tunnelArrival = pivot + tunnelDirection * 0.26f;
		tunnelArrival.Y = terrainHeightSampler?.GetTrackHeight(tunnelArrival) ?? GroundHeight;

		var portalPoints = new List<Vector3>(12)
		{
			incomingDeparture
		};

		// Starting at i = 1 avoids a second copy of the start point. At i = 10 the curve reaches
		// tunnelArrival, which gives 12 points with the portal.
		for (int i = 1; i <= ApproachCurveSegments; i++)
		{
			portalPoints.Add(QuadraticBezier(
				incomingDeparture,
				pivot,
				tunnelArrival,
				i / (float)ApproachCurveSegments));
		}

		portalPoints.Add(portalPosition);

		return SamplePolyline(portalPoints, ApproachSampleSpacing);
	}

	/// <summary>
	/// Builds the centre approach once, then shifts copies by ±0.28 along each sample's sideways
	/// vector. Direction and sideways stay unchanged, so the two lanes run parallel without being
	/// resampled.
	/// </summary>
	private static IReadOnlyList<List<TrackSample>> BuildDoubleApproachLaneSamples(
		World.World world,
		HexCoordinate outsideCoordinate,
		Vector3 portalPosition,
		Vector3 tunnelDirection,
		TerrainHeightSampler? terrainHeightSampler,
		Guid? companyId)
	{
		// Build the centre approach path once, then offset it onto the left and
		// right lanes.
		List<TrackSample> centreSamples = BuildApproachSamples(
			world,
			outsideCoordinate,
			portalPosition,
			tunnelDirection,
			terrainHeightSampler,
			companyId);

		var lanes = new List<List<TrackSample>>(2);

		foreach (float side in new[] { -1f, 1f })
		{
			float offset = DoubleApproachLaneOffset * side;

			lanes.Add(centreSamples
				.Select(sample =>
				{
					TrackSample offsetSample = sample;

					offsetSample = offsetSample with { Position =
						sample.Position +
						sample.Sideways * offset };

					return offsetSample;
				})
				.ToList());
		}

		return lanes;
	}

	/// <summary>
	/// The spur runs straight from ApproachSleeperWidth (0.46) past the hex centre toward the
	/// tunnel, up to the portal. Its two lanes are offset by ±0.28 as in the plain double approach.
	/// </summary>
	private static IReadOnlyList<List<TrackSample>> BuildDoubleJunctionApproachLaneSamples(
		HexCoordinate outsideCoordinate,
		Vector3 portalPosition,
		Vector3 tunnelDirection,
		TerrainHeightSampler? terrainHeightSampler)
	{
		// A junction approach is a short straight spur along the tunnel axis
		// into the portal mouth.
		Vector3 pivot = HexGeometry.Centre(outsideCoordinate);
		pivot.Y = terrainHeightSampler?.GetTrackHeight(pivot) ?? GroundHeight;

		Vector3 tunnelArrival = pivot + tunnelDirection * ApproachSleeperWidth;
		tunnelArrival.Y = terrainHeightSampler?.GetTrackHeight(tunnelArrival) ?? GroundHeight;

		List<TrackSample> centreSamples = SamplePolyline(
			[tunnelArrival, portalPosition],
			ApproachSampleSpacing);

		var lanes = new List<List<TrackSample>>(2);

		foreach (float side in new[] { -1f, 1f })
		{
			float offset = DoubleApproachLaneOffset * side;

			lanes.Add(centreSamples
				.Select(sample =>
				{
					TrackSample offsetSample = sample;
					offsetSample = offsetSample with { Position =
						sample.Position +
						sample.Sideways * offset };
					return offsetSample;
				})
				.ToList());
		}

		return lanes;
	}

	/// <summary>
	/// Builds the centre line of a double approach. A quadratic Bézier starts BoreLength (0.34)
	/// back along the incoming edge, uses the hex centre as its control point and ends at the
	/// portal. It is then handed to TrackSampleBuilder as a smoothed path. Only the company's edges
	/// are searched, with no fallback to other companies.
	/// </summary>
	private static List<TrackSample> BuildApproachSamples(
		World.World world,
		HexCoordinate outsideCoordinate,
		Vector3 portalPosition,
		Vector3 tunnelDirection,
		TerrainHeightSampler? terrainHeightSampler,
		Guid? companyId)
	{
		Vector3 pivot = HexGeometry.Centre(outsideCoordinate);
		pivot.Y = terrainHeightSampler?.GetHeight(pivot) ?? GroundHeight;

		MapEdge? incomingEdge = FindIncomingSurfaceEdge(
			world,
			outsideCoordinate,
			tunnelDirection,
			companyId);

		if (incomingEdge is null)
		{
			return SamplePolyline([pivot, portalPosition], ApproachSampleSpacing);
		}

		HexCoordinate incomingCoordinate = incomingEdge.A == outsideCoordinate
			? incomingEdge.B
			: incomingEdge.A;

		Vector3 incomingPosition = HexGeometry.Centre(incomingCoordinate);
		incomingPosition.Y = terrainHeightSampler?.GetTrackHeight(incomingPosition) ?? GroundHeight;

		var path = new TrackPath
		{
			Coordinates = new[] { incomingCoordinate, outsideCoordinate },
			Points = new[] { incomingPosition, pivot, portalPosition },
			Edges = new[] { incomingEdge },
			IsClosed = false
		};

		Vector3 incomingDirection = pivot - incomingPosition;
		incomingDirection.Y = 0;
		incomingDirection = incomingDirection.Normalized();

		Vector3 incomingDeparture = pivot - incomingDirection * BoreLength;
		incomingDeparture.Y = terrainHeightSampler?.GetTrackHeight(incomingDeparture) ?? GroundHeight;

		var approachPoints = new List<Vector3>(11);

		// Starting at 0 gives 11 points: the first is the departure point and the last is exactly
		// the portal position.
		for (int i = 0; i <= ApproachCurveSegments; i++)
		{
			float t = i / (float)ApproachCurveSegments;
			float inverse = 1f - t;

			approachPoints.Add(
				inverse * inverse * incomingDeparture +
				2f * inverse * t * pivot +
				t * t * portalPosition);
		}

		var smoothedPath = new SmoothedTrackPath
		{
			SourcePath = path,
			Points = approachPoints,
			Edges = path.Edges
		};

		return TrackSampleBuilder.Build(
			smoothedPath,
			ApproachSampleSpacing,
			terrainHeightSampler);
	}

	/// <summary>
	/// Returns the unit horizontal direction from the chosen incoming neighbour into this hex.
	/// Returns zero when there is no incoming edge or the centres coincide. Edges of every company
	/// are considered.
	/// </summary>
	private static Vector3 FindIncomingSurfaceDirection(
		World.World world,
		HexCoordinate coordinate,
		Vector3 tunnelDirection)
	{
		Vector3 centre = HexGeometry.Centre(coordinate);

		MapEdge? incomingEdge = FindIncomingSurfaceEdge(
			world,
			coordinate,
			tunnelDirection);

		if (incomingEdge is null)
		{
			return Vector3.Zero;
		}

		HexCoordinate other = incomingEdge.A.Equals(coordinate)
			? incomingEdge.B
			: incomingEdge.A;

		Vector3 direction = centre - HexGeometry.Centre(other);
		direction.Y = 0;

		return direction.LengthSquared() <= 0.0001f
			? Vector3.Zero
			: direction.Normalized();
	}

	/// <summary>
	/// Among edges at the hex that are not tunnels and carry track, construction or a queue entry,
	/// optionally filtered by company in any of the three fields, returns the one whose line into
	/// the hex best continues the tunnel direction. Returns null when none qualify.
	/// </summary>
	private static MapEdge? FindIncomingSurfaceEdge(
		World.World world,
		HexCoordinate coordinate,
		Vector3 tunnelDirection,
		Guid? companyId = null)
	{
		Vector3 centre = HexGeometry.Centre(coordinate);

		// Prefer the surface edge whose approach lines up best with the tunnel
		// direction.
		return world.Edges
			.Where(edge =>
				(edge.A.Equals(coordinate) || edge.B.Equals(coordinate)) &&
				edge.TrackStructure != TrackStructureType.Tunnel &&
				(edge.HasTrack || edge.IsUnderConstruction || edge.IsQueued) &&
				(companyId is null ||
					edge.OwnerCompanyId == companyId ||
					edge.BuildingCompanyId == companyId ||
					edge.QueuedCompanyId == companyId))
			.OrderByDescending(edge =>
			{
				HexCoordinate other = edge.A.Equals(coordinate)
					? edge.B
					: edge.A;

				// The direction points from the neighbour into the hex. A straight line through
				// the hex into the tunnel therefore scores 1, and a degenerate edge scores -1, the
				// lowest possible.
				Vector3 direction = centre - HexGeometry.Centre(other);
				direction.Y = 0;

				if (direction.LengthSquared() <= 0.0001f)
				{
					return -1f;
				}

				return direction.Normalized().Dot(tunnelDirection);
			})
			.FirstOrDefault();
	}

	/// <summary>
	/// Returns the first non-null owner among surface edges at the hex, in world edge order, or
	/// null if there is none.
	/// </summary>
	private static Guid? FindApproachCompanyId(
		World.World world,
		HexCoordinate coordinate)
	{
		return world.Edges
			.Where(edge => edge.A.Equals(coordinate) || edge.B.Equals(coordinate))
			.Where(edge => edge.TrackStructure != TrackStructureType.Tunnel)
			.Select(edge => edge.OwnerCompanyId)
			.FirstOrDefault(id => id is not null);
	}

	/// <summary>
	/// Each segment gets ceil(length / spacing) evenly spaced samples, including its start and
	/// excluding its end, and the final point is appended at the end. Example: a segment of length
	/// 0.25 at spacing 0.09 gives 3 samples, at 0, 1/3 and 2/3. Height is interpolated linearly.
	/// Direction is horizontal, and a segment shorter than 0.0001 horizontally is skipped. Fewer
	/// than two points gives an empty list.
	/// </summary>
	private static List<TrackSample> SamplePolyline(
		IReadOnlyList<Vector3> points,
		float spacing)
	{
		var samples = new List<TrackSample>();

		if (points.Count < 2)
		{
			return samples;
		}

		for (int i = 0; i < points.Count - 1; i++)
		{
			Vector3 from = points[i];
			Vector3 to = points[i + 1];

			Vector3 direction = to - from;
			direction.Y = 0;
			float length = direction.Length();

			if (length < 0.0001f)
			{
				continue;
			}

			direction /= length;

			// The sideways vector is the horizontal direction turned 90 degrees about Y. Lanes,
			// rails and arch points are all offset along it.
			var sideways = new Vector3(-direction.Z, 0, direction.X);
			int steps = Mathf.Max(1, Mathf.CeilToInt(length / spacing));

			for (int step = 0; step < steps; step++)
			{
				float amount = step / (float)steps;

				Vector3 position =
					from.Lerp(to, amount);

				samples.Add(new TrackSample(
					position,
					direction,
					sideways,
					0));
			}
		}

		// The end point is only added when the last segment has horizontal length, because its
		// direction comes from that segment.
		Vector3 penultimate = points[^2];
		Vector3 final = points[^1];
		Vector3 finalDirection = final - penultimate;
		finalDirection.Y = 0;

		if (finalDirection.LengthSquared() > 0.0001f)
		{
			finalDirection = finalDirection.Normalized();

			samples.Add(new TrackSample(
				final,
				finalDirection,
				new Vector3(-finalDirection.Z, 0, finalDirection.X),
				0));
		}

		return samples;
	}

	/// <summary>
	/// Standard quadratic Bézier: amount 0 gives start and 1 gives end, and the control point pulls
	/// the curve without being reached. At 0.5 the result is 0.25 start + 0.5 control + 0.25 end.
	/// </summary>
	private static Vector3 QuadraticBezier(
		Vector3 start,
		Vector3 control,
		Vector3 end,
		float amount)
	{
		float inverse = 1f - amount;

		return
			inverse * inverse * start +
			2f * inverse * amount * control +
			amount * amount * end;
	}

	/// <summary>
	/// Pillars are 0.42 + 0.10 = 0.52 tall and centred at ±(0.19 + 0.05) = ±0.24, which leaves a
	/// 0.38 opening. The lintel, centred at height 0.47, is PortalWidth 0.58 wide, exactly the
	/// outer width of the two pillars.
	/// </summary>
	private void AddPortalFrame(Node3D parent)
	{
		const float openingWidth = 0.38f;
		const float openingHeight = 0.42f;

		float pillarHeight =
			openingHeight + LintelHeight;

		float pillarOffset =
			openingWidth * 0.5f + PillarWidth * 0.5f;

		AddBox(
			parent,
			"LeftPortalPillar",
			new Vector3(
				-pillarOffset,
				pillarHeight * 0.5f,
				0),
			new Vector3(
				PillarWidth,
				pillarHeight,
				0.12f),
			_stoneMaterial);

		AddBox(
			parent,
			"RightPortalPillar",
			new Vector3(
				pillarOffset,
				pillarHeight * 0.5f,
				0),
			new Vector3(
				PillarWidth,
				pillarHeight,
				0.12f),
			_stoneMaterial);

		AddBox(
			parent,
			"PortalLintel",
			new Vector3(
				0,
				openingHeight + LintelHeight * 0.5f,
				0),
			new Vector3(
				PortalWidth, LintelHeight, PortalDepth),
			_darkStoneMaterial);
	}

	/// <summary>
	/// Adds one compact frame per lane, at the same ±0.28 offset used by the lane samples and
	/// bores, so each frame lines up with its track.
	/// </summary>
	private void AddDoublePortalFrame(Node3D parent)
	{
		AddCompactPortalFrame(parent, "Left", -DoubleApproachLaneOffset);
		AddCompactPortalFrame(parent, "Right", DoubleApproachLaneOffset);
	}

	/// <summary>
	/// Pillars sit at ±(0.16 + 0.04) = ±0.20 from the frame centre, and the lintel is 0.32 + 0.16 =
	/// 0.48 wide. For the left frame at -0.28, the pillars land at -0.48 and -0.08.
	/// </summary>
	private void AddCompactPortalFrame(Node3D parent, string name, float centreOffset)
	{
		const float openingHeight = 0.42f;
		const float compactPillarWidth = 0.08f;

		float pillarHeight = openingHeight + LintelHeight;
		float pillarOffset = OpeningWidth * 0.5f
			+ compactPillarWidth * 0.5f;

		foreach ((string sideName, float localOffset) in new[]
		{
			("Left", -pillarOffset),
			("Right", pillarOffset)
		})
		{
			AddBox(parent, name + sideName + "PortalPillar",
				new Vector3(centreOffset + localOffset, pillarHeight * 0.5f, 0),
				new Vector3(compactPillarWidth, pillarHeight, 0.12f),
				_stoneMaterial);
		}

		AddBox(parent, name + "PortalLintel",
			new Vector3(centreOffset, openingHeight + LintelHeight * 0.5f, 0),
			new Vector3(OpeningWidth + compactPillarWidth * 2f, LintelHeight, PortalDepth),
			_darkStoneMaterial);
	}

	/// <summary>
	/// A dark box of the bore's length is placed half its length into the tunnel, along local +Z,
	/// so it begins at the portal plane and sits on the ground.
	/// </summary>
	private void AddShortBore(Node3D parent)
	{
		const float boreWidth = 0.2944f;
		const float boreHeight = 0.16f;

		AddBox(
			parent,
			"TunnelBore",
			new Vector3(
				0,
				boreHeight * 0.5f,
				BoreLength * 0.5f),
			new Vector3(
				boreWidth,
				boreHeight,
				BoreLength),
			_openingMaterial);
	}

	/// <summary>
	/// Draws one continuous rail ribbon per rail and places sleepers along the samples. Double
	/// track on centre samples gets two lanes at ±0.28. Lane-centred or single track gets one lane
	/// at 0. Fewer than two samples draws nothing.
	/// </summary>
	private void AddApproachTrack(
		IReadOnlyList<TrackSample> samples,
		bool doubleTrack,
		bool samplesAreLaneCentred = false)
	{
		if (samples.Count < 2)
		{
			return;
		}

		float[] laneOffsets = doubleTrack && !samplesAreLaneCentred
			? [-DoubleApproachLaneOffset, DoubleApproachLaneOffset]
			: [0];

		// Each rail is a continuous ribbon that follows the sampled path.
		foreach (float laneOffset in laneOffsets)
		{
			AddApproachRailRibbon(
				samples,
				laneOffset - ApproachRailGauge * (doubleTrack ? 0.41f : 0.5f));

			AddApproachRailRibbon(
				samples,
				laneOffset + ApproachRailGauge * (doubleTrack ? 0.41f : 0.5f));
		}

		// A sleeper is always placed at the first sample. The distance count resets at each
		// sleeper, so gaps are at least 0.22 along the path. At the 0.09 approach spacing, a
		// sleeper falls on every third sample, 0.27 apart.
		float distanceUntilSleeper = 0f;

		for (int i = 0; i < samples.Count; i++)
		{
			if (i > 0)
			{
				distanceUntilSleeper += samples[i - 1]
					.Position
					.DistanceTo(samples[i].Position);
			}

			if (i != 0 && distanceUntilSleeper < ApproachSleeperSpacing)
			{
				continue;
			}

			distanceUntilSleeper = 0f;
			TrackSample sample = samples[i];

			foreach (float laneOffset in laneOffsets)
			{
				// The box is 0.46 wide on single track and 0.82 × 0.46 ≈ 0.377 on double track,
				// and sits 0.022 above the sample. The yaw puts its local Z, the thin side, along
				// the track.
				var sleeper = new MeshInstance3D
				{
					Name = "TunnelApproachSleeper",
					Mesh = new BoxMesh
					{
						Size = new Vector3(
							ApproachSleeperWidth *
							(doubleTrack ? 0.82f : 1.0f),
							ApproachSleeperHeight,
							ApproachSleeperLength)
					},
					Position = new Vector3(
						sample.Position.X +
						sample.Sideways.X * laneOffset,
						sample.Position.Y + (ApproachSleeperY - GroundHeight),
						sample.Position.Z +
						sample.Sideways.Z * laneOffset),
					Rotation = new Vector3(
						0,
						GetYaw(sample.Direction),
						0),
					CastShadow =
						GeometryInstance3D.ShadowCastingSetting.On
				};

				sleeper.SetSurfaceOverrideMaterial(0, _sleeperMaterial);
				AddChild(sleeper);
				_tunnelRoots.Add(sleeper);
			}
		}
	}

	/// <summary>
	/// Builds one mesh per rail, with a top face and two side faces for every segment. The top sits
	/// 0.064 above the samples and the sides drop 0.042. Segments shorter than 0.001 are skipped,
	/// and no node is added when every segment was skipped.
	/// </summary>
	private void AddApproachRailRibbon(
		IReadOnlyList<TrackSample> samples,
		float gaugeOffset)
	{
		var surfaceTool = new SurfaceTool();
		surfaceTool.Begin(Mesh.PrimitiveType.Triangles);

		int addedSegments = 0;
		const float halfRailWidth = 0.030f;
		float railBottomDepth = ApproachRailHeight;

		for (int i = 0; i < samples.Count - 1; i++)
		{
			TrackSample a = samples[i];
			TrackSample b = samples[i + 1];

			Vector3 aPosition =
				a.Position +
				a.Sideways * gaugeOffset;

			Vector3 bPosition =
				b.Position +
				b.Sideways * gaugeOffset;

			aPosition.Y += ApproachRailY - GroundHeight;
			bPosition.Y += ApproachRailY - GroundHeight;

			if (aPosition.DistanceSquaredTo(bPosition) < 0.000001f)
			{
				continue;
			}

			// Left and right are 0.03 either side of the rail centre along sideways, which gives a
			// rail 0.06 wide to match ApproachRailWidth.
			Vector3 aTopLeft =
				aPosition + a.Sideways * halfRailWidth;
			Vector3 aTopRight =
				aPosition - a.Sideways * halfRailWidth;
			Vector3 bTopLeft =
				bPosition + b.Sideways * halfRailWidth;
			Vector3 bTopRight =
				bPosition - b.Sideways * halfRailWidth;

			Vector3 railDown =
				Vector3.Down * railBottomDepth;

			AddApproachQuad(
				surfaceTool,
				aTopLeft,
				bTopLeft,
				bTopRight,
				aTopRight,
				Vector3.Up);

			AddApproachQuad(
				surfaceTool,
				aTopLeft + railDown,
				bTopLeft + railDown,
				bTopLeft,
				aTopLeft,
				a.Sideways);

			AddApproachQuad(
				surfaceTool,
				aTopRight,
				bTopRight,
				bTopRight + railDown,
				aTopRight + railDown,
				-a.Sideways);

			addedSegments++;
		}

		if (addedSegments == 0)
		{
			return;
		}

		var railMesh = new MeshInstance3D
		{
			Name = "ContinuousTunnelApproachRail",
			Mesh = surfaceTool.Commit(),
			CastShadow =
				GeometryInstance3D.ShadowCastingSetting.On
		};

		railMesh.SetSurfaceOverrideMaterial(0, _railMaterial);

		AddChild(railMesh);
		_tunnelRoots.Add(railMesh);
	}

	/// <summary>
	/// The quad a-b-c-d is emitted as triangles a-c-b and a-d-c, with one flat normal, so every
	/// face keeps the same winding.
	/// </summary>
	private static void AddApproachQuad(
		SurfaceTool surfaceTool,
		Vector3 a,
		Vector3 b,
		Vector3 c,
		Vector3 d,
		Vector3 normal)
	{
		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(a);
		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(c);
		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(b);

		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(a);
		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(d);
		surfaceTool.SetNormal(normal);
		surfaceTool.AddVertex(c);
	}

	// ===== Tunnel approach glow ====================================================

	// The glow is a flat, upward-facing ribbon laid over the approach track, drawn
	// with an unshaded transparent material whose width can taper along the path.
	private const float ApproachGlowWidth = 0.26f;
	/// <summary>
	/// The glow sits 0.04 above the samples: over the sleeper tops at 0.036 and below the rail tops
	/// at 0.064.
	/// </summary>
	private const float ApproachGlowY = 0.16f;
	private const float ApproachGlowAlpha = 0.45f;
	private const float ApproachGlowIntensity = 1.6f;

	private const float ApproachCornerDistance = 0.26f;
	/// <summary>
	/// Number of steps along each approach Bézier. BuildApproachSamples' list capacity of 11 and
	/// BuildSingleApproachSamples' 12 both match it.
	/// </summary>
	private const int ApproachCurveSegments = 10;
	private const float ApproachSampleSpacing = 0.09f;
	/// <summary>
	/// The same offset is used for approach lanes, compact portal frames and interior bores, so all
	/// of them line up.
	/// </summary>
	private const float DoubleApproachLaneOffset = 0.28f;

	/// <summary>
	/// Chaikin corner cutting: each segment is replaced by its 1/4 and 3/4 points, and the first
	/// and last points are kept. One pass turns n points into 2n, so 3 points become 6, then 12. It
	/// stops early when fewer than 3 points remain.
	/// </summary>
	private static List<Vector3> SmoothOpenPolyline(IReadOnlyList<Vector3> input, int iterations)
	{
		List<Vector3> points = input.ToList();

		for (int pass = 0; pass < iterations; pass++)
		{
			if (points.Count < 3)
			{
				break;
			}

			var next = new List<Vector3> { points[0] };

			for (int i = 0; i < points.Count - 1; i++)
			{
				Vector3 start = points[i];
				Vector3 end = points[i + 1];
				next.Add(start.Lerp(end, 0.25f));
				next.Add(start.Lerp(end, 0.75f));
			}

			next.Add(points[^1]);
			points = next;
		}

		return points;
	}

	/// <summary>
	/// Sweeps an elliptical half arch along the samples. The outer surface faces out, the inner
	/// surface uses reversed winding to face into the bore, and two floor-level skirts close the
	/// gap between them. UV x is the distance along the tunnel and UV y the distance around the
	/// arch, both in brick repeats. Fewer than two samples returns an empty mesh, which the caller
	/// detects by its surface count.
	/// </summary>
	private static ArrayMesh BuildTunnelShellMesh(IReadOnlyList<TrackSample> samples)
	{
		var surfaceTool = new SurfaceTool();
		surfaceTool.Begin(Mesh.PrimitiveType.Triangles);

		int addedQuadVertices = 0;

		// Running distance along the samples. Samples 0.1 apart give 0, 0.1, 0.2, which become
		// texture coordinates 0, 0.238, 0.476.
		float[] steppedDistances = new float[samples.Count];

		for (int i = 1; i < samples.Count; i++)
		{
			steppedDistances[i] =
				steppedDistances[i - 1] +
				samples[i - 1].Position.DistanceTo(samples[i].Position);
		}

		float textureRepeatLength =
			TunnelBrickTextureRepeat;

		for (int i = 0; i < samples.Count - 1; i++)
		{
			TrackSample current = samples[i];
			TrackSample next = samples[i + 1];

			float currentV =
				steppedDistances[i] / textureRepeatLength;

			float nextV =
				steppedDistances[i + 1] / textureRepeatLength;

			for (int step = 0;
				step < TunnelArchSegments;
				step++)
			{
				// Angle 0 is the +sideways foot, π/2 the crown and π the -sideways foot.
				float a = (step / (float)TunnelArchSegments) * Mathf.Pi;
				float b = ((step + 1) / (float)TunnelArchSegments) * Mathf.Pi;

				Vector3 currentOuterA = GetArchPoint(
					current, a, TunnelOuterHalfWidth, TunnelOuterHeight);

				Vector3 currentOuterB = GetArchPoint(
					current, b, TunnelOuterHalfWidth, TunnelOuterHeight);

				Vector3 nextOuterA = GetArchPoint(
					next, a, TunnelOuterHalfWidth, TunnelOuterHeight);

				Vector3 nextOuterB = GetArchPoint(
					next, b, TunnelOuterHalfWidth, TunnelOuterHeight);

				AddTunnelQuad(
					surfaceTool,
					currentOuterA,
					nextOuterA,
					nextOuterB,
					currentOuterB,
					new Vector2(
						currentV,
						GetTunnelArchTextureV(
							step / (float)TunnelArchSegments,
							TunnelOuterHalfWidth,
							TunnelOuterHeight)),
					new Vector2(
						nextV,
						GetTunnelArchTextureV(
							step / (float)TunnelArchSegments,
							TunnelOuterHalfWidth,
							TunnelOuterHeight)),
					new Vector2(
						nextV,
						GetTunnelArchTextureV(
							(step + 1) / (float)TunnelArchSegments,
							TunnelOuterHalfWidth,
							TunnelOuterHeight)),
					new Vector2(
						currentV,
						GetTunnelArchTextureV(
							(step + 1) / (float)TunnelArchSegments,
							TunnelOuterHalfWidth,
							TunnelOuterHeight)));

				Vector3 currentInnerA = GetArchPoint(
					current,
					a,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

				Vector3 currentInnerB = GetArchPoint(
					current,
					b,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

				Vector3 nextInnerA = GetArchPoint(
					next,
					a,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

				Vector3 nextInnerB = GetArchPoint(
					next,
					b,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

				// The corners go in the order B then A, the reverse of the outer pass, so these
				// triangles face into the bore.
				AddTunnelQuad(
					surfaceTool,
					currentInnerB,
					nextInnerB,
					nextInnerA,
					currentInnerA,
					new Vector2(
						currentV,
						GetTunnelArchTextureV(
							(step + 1) / (float)TunnelArchSegments,
							TunnelInnerHalfWidth,
							TunnelInnerHeight)),
					new Vector2(
						nextV,
						GetTunnelArchTextureV(
							(step + 1) / (float)TunnelArchSegments,
							TunnelInnerHalfWidth,
							TunnelInnerHeight)),
					new Vector2(
						nextV,
						GetTunnelArchTextureV(
							step / (float)TunnelArchSegments,
							TunnelInnerHalfWidth,
							TunnelInnerHeight)),
					new Vector2(
						currentV,
						GetTunnelArchTextureV(
							step / (float)TunnelArchSegments,
							TunnelInnerHalfWidth,
							TunnelInnerHeight)));

				addedQuadVertices += 4;
			}

			// Close the two tunnel sides between the exterior and interior arches.
			// This gives the interior its proper arch-to-platform wall thickness.
			AddTunnelSideSkirt(surfaceTool, current, next, currentV, nextV, 0,
				TunnelInnerHalfWidth, TunnelInnerHeight);

			AddTunnelSideSkirt(surfaceTool, current, next, currentV, nextV, Mathf.Pi,
				TunnelInnerHalfWidth, TunnelInnerHeight);
			// The counter is only checked for being non-zero.
			addedQuadVertices += 4;
		}

		if (addedQuadVertices == 0)
		{
			return new ArrayMesh();
		}

		// Normals are computed from the triangles. This is why the quads here set UVs only.
		surfaceTool.GenerateNormals();
		return surfaceTool.Commit();
	}

	/// <summary>
	/// Point on an ellipse around the sample: cos × halfWidth along sideways and sin × height
	/// upward. Angle π/2 gives the crown, at the full height above the sample.
	/// </summary>
	private static Vector3 GetArchPoint(
		TrackSample sample,
		float angle,
		float halfWidth,
		float height)
	{
		return sample.Position +
			sample.Sideways * (Mathf.Cos(angle) * halfWidth) +
			Vector3.Up * (Mathf.Sin(angle) * height);
	}

	/// <summary>
	/// Closes one side of the shell at floor level between the outer and inner foot points. The
	/// texture y spans the wall thickness: 0.045 / 0.42 ≈ 0.107.
	/// </summary>
	private static void AddTunnelSideSkirt(
		SurfaceTool surfaceTool,
		TrackSample current,
		TrackSample next,
		float currentU,
		float nextU,
		float angle,
		float innerHalfWidth,
		float innerHeight)
	{
		Vector3 outerCurrent = GetArchPoint(current, angle,
			TunnelOuterHalfWidth, TunnelOuterHeight);

		Vector3 outerNext = GetArchPoint(next, angle,
			TunnelOuterHalfWidth, TunnelOuterHeight);

		Vector3 innerCurrent = GetArchPoint(current, angle,
			innerHalfWidth, innerHeight);

		Vector3 innerNext = GetArchPoint(next, angle,
			innerHalfWidth, innerHeight);

		float thickness = TunnelOuterHalfWidth - innerHalfWidth;

		AddTunnelQuad(
			surfaceTool,
			outerCurrent,
			outerNext,
			innerNext,
			innerCurrent,
			new Vector2(currentU, 0),
			new Vector2(nextU, 0),
			new Vector2(nextU, thickness / TunnelBrickTextureRepeat),
			new Vector2(currentU, thickness / TunnelBrickTextureRepeat));
	}

	/// <summary>
	/// Uses the same a-c-b / a-d-c triangle order as AddApproachQuad, but sets a UV for each corner
	/// instead of a normal.
	/// </summary>
	private static void AddTunnelQuad(
		SurfaceTool surfaceTool,
		Vector3 a,
		Vector3 b,
		Vector3 c,
		Vector3 d,
		Vector2 uvA,
		Vector2 uvB,
		Vector2 uvC,
		Vector2 uvD)
	{
		surfaceTool.SetUV(uvA);
		surfaceTool.AddVertex(a);

		surfaceTool.SetUV(uvC);
		surfaceTool.AddVertex(c);

		surfaceTool.SetUV(uvB);
		surfaceTool.AddVertex(b);

		surfaceTool.SetUV(uvA);
		surfaceTool.AddVertex(a);

		surfaceTool.SetUV(uvD);
		surfaceTool.AddVertex(d);

		surfaceTool.SetUV(uvC);
		surfaceTool.AddVertex(c);
	}

	/// <summary>
	/// Approximates the half perimeter of the ellipse as π(a + b)/2. For the outer arch that is π ×
	/// 0.67 / 2 ≈ 1.05, or about 2.5 brick repeats over the full arch.
	/// </summary>
	private static float GetTunnelArchTextureV(
		float amount,
		float halfWidth,
		float height)
	{
		float arcLength = Mathf.Pi * (halfWidth + height) * 0.5f;
		return amount * arcLength / TunnelBrickTextureRepeat;
	}

	/// <summary>
	/// Builds a flat, emissive, transparent ribbon over the samples. Its width blends from width to
	/// endWidth by sample index, not by distance. Without width, it defaults to 0.2 on double track
	/// and 0.26 otherwise. Each call creates its own material for its colour and alpha.
	/// </summary>
	private void AddApproachGlow(
		IReadOnlyList<TrackSample> samples,
		Color colour,
		bool doubleTrack,
		bool samplesAreLaneCentred = false,
		float alpha = ApproachGlowAlpha,
		float intensity = ApproachGlowIntensity,
		float? width = null,
		float? endWidth = null)
	{
		if (samples.Count < 2) { return; }

		var surfaceTool = new SurfaceTool();
		surfaceTool.Begin(Mesh.PrimitiveType.Triangles);

		float w = width ?? (doubleTrack
			? 0.2f
			: ApproachGlowWidth);
		float ew = endWidth ?? w;
		float[] lanes = doubleTrack && !samplesAreLaneCentred
			? [-DoubleApproachLaneOffset, DoubleApproachLaneOffset]
			: [0];

		foreach (float lane in lanes)
		{
			for (int i = 0; i < samples.Count - 1; i++)
			{
				TrackSample current = samples[i];
				TrackSample next = samples[i + 1];
				// The taper follows sample index. With 11 samples, segment 5 starts at t = 0.5,
				// halfway between the two widths.
				float t0 = (float)i / (samples.Count - 1);
				float t1 = (float)(i + 1) / (samples.Count - 1);
				float width0 = Mathf.Lerp(w, ew, t0) * 0.5f;
				float width1 = Mathf.Lerp(w, ew, t1) * 0.5f;
				Vector3 currentCentre = current.Position + current.Sideways * lane;
				Vector3 nextCentre = next.Position + next.Sideways * lane;

				currentCentre.Y += ApproachGlowY - GroundHeight;
				nextCentre.Y += ApproachGlowY - GroundHeight;

				Vector3 currentLeft = currentCentre + current.Sideways * width0;
				Vector3 currentRight = currentCentre - current.Sideways * width0;
				Vector3 nextLeft = nextCentre + next.Sideways * width1;
				Vector3 nextRight = nextCentre - next.Sideways * width1;

				AddGlowTriangle(surfaceTool, currentLeft, nextRight, currentRight);
				AddGlowTriangle(surfaceTool, currentLeft, nextLeft, nextRight);
			}
		}

		ArrayMesh glowMesh = surfaceTool.Commit();
		if (glowMesh.GetSurfaceCount() == 0) { return; }

		// Only the albedo takes the reduced alpha. Emission uses the full colour, scaled by
		// intensity.
		Color glowColour = new(colour.R, colour.G, colour.B, alpha);
		var mat = new StandardMaterial3D
		{
			AlbedoColor = glowColour,
			EmissionEnabled = true,
			Emission = colour,
			EmissionEnergyMultiplier = intensity,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always
		};

		var meshInstance = new MeshInstance3D
		{
			Name = "TunnelApproachGlow",
			Mesh = glowMesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		};
		meshInstance.SetSurfaceOverrideMaterial(0, mat);
		AddChild(meshInstance);
		_tunnelRoots.Add(meshInstance);
	}

	/// <summary>
	/// Every glow vertex gets an upward normal, which suits a flat ribbon.
	/// </summary>
	private static void AddGlowTriangle(SurfaceTool surfaceTool, Vector3 a, Vector3 b, Vector3 c)
	{
		surfaceTool.SetNormal(Vector3.Up);
		surfaceTool.AddVertex(a);
		surfaceTool.SetNormal(Vector3.Up);
		surfaceTool.AddVertex(b);
		surfaceTool.SetNormal(Vector3.Up);
		surfaceTool.AddVertex(c);
	}

	/// <summary>
	/// A single straight box rail centred between start and end and turned along direction. The
	/// caller supplies the length, which is not derived from the two points.
	/// </summary>
	private void AddApproachRail(Vector3 start, Vector3 end, Vector3 direction, float length)
	{
		var rail = new MeshInstance3D
		{
			Name = "TunnelApproachRail",
			Mesh = new BoxMesh
			{
				Size = new Vector3(
					ApproachRailWidth,
					ApproachRailHeight,
					length)
			},
			Position = (start + end) * 0.5f,
			Rotation = new Vector3(0, GetYaw(direction), 0),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		};

		rail.SetSurfaceOverrideMaterial(0, _railMaterial);
		AddChild(rail);
		_tunnelRoots.Add(rail);
	}

	/// <summary>
	/// A dark panel the size of the opening. Centred at height 0.21, half of OpeningHeight, it
	/// starts at the ground, and it sits 0.015 toward the tunnel with depth TunnelPortalOverlap.
	/// </summary>
	private void AddTunnelOpening(Node3D parent)
	{
		AddBox(
			parent,
			"TunnelOpening",
			new Vector3(0, 0.21f, 0.015f),
			new Vector3(
				OpeningWidth,
				OpeningHeight,
				TunnelPortalOverlap),
			_openingMaterial);
	}

	/// <summary>
	/// Orders the run's hexes from start to end and uses the start lead, the interior hex centres
	/// and the end lead as control points. It smooths these, adds the two mouth positions
	/// unsmoothed, samples every 0.1 and draws one bore per lane. Nothing is drawn when fewer than
	/// two hexes are ordered or fewer than two samples result.
	/// </summary>
	private void RenderTunnelInterior(
		IReadOnlyList<MapEdge> tunnelEdges,
		TunnelPortalInfo startPortal,
		TunnelPortalInfo endPortal,
		Color tunnelColour,
		bool capStart = true,
		bool capEnd = true)
	{
		List<HexCoordinate> orderedCoordinates =
			OrderTunnelCoordinates(
				tunnelEdges,
				startPortal.OutsideCoordinate,
				endPortal.OutsideCoordinate);

		if (orderedCoordinates.Count < 2)
		{
			return;
		}

		var controlPoints = new List<Vector3> { startPortal.LeadPosition };

		for (int i = 1; i < orderedCoordinates.Count - 1; i++)
		{
			Vector3 controlPoint =
				HexGeometry.Centre(orderedCoordinates[i]);

			// Interior heights ignore the terrain and step evenly between the lead heights.
			// Example with 4 hexes and leads at 1.0 and 2.0: the inner hexes get 1.333 and 1.667.
			controlPoint.Y = Mathf.Lerp(
				startPortal.LeadPosition.Y,
				endPortal.LeadPosition.Y,
				i / (float)(orderedCoordinates.Count - 1));

			controlPoints.Add(controlPoint);
		}

		controlPoints.Add(endPortal.LeadPosition);
		// Smooth only the buried centreline. The visible boundary points remain
		// fixed so portal/surface continuity is not affected by the curve.
		List<Vector3> polyline = SmoothOpenPolyline(
			controlPoints,
			TunnelSmoothingIterations);

		var fullPolylinePoints =
			new List<Vector3> { startPortal.MouthPosition };

		fullPolylinePoints.AddRange(polyline);
		fullPolylinePoints.Add(endPortal.MouthPosition);

		List<TrackSample> samples = SamplePolyline(
			fullPolylinePoints,
			TunnelInteriorSampleSpacing);

		if (samples.Count < 2)
		{
			return;
		}

		// The whole run is drawn as double track if any of its edges is double or targets double
		// capacity.
		bool doubleTrack = tunnelEdges.Any(edge =>
			edge.HasDoubleTrack ||
			edge.TargetTrackCapacity == TrackCapacity.Double);

		// Double-track tunnels get one bore per lane.
		float[] laneOffsets = doubleTrack
			? [-DoubleApproachLaneOffset, DoubleApproachLaneOffset]
			: [0];

		for (int laneIndex = 0; laneIndex < laneOffsets.Length; laneIndex++)
		{
			float laneOffset = laneOffsets[laneIndex];
			// The single lane reuses the centre samples. Each other lane gets shifted copies, with
			// direction and sideways unchanged.
			List<TrackSample> laneSamples = laneOffset == 0
				? samples
				: samples.Select(sample =>
				{
					TrackSample offset = sample;
					offset = offset with { Position = sample.Position +
						sample.Sideways * laneOffset };
					return offset;
				}).ToList();
			string suffix = laneOffset < 0
				? "Left"
				: laneOffset > 0 ? "Right" : "Single";
			RenderTunnelBore(
				laneSamples,
				suffix,
				doubleTrack,
				tunnelColour,
				capStart,
				capEnd);
		}
	}
	/// <summary>
	/// Adds the shell mesh, the track inside it and a darker glow, then inset end caps on the
	/// flagged ends. A shell mesh with no surface stops everything else for this bore.
	/// </summary>
	private void RenderTunnelBore(
		IReadOnlyList<TrackSample> samples,
		string suffix,
		bool doubleTrack,
		Color tunnelColour,
		bool capStart,
		bool capEnd)
	{
		ArrayMesh tunnelShell = BuildTunnelShellMesh(samples);
		if (tunnelShell.GetSurfaceCount() == 0)
		{
			return;
		}

		var shell = new MeshInstance3D
		{
			Name = "ContinuousTunnelShell_" + suffix,
			Mesh = tunnelShell,
			CastShadow =
				GeometryInstance3D.ShadowCastingSetting.On
		};

		shell.SetSurfaceOverrideMaterial(0, _tunnelExteriorMaterial);

		AddChild(shell);
		_tunnelRoots.Add(shell);

		// Each bore carries the narrower double-track style on its own lane-centred samples, so
		// nothing is offset a second time.
		AddApproachTrack(
			samples,
			doubleTrack,
			doubleTrack);

		// The glow colour is darkened by 18%. Without endWidth, the ribbon keeps one width: 0.16
		// on double track or 0.22 otherwise.
		AddApproachGlow(
			samples,
			tunnelColour.Darkened(0.18f),
			doubleTrack,
			samplesAreLaneCentred: doubleTrack,
			alpha: 0.48f,
			intensity: 1.15f,
			width: doubleTrack
				? 0.16f
				: ApproachSleeperSpacing);

		if (capStart)
		{
			TrackSample startSample = samples[0];

			// The start cap moves 0.16 forward and the end cap 0.16 backward, so both sit inside
			// the shell.
			startSample = startSample with { Position =
				samples[0].Position +
				samples[0].Direction *
				TunnelEndCapInset };

			AddTunnelEndCap(startSample, "TunnelStartCap_" + suffix);
		}

		if (capEnd)
		{
			TrackSample endSample = samples[^1];

			endSample = endSample with { Position =
				samples[^1].Position -
				samples[^1].Direction *
				TunnelEndCapInset };

			AddTunnelEndCap(endSample, "TunnelEndCap_" + suffix);
		}
	}

	/// <summary>
	/// Fills the inner arch with a fan of 10 triangles from the floor centre to the arch points, in
	/// the dark opening material. Every vertex normal is the sample direction.
	/// </summary>
	private void AddTunnelEndCap(
		TrackSample sample,
		string name)
	{
		var surfaceTool = new SurfaceTool();

		surfaceTool.Begin(
			Mesh.PrimitiveType.Triangles);

		Vector3 centre =
			sample.Position;

		for (int step = 0;
			step < TunnelArchSegments;
			step++)
		{
			float a =
				Mathf.Pi *
				(step / (float)TunnelArchSegments);

			float b =
				Mathf.Pi *
				((step + 1) / (float)TunnelArchSegments);

			Vector3 pa =
				GetArchPoint(
					sample,
					a,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

			Vector3 pb =
				GetArchPoint(
					sample,
					b,
					TunnelInnerHalfWidth,
					TunnelInnerHeight);

			surfaceTool.SetNormal(
				sample.Direction);

			surfaceTool.AddVertex(
				centre);

			surfaceTool.SetNormal(
				sample.Direction);

			surfaceTool.AddVertex(
				pb);

			surfaceTool.SetNormal(
				sample.Direction);

			surfaceTool.AddVertex(
				pa);
		}

		ArrayMesh cap =
			surfaceTool.Commit();

		if (cap.GetSurfaceCount() == 0)
		{
			return;
		}

		var capNode =
			new MeshInstance3D
			{
				Name = name,
				Mesh = cap,
				CastShadow =
					GeometryInstance3D.ShadowCastingSetting.Off
			};

		capNode.SetSurfaceOverrideMaterial(
			0,
			_openingMaterial);

		AddChild(capNode);
		_tunnelRoots.Add(capNode);
	}

	/// <summary>
	/// Walks from start, at each hex taking the first listed edge that does not lead back to the
	/// previous hex. It stops at end, at a dead end, or after edges + 1 hexes. When start equals
	/// end, as for a closed-loop run, the result is only the start hex.
	/// </summary>
	private static List<HexCoordinate> OrderTunnelCoordinates(
		IReadOnlyList<MapEdge> edges,
		HexCoordinate start,
		HexCoordinate end)
	{
		Dictionary<HexCoordinate, List<MapEdge>> lookup = BuildEdgeLookup(edges);
		var ordered = new List<HexCoordinate> { start };
		HexCoordinate current = start;
		HexCoordinate? previous = null;

		while (!current.Equals(end))
		{
			if (!lookup.TryGetValue(current, out List<MapEdge>? edgesAtCoordinate))
			{
				break;
			}

			HexCoordinate? next = null;

			foreach (MapEdge edge in edgesAtCoordinate)
			{
				HexCoordinate candidate = GetOtherCoordinate(edge, current);

				if (previous is null || !candidate.Equals(previous.Value))
				{
					next = candidate;
					break;
				}
			}

			if (next is null)
			{
				break;
			}

			ordered.Add(next.Value);
			previous = current;
			current = next.Value;

			if (ordered.Count > edges.Count + 1)
			{
				break;
			}
		}

		return ordered;
	}

	/// <summary>
	/// Returns the same mouth, lead, smoothed control points and mouth sequence that
	/// RenderTunnelInterior builds inline.
	/// </summary>
	private static List<Vector3> BuildTunnelPolyline(
		IReadOnlyList<HexCoordinate> orderedCoordinates,
		TunnelPortalInfo startPortal,
		TunnelPortalInfo endPortal)
	{
		var points = new List<Vector3> { startPortal.LeadPosition };

		for (int i = 1; i < orderedCoordinates.Count - 1; i++)
		{
			Vector3 controlPoint =
				HexGeometry.Centre(orderedCoordinates[i]);

			controlPoint.Y = Mathf.Lerp(
				startPortal.LeadPosition.Y,
				endPortal.LeadPosition.Y,
				i / (float)(orderedCoordinates.Count - 1));

			points.Add(controlPoint);
		}

		points.Add(endPortal.LeadPosition);

		List<Vector3> smoothed = SmoothOpenPolyline(
			points,
			TunnelSmoothingIterations);

		var result = new List<Vector3> { startPortal.MouthPosition };
		result.AddRange(smoothed);
		result.Add(endPortal.MouthPosition);
		return result;
	}

	/// <summary>
	/// Adds a straight two-cylinder tube from start to end, with both cylinders lying along the
	/// segment's yaw. The centre sits at GroundHeight rather than terrain height. Both tubes are
	/// 0.08 longer than the segment, so neighbouring segments overlap. The inner tube is 0.02
	/// longer still and 8% flatter, so it shows through both ends.
	/// </summary>
	private void AddTunnelTubeSegment(
		Vector3 start,
		Vector3 end)
	{
		Vector3 direction = end - start;
		direction.Y = 0;

		float length = direction.Length();

		if (length < 0.001f)
		{
			return;
		}

		direction /= length;

		Vector3 centre = (start + end) * 0.5f;
		centre.Y = GroundHeight;

		var segment = new Node3D
		{
			Name = "TunnelTubeSegment",
			Position = centre,
			Rotation = new Vector3(0, GetYaw(direction), 0)
		};

		AddChild(segment);
		_tunnelRoots.Add(segment);

		float tubeLength =
			length + TunnelTubeSegmentOverlap;

		var outerTube = new MeshInstance3D
		{
			Name = "TunnelOuterTube",
			Mesh = new CylinderMesh
			{
				TopRadius = TunnelTubeOuterRadius,
				BottomRadius = TunnelTubeOuterRadius,
				Height = tubeLength,
				RadialSegments = 14
			},
			Position = new Vector3(
				0,
				TunnelTubeCentreHeight,
				0),
			RotationDegrees = new Vector3(90, 0, 0),
			Scale = new Vector3(
				1,
				TunnelTubeVerticalScale,
				1),
			CastShadow =
				GeometryInstance3D.ShadowCastingSetting.On
		};

		outerTube.SetSurfaceOverrideMaterial(
			0,
			_darkStoneMaterial);

		segment.AddChild(outerTube);

		var innerTube = new MeshInstance3D
		{
			Name = "TunnelInnerTube",
			Mesh = new CylinderMesh
			{
				TopRadius = TunnelTubeInnerRadius,
				BottomRadius = TunnelTubeInnerRadius,
				Height = tubeLength + 0.02f,
				RadialSegments = 12
			},
			Position = new Vector3(
				0,
				TunnelTubeCentreHeight,
				0),
			RotationDegrees = new Vector3(90, 0, 0),
			Scale = new Vector3(
				1,
				TunnelTubeVerticalScale * 0.92f,
				1),
			CastShadow =
				GeometryInstance3D.ShadowCastingSetting.Off
		};

		innerTube.SetSurfaceOverrideMaterial(
			0,
			_openingMaterial);

		segment.AddChild(innerTube);
	}

	/// <summary>
	/// Breadth-first search over edges that share a hex. An edge id is removed when it is queued,
	/// so each edge lands in exactly one component, once. The order of the components follows set
	/// enumeration.
	/// </summary>
	private static List<List<MapEdge>> FindTunnelComponents(
		IReadOnlyList<MapEdge> tunnelEdges)
	{
		Dictionary<HexCoordinate, List<MapEdge>> lookup = BuildEdgeLookup(tunnelEdges);
		var remainingIds = tunnelEdges.Select(edge => edge.Id).ToHashSet();
		var edgeById = tunnelEdges.ToDictionary(edge => edge.Id);
		var components = new List<List<MapEdge>>();

		while (remainingIds.Count > 0)
		{
			Guid rootId = remainingIds.First();
			var component = new List<MapEdge>();
			var queue = new Queue<Guid>();
			queue.Enqueue(rootId);
			remainingIds.Remove(rootId);

			while (queue.Count > 0)
			{
				Guid currentId = queue.Dequeue();
				MapEdge currentEdge = edgeById[currentId];
				component.Add(currentEdge);

				foreach (HexCoordinate coordinate in new[] { currentEdge.A, currentEdge.B })
				{
					// Both ends of every component edge are in the lookup, because it was built
					// from the same edge list.
					foreach (MapEdge edge in lookup[coordinate])
					{
						if (remainingIds.Remove(edge.Id))
						{
							queue.Enqueue(edge.Id);
						}
					}
				}
			}

			components.Add(component);
		}

		return components;
	}

	/// <summary>
	/// Boundaries are hexes with a degree other than 2, meaning ends and branches, plus the given
	/// portal hexes. From each boundary, every unvisited edge starts a run that is walked until it
	/// reaches another boundary. Example: for a chain P–X–Y–Q with portals at P and Q, one run goes
	/// P→Q, and the walk from Q finds its edge already visited.
	/// </summary>
	private static IReadOnlyList<TunnelRun> SplitTunnelRuns(
		IReadOnlyList<MapEdge> edges,
		ISet<HexCoordinate> additionalBoundaryCoordinates)
	{
		Dictionary<HexCoordinate, List<MapEdge>> lookup = BuildEdgeLookup(edges);
		var boundaries = lookup
			.Where(pair => pair.Value.Count != 2)
			.Select(pair => pair.Key)
			.ToHashSet();

		boundaries.UnionWith(additionalBoundaryCoordinates);

		var unvisited = edges.Select(edge => edge.Id).ToHashSet();
		var runs = new List<TunnelRun>();

		foreach (HexCoordinate boundary in boundaries)
		{
			foreach (MapEdge edge in lookup[boundary])
			{
				if (!unvisited.Remove(edge.Id))
				{
					continue;
				}

				var runEdges = new List<MapEdge> { edge };
				HexCoordinate current = GetOtherCoordinate(edge, boundary);

				while (!boundaries.Contains(current))
				{
					// A hex that is not a boundary has exactly two edges, one of them just used,
					// so the other one is next.
					MapEdge next = lookup[current].First(candidate =>
						unvisited.Contains(candidate.Id));

					unvisited.Remove(next.Id);
					runEdges.Add(next);
					current = GetOtherCoordinate(next, current);
				}

				runs.Add(new TunnelRun(runEdges, boundary, current));
			}
		}

		// Edges left over belong to closed loops without boundary nodes; they form
		// one run starting and ending at the first edge's first coordinate.
		if (unvisited.Count > 0)
		{
			// The component is connected, so edges can only be left over when every hex has degree
			// 2 and none is a portal. The whole component is then one cycle.
			MapEdge? next = edges.First(edge => unvisited.Contains(edge.Id));
			HexCoordinate loopStart = next.A;
			HexCoordinate current = loopStart;
			var loopEdges = new List<MapEdge>();

			// The loop is walked edge by edge, so the last edge comes back to loopStart.
			while (next is not null)
			{
				unvisited.Remove(next.Id);
				loopEdges.Add(next);
				current = GetOtherCoordinate(next, current);
				next = lookup[current].FirstOrDefault(candidate => unvisited.Contains(candidate.Id));
			}

			// The start and end of the loop are the same hex.
			runs.Add(new TunnelRun(loopEdges, loopStart, loopStart));
		}

		return runs;
	}

	/// <summary>
	/// Maps each hex to the edges touching it, with every edge listed under both ends. The list
	/// count is the hex's degree, which SplitTunnelRuns uses.
	/// </summary>
	private static Dictionary<HexCoordinate, List<MapEdge>> BuildEdgeLookup(
		IEnumerable<MapEdge> edges)
	{
		var lookup = new Dictionary<HexCoordinate, List<MapEdge>>();

		foreach (MapEdge edge in edges)
		{
			AddToLookup(lookup, edge.A, edge);
			AddToLookup(lookup, edge.B, edge);
		}

		return lookup;
	}

	private static void AddToLookup(
		IDictionary<HexCoordinate, List<MapEdge>> lookup,
		HexCoordinate coordinate,
		MapEdge edge)
	{
		if (!lookup.TryGetValue(coordinate, out List<MapEdge>? edges))
		{
			edges = new List<MapEdge>();
			lookup[coordinate] = edges;
		}

		edges.Add(edge);
	}

	/// <summary>
	/// Throws when the hex is neither end of the edge, so callers must pass an endpoint.
	/// </summary>
	private static HexCoordinate GetOtherCoordinate(
		MapEdge edge,
		HexCoordinate coordinate)
	{
		if (edge.A.Equals(coordinate)) { return edge.B; }
		if (edge.B.Equals(coordinate)) { return edge.A; }

		throw new InvalidOperationException(
			"Coordinate does not belong to tunnel edge.");
	}

	/// <summary>
	/// The box becomes a child of parent and is not recorded in _tunnelRoots, so it is freed
	/// together with parent.
	/// </summary>
	private static void AddBox(
		Node3D parent,
		string name,
		Vector3 position,
		Vector3 size,
		Material material)
	{
		var box = new MeshInstance3D
		{
			Name = name,
			Mesh = new BoxMesh { Size = size },
			Position = position,
			CastShadow =
				GeometryInstance3D.ShadowCastingSetting.On
		};

		box.SetSurfaceOverrideMaterial(0, material);
		parent.AddChild(box);
	}

	/// <summary>
	/// Yaw about Y that turns +Z to the given direction. Example: (1, 0, 0) gives π/2.
	/// </summary>
	private static float GetYaw(Vector3 direction)
	{
		return Mathf.Atan2(direction.X, direction.Z);
	}

	/// <summary>
	/// QueueFree defers deletion to the end of the frame. IsInstanceValid skips nodes already freed
	/// elsewhere, and the list is emptied for the next Render.
	/// </summary>
	private void Clear()
	{
		foreach (Node3D root in _tunnelRoots)
		{
			if (GodotObject.IsInstanceValid(root))
			{
				root.QueueFree();
			}
		}

		_tunnelRoots.Clear();
	}

// ===== Tunnel data structures =================================================

// Where a tunnel meets the surface: the outside and inside hexes, the portal,
// mouth and lead positions, and the direction pointing into the tunnel.
	private sealed record TunnelPortalInfo(
		HexCoordinate OutsideCoordinate,
		HexCoordinate InsideCoordinate,
		Vector3 PortalPosition,
		Vector3 MouthPosition,
		Vector3 LeadPosition,
		Vector3 TunnelDirection);

// One continuous tunnel run, from one boundary node to the next, or a closed
// loop.
	private sealed record TunnelRun(
		IReadOnlyList<MapEdge> Edges,
		HexCoordinate Start,
		HexCoordinate End);


}
