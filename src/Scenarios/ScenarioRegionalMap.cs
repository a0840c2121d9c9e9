/*
 * Divides the world into a grid of rectangular blocks of hex coordinates, hides the blocks that
 * are not revealed at the start, and brings them back on a yearly schedule. Prepare builds a
 * ScenarioRegionalMapState from a layout, flags the hexes of hidden regions, and moves their
 * cities and factories out of the world into per-region lists. AdvanceYear compares the years
 * elapsed against each scheduled reveal, posts warnings, and calls Reveal to restore those stored
 * objects. MaskPreview does the same hiding on a bare world and keeps no state. Prepare must run
 * before AdvanceYear, because AdvanceYear reads the state that Prepare stores.
 */
using ValteBex.Core;
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class ScenarioRegionalMapService
{
    /// <summary>
    /// The state is replaced with a disabled one before anything else, so a null layout leaves any
    /// earlier regional map switched off.
    /// </summary>
    public static void Prepare(GameState state, ScenarioRegionalMapLayout? layout)
    {
        state.ScenarioRegionalMap = new ScenarioRegionalMapState();
        if (layout == null)
            return;

        var runtime = new ScenarioRegionalMapState
        {
            Enabled = true,
            RegionWidth = layout.RegionWidth,
            RegionHeight = layout.RegionHeight,
            ScheduledReveals = layout.ScheduledReveals.ToList()
        };
        foreach (var region in layout.Regions)
        {
            var runtimeRegion = new ScenarioRuntimeRegion
            {
                Id = region.Id,
                Column = region.Column,
                Row = region.Row,
                Revealed = region.RevealedAtStart
            };
            runtime.Regions.Add(runtimeRegion);
            if (region.RevealedAtStart)
                continue;

            // With HideUnrevealedTerrain false, these hexes are explicitly set to not hidden
            // rather than left unchanged.
            foreach (var hex in RegionHexes(state.World, runtimeRegion, layout.RegionWidth, layout.RegionHeight))
                hex.IsScenarioHidden = layout.HideUnrevealedTerrain;
            if (!layout.HideUnrevealedLocations)
                continue;

            // The Where results are copied into the region's lists before the loops below remove
            // them from the world, so the world lists are never changed while being enumerated.
            // The region also keeps these exact objects so Reveal can put them back.
            runtimeRegion.HiddenCities.AddRange(state.World.Cities.Where(city => Contains(runtimeRegion, city.Location, layout.RegionWidth, layout.RegionHeight)));
            runtimeRegion.HiddenFactories.AddRange(state.World.Factories.Where(factory => Contains(runtimeRegion, factory.Location, layout.RegionWidth, layout.RegionHeight)));
            foreach (var city in runtimeRegion.HiddenCities)
            {
                state.World.Cities.Remove(city);
                // The hex link is cleared only when it points at this same city id, so a hex
                // holding a different city keeps it.
                if (state.World.Hexes.TryGetValue(city.Location, out var hex) && hex.City?.Id == city.Id)
                    hex.City = null;
            }
            foreach (var factory in runtimeRegion.HiddenFactories)
                state.World.Factories.Remove(factory);
        }

        // The enabled state is published only after every region has been processed.
        state.ScenarioRegionalMap = runtime;
        // Fees are recalculated because the set of cities in the world may have just shrunk.
        state.World.AssignCharterFees();
        state.World.TouchVisuals();
    }

    /// <summary>
    /// For example, a reveal with AfterYears 10 and WarningYearsBefore [3, 1] posts a three-year
    /// warning at 7 elapsed years and a one-year warning at 9. It is applied at the first call with
    /// 10 or more elapsed years, and never again. Only reveals applied during this call produce
    /// notices.
    /// </summary>
    public static IReadOnlyList<ScenarioRegionRevealNotice> AdvanceYear(GameState state)
    {
        var runtime = state.ScenarioRegionalMap;
        if (!runtime.Enabled)
            return Array.Empty<ScenarioRegionRevealNotice>();

        var elapsedYears = state.CurrentYear - state.StartingYear;
        var notices = new List<ScenarioRegionRevealNotice>();
        // Ordering by AfterYears means that when several reveals fall due together, they are
        // applied and reported earliest first.
        foreach (var reveal in runtime.ScheduledReveals.OrderBy(reveal => reveal.AfterYears))
        {
            foreach (var warning in reveal.WarningYearsBefore.Where(value => value > 0))
            {
                // The id is the reveal id plus the warning's year count. Adding it to
                // IssuedWarningIds stops the same warning from being posted twice if this method
                // runs more than once in the same year.
                var warningId = reveal.Id + ':' + warning;
                if (elapsedYears != reveal.AfterYears - warning || !runtime.IssuedWarningIds.Add(warningId))
                    continue;
                state.PendingStationMessages.Add($"Survey notice: {reveal.Title} in {warning} year{(warning == 1 ? "" : "s")}.");
            }

            // Using >= instead of == lets a skipped year still apply the reveal.
            // AppliedRevealIds.Add returns false for a reveal that was already applied.
            if (elapsedYears < reveal.AfterYears || !runtime.AppliedRevealIds.Add(reveal.Id))
                continue;
            foreach (var regionId in reveal.RegionIds)
            {
                // Single throws if no region, or more than one, matches the id under
                // case-insensitive comparison.
                var region = runtime.Regions.Single(region => string.Equals(region.Id, regionId, StringComparison.OrdinalIgnoreCase));
                Reveal(state, runtime, region);
            }
            // Once the regions are restored, passenger pools, fees and factory investment are
            // rebuilt so the returned cities and factories take part.
            state.InitializePassengerPools();
            state.World.AssignCharterFees();
            ValteBex.Economy.FactoryInvestmentService.Initialize(state, tryOpenDueProposals: true);
            state.World.TouchVisuals();
            state.PendingStationMessages.Add(reveal.Title + ": " + reveal.Message);
            notices.Add(new ScenarioRegionRevealNotice(reveal.Id, reveal.Title, reveal.Message, reveal.PauseOnReveal, reveal.FocusRevealedRegions, reveal.RegionIds));
        }
        return notices;
    }

    /// <summary>
    /// Unlike Prepare, this removes cities and factories outright with RemoveAll, leaves hex City
    /// links untouched, and records nothing, so the hidden locations cannot be revealed again.
    /// </summary>
    public static void MaskPreview(World.World world, ScenarioRegionalMapLayout? layout)
    {
        if (layout == null)
            return;
        foreach (var region in layout.Regions.Where(region => !region.RevealedAtStart))
        {
            var runtime = new ScenarioRuntimeRegion { Column = region.Column, Row = region.Row };
            foreach (var hex in RegionHexes(world, runtime, layout.RegionWidth, layout.RegionHeight))
                hex.IsScenarioHidden = layout.HideUnrevealedTerrain;
            if (!layout.HideUnrevealedLocations)
                continue;
            world.Cities.RemoveAll(city => Contains(runtime, city.Location, layout.RegionWidth, layout.RegionHeight));
            world.Factories.RemoveAll(factory => Contains(runtime, factory.Location, layout.RegionWidth, layout.RegionHeight));
        }
    }

    /// <summary>
    /// An already revealed region returns at once. Cities and factories are re-added only when no
    /// object with the same id is present, which prevents duplicates. Clearing the lists and
    /// setting Revealed makes a repeat call do nothing.
    /// </summary>
    private static void Reveal(GameState state, ScenarioRegionalMapState runtime, ScenarioRuntimeRegion region)
    {
        if (region.Revealed)
            return;
        foreach (var hex in RegionHexes(state.World, region, runtime.RegionWidth, runtime.RegionHeight))
            hex.IsScenarioHidden = false;
        foreach (var city in region.HiddenCities)
        {
            if (state.World.Cities.All(existing => existing.Id != city.Id))
                state.World.Cities.Add(city);
            if (state.World.Hexes.TryGetValue(city.Location, out var hex))
                hex.City = city;
        }
        foreach (var factory in region.HiddenFactories)
        {
            if (state.World.Factories.All(existing => existing.Id != factory.Id))
                state.World.Factories.Add(factory);
        }
        region.HiddenCities.Clear();
        region.HiddenFactories.Clear();
        region.Revealed = true;
    }

    /// <summary>
    /// Every hex in the world is scanned on each enumeration, because the query is lazy.
    /// </summary>
    private static IEnumerable<Hex> RegionHexes(World.World world, ScenarioRuntimeRegion region, int width, int height)
        => world.Hexes.Values.Where(hex => Contains(region, hex.Coordinate, width, height));

    /// <summary>
    /// A region covers Q from Column*width up to but not including Column*width+width, and likewise
    /// R by Row and height. For example, width 8, height 6, column 2 and row 1 give Q 16–23 and R
    /// 6–11.
    /// </summary>
    private static bool Contains(ScenarioRuntimeRegion region, HexCoordinate coordinate, int width, int height)
    {
        var minimumQ = region.Column * width;
        var minimumR = region.Row * height;
        return coordinate.Q >= minimumQ && coordinate.Q < minimumQ + width && coordinate.R >= minimumR && coordinate.R < minimumR + height;
    }
}

/// <summary>
/// Enabled stays false unless a layout was prepared, and AdvanceYear returns nothing when it is
/// false. Both id sets ignore case, matching the case-insensitive region lookup.
/// </summary>
public sealed class ScenarioRegionalMapState
{
    public bool Enabled { get; set; }
    public int RegionWidth { get; set; }
    public int RegionHeight { get; set; }
    public List<ScenarioRuntimeRegion> Regions { get; set; } = new();
    public List<ScenarioScheduledRegionReveal> ScheduledReveals { get; set; } = new();
    public HashSet<string> AppliedRevealIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> IssuedWarningIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ScenarioRuntimeRegion
{
    public string Id { get; set; } = "";
    public int Column { get; set; }
    public int Row { get; set; }
    public bool Revealed { get; set; }
    /// <summary>
    /// These hold the objects taken out of the world while the region is hidden; Reveal empties
    /// them.
    /// </summary>
    public List<City> HiddenCities { get; set; } = new();
    public List<Factory> HiddenFactories { get; set; } = new();
}
