/*
 * Holds the settings a scenario is built from: map source, rules, player setup, victory conditions
 * and medal scoring, plus JSON load/save and a hand-built tutorial world. GameScenarioJson turns
 * JSON into a scenario and runs medal and setup validation before handing it back. ScenarioMedals
 * works in two steps: Capture reads a player's results from a GameState, then Evaluate compares
 * them against bronze, silver and gold requirements. IndustrialWebWorldProvider builds a fixed 18
 * by 12 hex world and repairs saves where a city shares the foundry's name and hex.
 */
using ValteBex.Auctions; using ValteBex.Ai; using ValteBex.World; using System.Text.Json; using System.Text.Json.Serialization;
namespace ValteBex.Scenarios;
public sealed class ScenarioMapDefinition
{
	public ScenarioMapKind Kind { get; init; } = ScenarioMapKind.Load;
	public string Path { get; init; } = "res://Maps/small.json";
	public WorldRandomGeneratorOptions Random { get; init; } = new();
	/// <summary>
	/// RegionalLayout has no initializer, so it stays null unless the JSON supplies it.
	/// </summary>
	public ScenarioRegionalMapLayout RegionalLayout { get; init; }
	public string Provider { get; init; } = "";
}
public sealed class ScenarioRegionalMapLayout
{
	public int Columns { get; init; }
	public int Rows { get; init; }
	public int RegionWidth { get; init; }
	public int RegionHeight { get; init; }
	/// <summary>
	/// The three flags default to true, so a layout that omits them reserves full bounds and hides
	/// both terrain and locations that are not yet revealed.
	/// </summary>
	public bool ReserveCompleteBoardBoundsAtStart { get; init; } = true;
	public bool HideUnrevealedTerrain { get; init; } = true;
	public bool HideUnrevealedLocations { get; init; } = true;
	/// <summary>
	/// Both lists start empty, so a layout without these arrays still has non-null collections to
	/// iterate.
	/// </summary>
	public List<ScenarioMapRegion> Regions { get; init; } = new();
	public List<ScenarioScheduledRegionReveal> ScheduledReveals { get; init; } = new();
}
public sealed class ScenarioMapRegion
{
	public string Id { get; init; } = "";
	public int Column { get; init; }
	public int Row { get; init; }
	public string Template { get; init; } = "";
	/// <summary>
	/// Transform is free text defaulting to "None"; deserialization here does not restrict it to
	/// known values.
	/// </summary>
	public string Transform { get; init; } = "None";
	public bool RevealedAtStart { get; init; }
	public string StartingPlayer { get; init; } = "";
	public string HeadquartersCity { get; init; } = "";
}
public sealed class ScenarioScheduledRegionReveal
{
	public string Id { get; init; } = "";
	public List<string> RegionIds { get; init; } = new();
	public int AfterYears { get; init; }
	public string Title { get; init; } = "New territory surveyed";
	public string Message { get; init; } = "New territory is now available.";
	/// <summary>
	/// WarningYearsBefore starts empty, so a reveal without it has no warnings listed.
	/// </summary>
	public List<int> WarningYearsBefore { get; init; } = new();
	public bool PauseOnReveal { get; init; }
	public bool FocusRevealedRegions { get; init; }
}
public sealed class ScenarioRules
{
	public int StartingYear { get; init; } = 1820;
	public int EndYear { get; init; } = 1900;
	public decimal StartingPlayerCash { get; init; } = 1500m;
	public CompanyStartMode CompanyStartMode { get; init; } = CompanyStartMode.Traditional;
	public bool AdvisorModeEnabled { get; init; } = false;
	public ScenarioPublicContractRules PublicContracts { get; init; } = new();
	public decimal TrackCostMultiplier { get; init; } = 1m;
	public int OpeningTrackSubsidyEdges { get; init; } = 12;
	public decimal OpeningTrackSubsidyRate { get; init; } = 0.20m;
	/// <summary>
	/// Nullable overrides stay null when absent, which is distinct from a zero cost or time.
	/// </summary>
	public decimal? TunnelCostOverride { get; init; }
	public float TrackBuildTimeMultiplier { get; init; } = 1.0f;
	public float? TunnelBuildTimeOverride { get; init; }
	public bool DisableAiDecisions { get; init; } = false;
	public int AiStartDelayAfterHumanTrackMonths { get; init; } = 0;
	public bool DisableAuctions { get; init; } = false;
	public bool DisableRequests { get; init; } = false;
	public bool DisableAnnualAuctions { get; init; } = false;
	public bool DisableCompanyReceivership { get; init; } = false;
	public bool DisableTrainAging { get; init; } = false;
	public bool EnableTerritoryExpansion { get; init; }
	public List<ScenarioTrainCatalogueOverride> TrainCatalogueOverrides { get; init; } = new();
	/// <summary>
	/// Being bool?, this keeps "not specified" (null) apart from an explicit false.
	/// </summary>
	public bool? DynamicIndustryGrowthEnabled { get; init; }
	/// <summary>
	/// No initializer, so this dictionary is null when the scenario does not set it.
	/// </summary>
	public Dictionary<ResourceType, int> MinimumOpenProducersAtStart { get; init; }
	public int? MaximumHumanCompanies { get; init; }
	public int? MaximumMarketShareIssueUnits { get; init; }
}
public sealed class ScenarioTrainCatalogueOverride
{
	public string TrainTypeId { get; init; } = "";
	public int? AvailableFromYear { get; init; }
	public int? AvailableQuantity { get; init; }
	public decimal? PurchaseCost { get; init; }
	public decimal? EarlyUnlockCostPerYear { get; init; }
}
public sealed class ScenarioPublicContractRules
{
	public bool Enabled { get; init; } = true;
	public int MinPerYear { get; init; } = 1;
	public int MaxPerYear { get; init; } = 3;
	public int MonthlyAppearanceChancePercent { get; init; } = 22;
	public int MaxActive { get; init; } = 4;
	public int DurationYears { get; init; } = 6;
	public decimal CashRewardMultiplier { get; init; } = 4m;
	public decimal AnnualRewardGrowthPercent { get; init; } = 12m;
	public decimal ExpiredRewardBoostPercent { get; init; } = 40m;
}
public sealed class ScenarioPlayerSetup
{
	public int Count { get; init; } = 4;
	/// <summary>
	/// Each new setup copies the first names of AiCharacterRoster.Names into its own list; Take(3)
	/// yields fewer than three if the roster is shorter.
	/// </summary>
	public List<string> AiNames { get; init; } = AiCharacterRoster.Names.Take(3).ToList();
	public List<ScenarioAiOpponent> AiOpponents { get; init; } = new();
	public List<ScenarioFixedPlayerStart> FixedStarts { get; init; } = new();
}
public sealed class ScenarioFixedPlayerStart
{
	public int PlayerIndex { get; init; }
	public string RegionId { get; init; } = "";
	public string HeadquartersCity { get; init; } = "";
	public string CompanyName { get; init; } = "";
	public string CompanyColor { get; init; } = "blue";
	public decimal SharePrice { get; init; } = 75m;
	public int FounderUnits { get; init; } = 10;
	public decimal CompanyTreasury { get; init; } = 1500m;
}
public sealed class ScenarioAiOpponent
{
	public string Name { get; init; } = "";
	public Economy.AiPersonality Personality { get; init; } = Economy.AiPersonality.PassengerMagnate;
	public Economy.AiDifficulty Difficulty { get; init; } = Economy.AiDifficulty.Engineer;
	public decimal StartingCashBonus { get; init; } = 0m;
}
public sealed class ScenarioVictoryCondition
{
	public ScenarioVictoryConditionType Type { get; init; } = ScenarioVictoryConditionType.HighestNetWorthAtEndYear;
	public decimal? TargetAmount { get; init; }
	public decimal? MinimumCompanyTreasury { get; init; }
	public int? TargetYear { get; init; }
	public ResourceType? Resource { get; init; }
	public string Description { get; init; } = "Highest net worth at the end year wins.";
	public bool AllowHumanWinnerToContinue { get; init; }
	/// <summary>
	/// ProductionRace defaults to null and is only present when the JSON provides it.
	/// </summary>
	public ScenarioProductionRaceDefinition ProductionRace { get; init; }
}
public static class ScenarioVictoryTargets
{
	/// <summary>
	/// years counts both end points and is at least 1, and the division by 5.5 is done in double.
	/// Example: 1820 to 1900 gives 81 years, 81 / 5.5 ≈ 14.73, ceiling 15, clamp keeps 15; 1850 to
	/// 1860 gives 11 / 5.5 = 2; an end year before the start gives 1 year, ceiling 1, raised to the
	/// minimum of 2.
	/// </summary>
	public static int RecommendedContractTarget(int startingYear, int endYear) { int years = Math.Max(1, endYear - startingYear + 1); return Math.Clamp((int)Math.Ceiling(years / 5.5), 2, 15); }
}
public static class ScenarioMedals
{
    /// <summary>
    /// Cargo totals sum only these five resources, so passenger deliveries do not count toward
    /// TotalCargoDelivered or the per-resource minimums.
    /// </summary>
    private static readonly ResourceType[] CargoResources = { ResourceType.Goods, ResourceType.Coal, ResourceType.Oil, ResourceType.Steel, ResourceType.Products };
    /// <summary>
    /// Only companies whose president is this player count. Per-resource deliveries are summed
    /// across them, and the best share price and lifetime revenue fall back to 0 through
    /// DefaultIfEmpty when the player presides over no company, which keeps Max from throwing.
    /// </summary>
    public static ScenarioMedalPerformance Capture(Core.GameState state, Economy.Player player, decimal score, bool assisted)
    {
        var companies = state.Companies.Where(company => company.PresidentId == player.Id).ToList();
        var cargo = CargoResources.ToDictionary(resource => resource, resource => companies.Sum(company => state.GetScenarioDelivery(company.Id, resource)));
        return new ScenarioMedalPerformance
        {
            ScenarioCompleted = state.WinningPlayerId == player.Id, Score = score, NetWorth = state.CalculatePlayerNetWorth(player),
            CompletionYear = state.CurrentYear, TotalCargoDelivered = cargo.Values.Sum(), CargoDelivered = cargo,
            BestCompanySharePrice = companies.Select(company => company.UnitPrice).DefaultIfEmpty(0m).Max(),
            BestCompanyLifetimeRevenue = companies.Select(company => company.LifetimeGrossOperatingRevenue).DefaultIfEmpty(0m).Max(),
            CitiesServed = state.CountPlayerServicedCities(player.Id), CompaniesPresided = companies.Count,
            ContractsCompleted = state.CountPlayerCompletedContracts(player.Id), OutstandingDebt = player.OutstandingLoanBalance, Assisted = assisted
        };
    }
    public static ScenarioMedalTier Evaluate(ScenarioMedalPerformance performance, ScenarioMedalThresholds thresholds)
    {
        // A scenario that was not won yields no medal, whatever the other figures are.
        if (performance.ScenarioCompleted == false) return ScenarioMedalTier.None;
        var bronze = Meets(performance, thresholds.Bronze);
        // Tiers are nested: silver is only checked once bronze is met, and gold once silver is
        // met, so a gold threshold set lower than silver still cannot skip a tier.
        var silver = bronze && Meets(performance, thresholds.Silver);
        var gold = silver && Meets(performance, thresholds.Gold);
        // An assisted run can reach silver at most; for example, assisted with all three tiers met
        // returns Silver.
        return !performance.Assisted && gold ? ScenarioMedalTier.Gold : silver ? ScenarioMedalTier.Silver : bronze ? ScenarioMedalTier.Bronze : ScenarioMedalTier.None;
    }
    /// <summary>
    /// Builds a performance carrying only the score; every other field keeps the defaults of
    /// ScenarioMedalPerformance and is judged with those values.
    /// </summary>
    public static ScenarioMedalTier Evaluate(decimal score, ScenarioMedalThresholds thresholds) => Evaluate(new ScenarioMedalPerformance { Score = score }, thresholds);
    /// <summary>
    /// Score is always required, and each nullable requirement applies only when set. Completion
    /// year and outstanding debt are upper limits, while the other requirements are lower limits. A
    /// resource missing from CargoDelivered counts as 0 against a per-resource minimum.
    /// </summary>
    private static bool Meets(ScenarioMedalPerformance value, ScenarioMedalRequirements requirement) => value.Score >= requirement.MinimumScore
        && (!requirement.MinimumNetWorth.HasValue || value.NetWorth >= requirement.MinimumNetWorth.Value)
        && (!requirement.MaximumCompletionYear.HasValue || value.CompletionYear <= requirement.MaximumCompletionYear.Value)
        && (!requirement.MinimumTotalCargoDelivered.HasValue || value.TotalCargoDelivered >= requirement.MinimumTotalCargoDelivered.Value)
        && (!requirement.MinimumCompanySharePrice.HasValue || value.BestCompanySharePrice >= requirement.MinimumCompanySharePrice.Value)
        && (!requirement.MinimumCompanyLifetimeRevenue.HasValue || value.BestCompanyLifetimeRevenue >= requirement.MinimumCompanyLifetimeRevenue.Value)
        && (!requirement.MinimumCitiesServed.HasValue || value.CitiesServed >= requirement.MinimumCitiesServed.Value)
        && (!requirement.MinimumCompaniesPresided.HasValue || value.CompaniesPresided >= requirement.MinimumCompaniesPresided.Value)
        && (!requirement.MinimumContractsCompleted.HasValue || value.ContractsCompleted >= requirement.MinimumContractsCompleted.Value)
        && (!requirement.MaximumOutstandingDebt.HasValue || value.OutstandingDebt <= requirement.MaximumOutstandingDebt.Value)
        && requirement.MinimumCargoDelivered.All(pair => value.CargoDelivered.GetValueOrDefault(pair.Key) >= pair.Value);
    public static ScenarioMedalTier EvaluateCampaign(IEnumerable<ScenarioMedalTier> scenarioMedals)
    {
        var list = scenarioMedals.ToList();
        // An empty campaign or any unmedalled scenario gives None; otherwise the result is the
        // tier with the smallest underlying enum value among the medals.
        return list.Count == 0 || list.Any(medal => medal == ScenarioMedalTier.None) ? ScenarioMedalTier.None : list.Min();
    }
}
public static class GameScenarioJson
{
	/// <summary>
	/// One shared options instance writes camelCase property names, indented output and enums as
	/// their names, and reads the same form back.
	/// </summary>
	static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new JsonStringEnumConverter() } };
	/// <summary>
	/// GetDirectoryName returns an empty string for a bare file name, in which case no directory is
	/// created; an existing file at path is overwritten.
	/// </summary>
	public static void Save(GameScenario scenario, string path) { var directory = Path.GetDirectoryName(path); if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory); File.WriteAllText(path, ToJson(scenario)); }
	public static string ToJson(GameScenario scenario) => JsonSerializer.Serialize(scenario, JsonOptions);
    public static GameScenario Load(string path) => FromJson(File.ReadAllText(path));
    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an exception. Medal thresholds
    /// are validated before the setup, and either validator's exception reaches the caller with no
    /// scenario returned.
    /// </summary>
    public static GameScenario FromJson(string json) { var scenario = JsonSerializer.Deserialize<GameScenario>(json, JsonOptions) ?? throw new InvalidOperationException("Scenario file is empty or invalid."); scenario.Medals.Validate(scenario.Name); ScenarioSetupValidator.Validate(scenario); return scenario; }
}
public static class IndustrialWebWorldProvider
{
	public static void RepairLegacyFoundryOverlap(Core.GameState state)
	{
		// The repair only runs for this one scenario id and does nothing if the foundry is absent.
		if (state.ScenarioId != "industrial-web-tutorial") return;
		// The matching cities are copied with ToList so that removing them does not alter the
		// sequence being enumerated.
		var factory = state.World.Factories.FirstOrDefault(candidate => candidate.Name == "Meridian Foundry"); if (factory is null) return; foreach (var city in state.World.Cities.Where(city => city.Name == factory.Name && city.Location == factory.Location).ToList())
		{
			// Every route stop pointing at the duplicate city is replaced with a new factory stop,
			// so routes stay valid after the city is removed on the next line.
			foreach (var route in state.TrainRoutes) for (var i = 0; i < route.Stops.Count; i++) if (route.Stops[i].CityId == city.Id) route.Stops[i] = new() { FactoryId = factory.Id, Kind = Trains.TrainScheduleStopKind.Factory, Name = factory.Name, Location = factory.Location };
			state.World.Cities.Remove(city);
		}
	}
	public static World.World CreateWorld()
	{
		// A fixed GenerationSeed and fixed layout give the same world on every call.
		var world = new World.World { GenerationSeed = 182203 };
		// Terrain is chosen in order: water, hills, mountains, forest, then plains. Because &&
		// binds tighter than ||, the bottom row is water only from q 13 up: (13,11) is water and
		// (12,11) falls through to plains. (14,2) misses water, hills and mountains, then matches
		// the north-east forest rule.
		for (var q = 0; q < 18; q++) for (var r = 0; r < 12; r++) { var location = new HexCoordinate(q, r); var terrain = r == 0 || q == 0 || q == 17 || r == 11 && q >= 13 ? TerrainType.Water : q >= 6 && q <= 8 && r >= 2 && r <= 4 ? TerrainType.Hills : q >= 12 && q <= 14 && r >= 7 && r <= 9 ? TerrainType.Mountains : q >= 14 && r <= 4 || q <= 4 && r >= 7 ? TerrainType.Forest : TerrainType.Plains; world.Hexes[location] = new Hex(location, terrain); }
		world.Cities.Add(City("Riverton", 3, 5, 7, EconomicRole.City).AddSupply(ResourceType.Passengers, 5).AddDemand(ResourceType.Passengers, 5));
		// Producing sites are added as cities with a role and small passenger demand; the foundry
		// below is the only factory.
		world.Cities.Add(City("Blackstone Colliery", 7, 8, 4, EconomicRole.Coalfield).AddSupply(ResourceType.Coal, 14).AddDemand(ResourceType.Passengers, 1));
		world.Cities.Add(City("Calder Steel Works", 10, 3, 4, EconomicRole.Steelworks).AddSupply(ResourceType.Steel, 9).AddDemand(ResourceType.Passengers, 1));
        world.Cities.Add(City("Seabourne Port", 15, 10, 7, EconomicRole.Port).AddDemand(ResourceType.Products, 16).AddDemand(ResourceType.Coal, 20).AddDemand(ResourceType.Steel, 20).AddDemand(ResourceType.Passengers, 3));
        world.Cities.Add(City("Kingsley", 4, 2, 9, EconomicRole.City).AddSupply(ResourceType.Passengers, 14).AddDemand(ResourceType.Passengers, 12));
        world.Cities.Add(City("Northbridge", 13, 2, 9, EconomicRole.City).AddSupply(ResourceType.Passengers, 13).AddDemand(ResourceType.Passengers, 13));
        // The foundry turns coal and steel into products and is available only from 1822.
        world.Factories.Add(new Factory { Name = "Meridian Foundry", Location = new(12, 6), PrimaryInput = ResourceType.Coal, SecondaryInput = ResourceType.Steel, OutputResource = ResourceType.Products, AvailableFromYear = 1822 });
		world.GenerateEdges();
		// For r from 1 to 9 this marks the edge between (11,r) and (12,r), and for r below 9 also
		// the one to (12,r+1), giving 17 river segments between columns 11 and 12.
		for (var r = 1; r <= 9; r++) { world.SetRiver(new(11, r), new(12, r)); if (r < 9) world.SetRiver(new(11, r), new(12, r + 1)); }
		// Every city's charter fee is overwritten with 50 after AssignCharterFees runs.
		world.AssignCharterFees(); foreach (var city in world.Cities) city.CharterFee = 50m; return world;
	}
	/// <summary>
	/// Wraps the City constructor so each entry gives name, hex (q,r), population and role in one
	/// call.
	/// </summary>
	static City City(string name, int q, int r, int population, EconomicRole role) => new(name, new(q, r), population) { Role = role };
}
