/*
 * Renders the 3D world view on demand. TryRenderWorld returns early until the world and every
 * checked renderer node exist and are valid. It then works through the visual layers. For each
 * layer it hashes the inputs that layer draws into an int signature, and it calls that layer's
 * renderer only when the signature differs from the one stored last time. World-derived layers are
 * rechecked only when the world's VisualRevision or a small hash of game state changes. Layers
 * that depend on game state are rechecked on every call that has a state. Track glow and completed
 * track use one child renderer per owning company, keyed by Guid, which are created on first need
 * and freed once that company's key is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Diagnostics;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Rendering;
using ValteBex.Requests;
using ValteBex.World;

public partial class WorldView3D : Node3D
{
    /// <summary>
    /// Meant to be called repeatedly. Each call does only the redraws whose signatures moved, then
    /// focuses the camera on the first call or when the hex count changes.
    /// </summary>
    private void TryRenderWorld()
    {
        // Only render once all its references are ready
        if (_hillTerrainRenderer == null || !GodotObject.IsInstanceValid(_hillTerrainRenderer))
        {
            return;
        }

        if (_tunnelRenderer == null || !GodotObject.IsInstanceValid(_tunnelRenderer))
        {
            return;
        }

        if (_mountainRenderer == null || !GodotObject.IsInstanceValid(_mountainRenderer))
        {
            return;
        }

        // The world is the one required input that is plain data rather than a node, so only null
        // is checked.
        if (_world == null)
        {
            return;
        }

        if (_bridgeRenderer == null || !GodotObject.IsInstanceValid(_bridgeRenderer))
        {
            return;
        }

        if (_trackGlowRenderer == null || !GodotObject.IsInstanceValid(_trackGlowRenderer))
        {
            return;
        }

        if (_companyStructureRenderer == null || !GodotObject.IsInstanceValid(_companyStructureRenderer))
        {
            return;
        }

        if (_trackRenderer == null || !GodotObject.IsInstanceValid(_trackRenderer))
        {
            return;
        }

        if (_terrainRenderer == null || !GodotObject.IsInstanceValid(_terrainRenderer))
        {
            return;
        }

        if (_riverRenderer == null || !GodotObject.IsInstanceValid(_riverRenderer))
        {
            return;
        }

        if (_terrainDecorationRenderer == null || !GodotObject.IsInstanceValid(_terrainDecorationRenderer))
        {
            return;
        }

        if (_cityRenderer == null || !GodotObject.IsInstanceValid(_cityRenderer))
        {
            return;
        }

        // The context covers year, station, warehouse and company counts, and company ids and
        // colours. A new year or a company recolour therefore triggers a full signature pass even
        // when VisualRevision is unchanged.
        var visualAuditContext = CalculateVisualAuditContext(_state);
        // The stored revision and context are updated right away, so the next call skips the whole
        // world block unless one of them changes again.
        bool visualAuditDue = _lastAuditedVisualRevision != _world.VisualRevision
            || _lastAuditedVisualContext != visualAuditContext;
        if (visualAuditDue)
        {
            _lastAuditedVisualRevision = _world.VisualRevision;
            _lastAuditedVisualContext = visualAuditContext;
        }
        bool firstFocus;
        int terrainRenderSignature;
        int cityRenderSignature;
        int decorationRenderSignature;
        int bridgeRenderSignature;
        int tunnelRenderSignature;
        Dictionary<Guid, int> trackGlowRenderSignatures;
        Dictionary<Guid, int> completedTrackRenderSignatures;
        int constructionTrackRenderSignature;
        // When no audit is due, none of the world-layer signatures are computed, and the locals
        // declared above stay unassigned outside this block.
        if (visualAuditDue)
        {
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                terrainRenderSignature = CalculateTerrainRenderSignature(
                    _world,
                    _state);
            // Terrain, hills, mountains and rivers share one signature, so a change to any hex or
            // river edge redraws all four together.
            if (_terrainRenderSignature != terrainRenderSignature)
            {
                _terrainRenderSignature = terrainRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Terrain"))
                {
                    // With no state this passes a null territory expansion, which matches the
                    // terrain signature hashing false and zeros for that case.
                    _terrainRenderer.Render(_world, _state?.TerritoryExpansion);
                    _hillTerrainRenderer.Render(_world);
                    _hillTerrainRenderer.UpdateVisualDetail(_cameraSize);
                    _mountainRenderer.Render(_world);
                    _riverRenderer.Render(_world);
                }
                // Resetting the stored decoration signature to int.MinValue makes the decoration
                // block below redraw in this same pass, because a freshly computed hash will
                // almost always differ from it.
                _decorationRenderSignature = int.MinValue;
            }
            // The year falls back to 1820 when there is no state. Render below gets the same
            // fallback, so the hash and the drawn output use the same year.
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                cityRenderSignature = CalculateCityRenderSignature(
                    _world,
                    _state?.CurrentYear ?? 1820,
                    _state,
                    _showcaseMode || _exhibitionMode);
            if (_cityRenderSignature != cityRenderSignature)
            {
                _cityRenderSignature = cityRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Cities"))
                {
                    // Station locations go to the city renderer as a set, or null when there is no
                    // state. Station ids and locations are also part of the city signature.
                    _cityRenderer.Render(
                        _world,
                        _state?.CurrentYear ?? 1820,
                        _state?.Stations.Select(station => station.Location).ToHashSet(),
                        _state,
                        _showcaseMode || _exhibitionMode);
                    // Label zoom is refreshed only after a city redraw here, so a camera-size
                    // change on its own does not reach this call.
                    _cityRenderer.UpdateLabelZoom(_cameraSize);
                }
            }
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                decorationRenderSignature = CalculateDecorationRenderSignature(_world);
            if (_decorationRenderSignature != decorationRenderSignature)
            {
                _decorationRenderSignature = decorationRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Decorations"))
                {
                    _terrainRenderer.RenderMeadowDetails(_world);
                    _terrainRenderer.UpdateMeadowVisualDetail(_cameraSize);
                    _terrainDecorationRenderer.Render(_world);
                    _terrainEdgeRenderer.Render(_world);
                }
            }
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                bridgeRenderSignature = CalculateBridgeRenderSignature(_world);
            if (_bridgeRenderSignature != bridgeRenderSignature)
            {
                _bridgeRenderSignature = bridgeRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Bridges"))
                    _bridgeRenderer.Render(_world);
            }
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                tunnelRenderSignature = CalculateTunnelRenderSignature(
                    _world,
                    _state);
            if (_tunnelRenderSignature != tunnelRenderSignature)
            {
                _tunnelRenderSignature = tunnelRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Tunnels"))
                    _tunnelRenderer.Render(_world, ResolveCompanyColour);
            }
            // Glow signatures come back per owning company. UpdateTrackGlowRenderers decides for
            // each company separately whether to redraw.
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                trackGlowRenderSignatures = CalculateTrackGlowRenderSignatures(
                    _world,
                    _state);
            UpdateTrackGlowRenderers(trackGlowRenderSignatures);
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                completedTrackRenderSignatures = CalculateCompletedTrackRenderSignatures(
                    _world);
            // Completed track is split by owner in the same way, except that unowned track is
            // grouped under Guid.Empty.
            UpdateCompletedTrackRenderers(completedTrackRenderSignatures);
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                constructionTrackRenderSignature = CalculateConstructionTrackRenderSignature(
                    _world);
            if (_constructionTrackRenderSignature != constructionTrackRenderSignature)
            {
                _constructionTrackRenderSignature = constructionTrackRenderSignature;
                // The construction renderer gets the current camera size before rendering, but
                // only when its signature changed.
                _constructionTrackRenderer.UpdateVisualDetail(_cameraSize);
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.ConstructionTrack"))
                    _constructionTrackRenderer.Render(
                        _world,
                        TrackRenderer.RenderScope.Construction);
            }
        }
        // State-driven layers such as contracts, requests, trains and territory are not in the
        // audit context. They run on every call that has a state, whether or not an audit was due.
        if (_state != null)
        {
            int structureRenderSignature;
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                structureRenderSignature = CalculateStructureRenderSignature(_state);
            if (_structureRenderSignature != structureRenderSignature)
            {
                _structureRenderSignature = structureRenderSignature;
                using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Structures"))
                    _companyStructureRenderer.Render(
                        _state);
            }
            int contractMarkerRenderSignature;
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                contractMarkerRenderSignature = CalculateContractMarkerRenderSignature(_state);
            if (_contractMarkerRenderSignature != contractMarkerRenderSignature)
            {
                _contractMarkerRenderSignature = contractMarkerRenderSignature;
                _contractMarkerRenderer.Render(_state);
                _contractMarkerRenderer.UpdateMarkerZoom(_cameraSize);
            }

            // The player id passed to Render below is not part of this signature, so only request
            // changes trigger a redraw.
            int requestWatchMarkerRenderSignature = CalculateRequestWatchMarkerRenderSignature(_state);
            if (_requestWatchMarkerRenderSignature != requestWatchMarkerRenderSignature)
            {
                _requestWatchMarkerRenderSignature = requestWatchMarkerRenderSignature;
                _requestWatchMarkerRenderer.Render(_state, _requestMarkerPlayerId);
                _requestWatchMarkerRenderer.UpdateMarkerZoom(_cameraSize);
            }

            using (var renderScope = PerformanceDiagnostics.Measure("UI.World.Dynamic"))
                _trainRenderer.SetState(_state, visualAuditDue);
            int territoryRenderSignature;
            using (var overheadScope = PerformanceDiagnostics.Measure("UI.World.Signatures"))
                territoryRenderSignature = CalculateTerritoryRenderSignature(_state);
            if (_territoryRenderSignature != territoryRenderSignature)
            {
                _territoryRenderSignature = territoryRenderSignature;
                _territorySurveyRenderer.Render(_state, _surroundingsMode);
            }
        }

        // firstFocus is computed before _hasInitialCameraFocus is set, so the first call passes
        // false to FocusCameraOnWorld and later topology changes pass true.
        firstFocus = !_hasInitialCameraFocus;
        // The topology check only compares hex counts, so a change that keeps the count the same
        // does not refocus the camera.
        bool topologyChanged = _lastWorldHexCount != _world.Hexes.Count;
        _lastWorldHexCount = _world.Hexes.Count;
        if (firstFocus || topologyChanged)
        {
            FocusCameraOnWorld(_world, _hasInitialCameraFocus);
            _hasInitialCameraFocus = true;
        }
    }

    /// <summary>
    /// A null state yields 0. Companies are hashed in list order, so reordering them changes the
    /// context and triggers an audit.
    /// </summary>
    private static int CalculateVisualAuditContext(GameState state)
    {
        if (state == null)
            return 0;

        var hash = new HashCode();
        hash.Add(state.CurrentYear);
        hash.Add(state.Stations.Count);
        hash.Add(state.Warehouses.Count);
        hash.Add(state.Companies.Count);
        foreach (var company in state.Companies)
        {
            hash.Add(company.Id);
            hash.Add(company.Color);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Hashes territory-expansion settings, then every hex's coordinate, terrain and visibility
    /// flags, then the id and type of river edges only. Track changes on non-river edges therefore
    /// leave this signature unchanged.
    /// </summary>
    private static int CalculateTerrainRenderSignature(
        ValteBex.World.World world,
        GameState state)
    {
        var hash = new HashCode();
        // A null state contributes false and zeros here, the same as a state whose expansion is
        // disabled with zero seed, version and projections.
        hash.Add(state?.TerritoryExpansion.Enabled == true);
        hash.Add(state?.TerritoryExpansion.RootSeed ?? 0);
        hash.Add(state?.TerritoryExpansion.ProjectionVersion ?? 0);
        hash.Add(state?.TerritoryExpansion.Projections.Count ?? 0);

        foreach (var h in world.Hexes.Values)
        {
            hash.Add(h.Coordinate);
            hash.Add(h.Terrain);
            hash.Add(h.IsContext);
            hash.Add(h.IsScenarioHidden);
        }
        foreach (var e in world.Edges)
        {
            if (!e.HasRiver)
                continue;
            hash.Add(e.Id);
            hash.Add(e.Type);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Combines station ids and locations, every city and factory visible in the given year,
    /// factory open and production flags, any investment record's status and years, and the
    /// structure approach tracks. Hidden cities and factories add nothing.
    /// </summary>
    private static int CalculateCityRenderSignature(
        ValteBex.World.World world,
        int currentYear,
        GameState state = null,
        bool hideUnopenedSites = false)
    {
        var hash = new HashCode();
        hash.Add(hideUnopenedSites);
        foreach (var station in state?.Stations ?? Enumerable.Empty<Station>())
        {
            hash.Add(station.Id);
            hash.Add(station.Location);
        }
        foreach (var city in world.Cities)
        {
            if (!FactoryInvestmentService.IsCityVisible(state, world, city, currentYear))
            {
                continue;
            }

            hash.Add(city.Id);
            hash.Add(city.Name, StringComparer.Ordinal);
            hash.Add(city.Location);
            hash.Add(city.Role);
            // When unopened sites are hidden, every city hashes stage 0, so population growth
            // alone does not redraw cities in that mode.
            hash.Add(hideUnopenedSites ? 0 : CalculateSettlementVisualStage(city));
        }
        foreach (var factory in world.Factories)
        {
            if (!FactoryInvestmentService.IsVisible(state, factory, currentYear))
            {
                continue;
            }

            hash.Add(factory.Id);
            hash.Add(factory.Name, StringComparer.Ordinal);
            hash.Add(factory.Location);
            hash.Add(factory.PrimaryInput);
            hash.Add(factory.SecondaryInput);
            hash.Add(factory.OutputResource);
            hash.Add(FactoryInvestmentService.IsOpen(state, factory, currentYear));
            hash.Add(factory.IsProductionRunning);
            // Factories with no investment entry, or a null state, simply add no investment
            // fields.
            var investment = state?.FactoryInvestments.Investments.GetValueOrDefault(
                factory.Id);
            if (investment != null)
            {
                hash.Add(investment.Status);
                hash.Add(investment.ProposalYear);
                hash.Add(investment.DeadlineYear);
                hash.Add(investment.ConstructionCompletionYear);
                hash.Add(investment.RetryYear);
            }
        }
        AddStructureApproachTracks(ref hash, world);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Maps a city's population to a visual stage. Non-city roles are always 0. Populations up to 5
    /// give 0, up to 12 give 1, up to 24 give 2, up to 40 give 3 and up to 65 give 4. Above 65 the
    /// stage is 5 plus (population − 65) / 35 × 8, rounded and capped at 13. For example, 83 gives
    /// 18 / 35 × 8 ≈ 4.11, which rounds to 4, for stage 9; 100 or more gives stage 13.
    /// </summary>
    private static int CalculateSettlementVisualStage(City city)
    {
        if (city.Role != EconomicRole.City)
            return 0;

        int population = city.Population;
        return population <= 5
            ? 0
            : population <= 12
                ? 1
                : population <= 24
                    ? 2
                    : population <= 40
                        ? 3
                        : population <= 65
                            ? 4
                            : 5 + Mathf.RoundToInt(
                                Mathf.Clamp((city.Population - 65f) / 35f, 0f, 1f) * 8f);
    }

    /// <summary>
    /// Includes the current year, so contract markers redraw every new year even if no contract
    /// changed. Each contract's lifecycle ids and years are hashed in list order.
    /// </summary>
    private static int CalculateContractMarkerRenderSignature(
        GameState state)
    {
        var hash = new HashCode();
        hash.Add(state.CurrentYear);
        foreach (var contract in state.PublicContracts)
        {
            hash.Add(contract.Id);
            hash.Add(contract.DestinationCityId);
            hash.Add(contract.IsPrivate);
            hash.Add(contract.ExpiresYear);
            hash.Add(contract.SecuredCompanyId);
            hash.Add(contract.CompletedCompanyId);
            hash.Add(contract.ExpiredYear);
            hash.Add(contract.AbandonedYear);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Only unfinished requests whose marker colour is not Off take part. Finishing a request or
    /// switching its marker off removes it from the hash, which changes the signature.
    /// </summary>
    private static int CalculateRequestWatchMarkerRenderSignature(GameState state)
    {
        var hash = new HashCode();
        foreach (var request in state.Requests.Items.Where(
            item => !item.IsFinished
                && item.MarkerColour != RailwayRequestMarkerColour.Off))
        {
            hash.Add(request.Id);
            hash.Add(request.MarkerColour);
            hash.Add(request.OriginCityId);
            hash.Add(request.DestinationCityId);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Hashes the hexes that hold a city and are not scenario-hidden, plus every edge that carries
    /// track, is under construction or queued, is an existing bridge, or has a major-bridge
    /// structure.
    /// </summary>
    private static int CalculateDecorationRenderSignature(
        ValteBex.World.World world)
    {
        var hash = new HashCode();
        foreach (var hex in world.Hexes.Values)
        {
            if (hex.City != null && !hex.IsScenarioHidden)
            {
                hash.Add(hex.Coordinate);
                hash.Add(hex.City?.Id);
            }
        }
        foreach (var edge in world.Edges)
        {
            bool hasCrossingDecorations =
                edge.HasTrack
                    || edge.IsUnderConstruction
                    || edge.IsQueued
                    || edge.Type == EdgeType.ExistingBridge
                    || edge.TrackStructure == TrackStructureType.MajorBridge;

            if (hasCrossingDecorations)
            {
                hash.Add(edge.Id);
                hash.Add(edge.TrackStructure);
                hash.Add(edge.HasTrack);
                // The capacity hashed is the built capacity when track exists, otherwise the
                // target capacity. The target capacity is also added separately below.
                hash.Add(edge.HasTrack
                    ? edge.TrackCapacity
                    : edge.TargetTrackCapacity);
                hash.Add(edge.IsUnderConstruction);
                hash.Add(edge.IsQueued);
                hash.Add(edge.TargetTrackCapacity);
            }
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// An edge is a bridge candidate if it is an existing bridge, has a major-bridge structure, or
    /// has both a river and track. Each candidate hashes its ownership, construction and capacity
    /// state, plus the terrain of whichever endpoints exist in the hex map.
    /// </summary>
    private static int CalculateBridgeRenderSignature(ValteBex.World.World world)
    {
        var hash = new HashCode();
        foreach (var edge in world.Edges)
        {
            bool isBridgeCandidate =
                edge.Type == EdgeType.ExistingBridge
                || edge.TrackStructure == TrackStructureType.MajorBridge
                || (edge.HasRiver && edge.HasTrack);

            if (!isBridgeCandidate)
            {
                continue;
            }

            hash.Add(edge.Id);
            hash.Add(edge.Type);
            hash.Add(edge.TrackStructure);
            hash.Add(edge.OwnerCompanyId);
            hash.Add(edge.BuildingCompanyId);
            hash.Add(edge.QueuedCompanyId);
            hash.Add(edge.HasTrack);
            hash.Add(edge.IsUnderConstruction);
            hash.Add(edge.IsQueued);
            hash.Add(edge.TrackCapacity);
            hash.Add(edge.TargetTrackCapacity);
            if (world.Hexes.TryGetValue(edge.A, out var endpointA))
            {
                hash.Add(endpointA.Terrain);
            }

            if (world.Hexes.TryGetValue(edge.B, out var endpointB))
            {
                hash.Add(endpointB.Terrain);
            }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Works in two passes. The first hashes every tunnel edge and collects its endpoint hexes. The
    /// second hashes each non-tunnel edge that touches one of those endpoints and has track or is
    /// under construction or queued, so approach track at a portal also counts. Company colours are
    /// added last because the tunnel renderer colours by company.
    /// </summary>
    private static int CalculateTunnelRenderSignature(
        ValteBex.World.World world,
        GameState state)
    {
        var hash = new HashCode();
        var tunnelEndpoints = new HashSet<HexCoordinate>();
        foreach (var edge in world.Edges)
        {
            if (edge.TrackStructure != TrackStructureType.Tunnel)
                continue;
            tunnelEndpoints.Add(edge.A);
            tunnelEndpoints.Add(edge.B);
            hash.Add(edge.Id);
            hash.Add(edge.OwnerCompanyId);
            hash.Add(edge.BuildingCompanyId);
            hash.Add(edge.QueuedCompanyId);
            hash.Add(edge.TrackCapacity);
            hash.Add(edge.TargetTrackCapacity);
        }

        foreach (var edge in world.Edges)
        {
            // An edge is skipped if it is itself a tunnel (already hashed), touches no tunnel
            // endpoint, or has no track, construction or queue.
            if (edge.TrackStructure == TrackStructureType.Tunnel
                || (!tunnelEndpoints.Contains(edge.A)
                    && !tunnelEndpoints.Contains(edge.B))
                || (!edge.HasTrack
                    && !edge.IsUnderConstruction
                    && !edge.IsQueued))
            {
                continue;
            }

            hash.Add(edge.Id);
            hash.Add(edge.OwnerCompanyId);
            hash.Add(edge.BuildingCompanyId);
            hash.Add(edge.QueuedCompanyId);
            hash.Add(edge.HasTrack);
            hash.Add(edge.IsUnderConstruction);
            hash.Add(edge.IsQueued);
            hash.Add(edge.TrackCapacity);
            hash.Add(edge.TargetTrackCapacity);
        }

        if (state != null)
        {
            foreach (var company in state.Companies)
            {
                hash.Add(company.Id);
                // The case-insensitive comparer makes colours that differ only in letter case hash
                // the same, so such a change does not redraw tunnels.
                hash.Add(company.Color, StringComparer.OrdinalIgnoreCase);
            }
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Builds one signature per company that owns built track. Each signature combines the company
    /// id, its colour if the company is in the state, and the id, structure and capacity of each
    /// owned edge. Unowned track and companies without track get no entry. ToDictionary throws if
    /// two companies share an Id.
    /// </summary>
    private static Dictionary<Guid, int> CalculateTrackGlowRenderSignatures(
        ValteBex.World.World world,
        GameState state)
    {
        var companyColours = state?.Companies.ToDictionary(
            company => company.Id,
            company => company.Color)
            ?? new Dictionary<Guid, string>();

        var signatures = new Dictionary<Guid, int>();
        foreach (var group in world.Edges
            .Where(edge => edge.HasTrack && edge.OwnerCompanyId.HasValue)
            .GroupBy(edge => edge.OwnerCompanyId.Value))
        {
            var hash = new HashCode();
            hash.Add(group.Key);
            if (companyColours.TryGetValue(group.Key, out var colour))
            {
                hash.Add(colour, StringComparer.OrdinalIgnoreCase);
            }

            foreach (var edge in group)
            {
                hash.Add(edge.Id);
                hash.Add(edge.TrackStructure);
                hash.Add(edge.TrackCapacity);
            }
            signatures[group.Key] = hash.ToHashCode();
        }
        return signatures;
    }

    /// <summary>
    /// Unlike the glow signatures, unowned built track is kept under Guid.Empty, so it gets its own
    /// completed-track renderer. Colours are not hashed here.
    /// </summary>
    private static Dictionary<Guid, int>
        CalculateCompletedTrackRenderSignatures(ValteBex.World.World world)
    {
        var signatures = new Dictionary<Guid, int>();
        foreach (var group in world.Edges
            .Where(edge => edge.HasTrack)
            .GroupBy(edge => edge.OwnerCompanyId ?? Guid.Empty))
        {
            var hash = new HashCode();
            hash.Add(group.Key);
            foreach (var edge in group)
            {
                hash.Add(edge.Id);
                hash.Add(edge.TrackStructure);
                hash.Add(edge.TrackCapacity);
            }
            signatures[group.Key] = hash.ToHashCode();
        }
        return signatures;
    }

    /// <summary>
    /// For each company signature, the stored value (int.MinValue when absent) is compared with the
    /// new one. Unchanged companies are skipped. Otherwise a renderer named after the company Guid
    /// is created if needed, and the signature is stored before that company's track is rendered.
    /// </summary>
    private void UpdateTrackGlowRenderers(
        IReadOnlyDictionary<Guid, int> signatures)
    {
        foreach (var entry in signatures)
        {
            if (_trackGlowRenderSignatures.GetValueOrDefault(
                entry.Key,
                int.MinValue) == entry.Value)
                continue;
            if (!_companyTrackGlowRenderers.TryGetValue(
                    entry.Key,
                    out var renderer))
            {
                renderer = new TrackGlowRenderer
                {
                    Name = $"TrackGlow_{entry.Key:N}"
                };
                AddChild(renderer);
                _companyTrackGlowRenderers[entry.Key] = renderer;
            }
            _trackGlowRenderSignatures[entry.Key] = entry.Value;
            renderer.UpdateVisualDetail(_cameraSize);
            using (PerformanceDiagnostics.Measure("UI.World.TrackGlow"))
                renderer.Render(
                    _world,
                    ResolveCompanyColour,
                    entry.Key);
        }
        // Companies missing from the new signatures lose their renderer and stored signature.
        RemoveStaleCompanyRenderers(
            _companyTrackGlowRenderers,
            _trackGlowRenderSignatures,
            signatures.Keys);
        // Runs on every call of this method, including when no company's glow changed.
        UpdateWarehouseTrackGlowVisibility();
    }

    /// <summary>
    /// Same per-company create, compare and render flow as the glow renderers, using the
    /// completed-track scope for each owner key, including Guid.Empty for unowned track.
    /// </summary>
    private void UpdateCompletedTrackRenderers(
        IReadOnlyDictionary<Guid, int> signatures)
    {
        foreach (var entry in signatures)
        {
            if (_completedTrackRenderSignatures.GetValueOrDefault(
                entry.Key,
                int.MinValue) == entry.Value)
                continue;
            if (!_completedTrackRenderers.TryGetValue(
                    entry.Key,
                    out var renderer))
            {
                renderer = new TrackRenderer
                {
                    Name = $"CompletedTrack_{entry.Key:N}"
                };
                AddChild(renderer);
                _completedTrackRenderers[entry.Key] = renderer;
            }
            _completedTrackRenderSignatures[entry.Key] = entry.Value;
            renderer.UpdateVisualDetail(_cameraSize);
            using (PerformanceDiagnostics.Measure("UI.World.CompletedTrack"))
                renderer.Render(
                    _world,
                    TrackRenderer.RenderScope.Completed,
                    entry.Key);
        }
        RemoveStaleCompanyRenderers(
            _completedTrackRenderers,
            _completedTrackRenderSignatures,
            signatures.Keys);
    }

    /// <summary>
    /// The stale keys are copied with ToList first, because removing entries from the dictionary
    /// while enumerating its Keys would throw. QueueFree is called only on nodes that are still
    /// valid. The dictionary entry and its signature are removed either way, so a company that
    /// returns later gets a new renderer and a full render.
    /// </summary>
    private static void RemoveStaleCompanyRenderers<TRenderer>(
        Dictionary<Guid, TRenderer> renderers,
        Dictionary<Guid, int> signatures,
        IEnumerable<Guid> activeKeys)
        where TRenderer : Node
    {
        var active = activeKeys.ToHashSet();
        foreach (var key in renderers.Keys
            .Where(key => !active.Contains(key))
            .ToList())
        {
            var renderer = renderers[key];
            if (GodotObject.IsInstanceValid(renderer))
                renderer.QueueFree();
            renderers.Remove(key);
            signatures.Remove(key);
        }
    }

    /// <summary>
    /// Covers only edges under construction or queued, hashing their id, construction flag,
    /// structure and target capacity. Ownership and built capacity are not included.
    /// </summary>
    private static int CalculateConstructionTrackRenderSignature(
        ValteBex.World.World world)
    {
        var hash = new HashCode();
        foreach (var edge in world.Edges)
        {
            if (!edge.IsUnderConstruction && !edge.IsQueued)
            {
                continue;
            }

            hash.Add(edge.Id);
            hash.Add(edge.IsUnderConstruction);
            hash.Add(edge.TrackStructure);
            hash.Add(edge.TargetTrackCapacity);
        }
        return hash.ToHashCode();
    }
}
