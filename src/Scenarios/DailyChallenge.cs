/*
 * Builds a repeatable daily scenario from a calendar date, so every player gets the same challenge
 * on the same day. Each part of the scenario (rules, opponents, victory, map) takes its own seed,
 * made by hashing the version salt, the date key and a purpose word. Create turns the rules seed
 * into the end year, the contract chance and the start mode, then calls the opponent and victory
 * builders. Each builder makes its own Random from its seed, so the order of draws inside a
 * builder fixes its result. Victory goals built with an empty description get one written by
 * WithGeneratedDescription.
 */
using ValteBex.Ai;
using ValteBex.Auctions;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class DailyChallenge
{
    /// <summary>
    /// Holds the enum values in value order; personalities are picked by index, so adding a member
    /// shifts which personality later draws select.
    /// </summary>
    private static readonly AiPersonality[] Personalities = Enum.GetValues<AiPersonality>();
    /// <summary>
    /// Delivery goals choose only from these four, by index, so their order is part of the seeded
    /// outcome.
    /// </summary>
    private static readonly ResourceType[] DeliveryResources = [ResourceType.Coal, ResourceType.Oil, ResourceType.Steel, ResourceType.Goods];

    /// <summary>
    /// Only the date part is used and the time of day is ignored; the invariant culture gives the
    /// same key on every machine locale.
    /// </summary>
    public static string GetDateKey(DateTime date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Part of every seed's input; changing it changes every generated daily challenge.
    /// </summary>
    private const string VersionSalt = "ValteBex.GameOfTheDay.v2";

    /// <summary>
    /// FNV-1a 32-bit hash of the salt, date and purpose, so each purpose gets an independent but
    /// repeatable seed for the same day.
    /// </summary>
    public static int CreateSeed(DateTime date, string purpose = "map")
    {
        // The purpose word keeps the seeds for the same date apart; for example, "rules" and "map"
        // hash to unrelated values.
        var payload = $"{VersionSalt}:{GetDateKey(date)}:{purpose}";
        // The standard FNV offset basis; each UTF-16 char is widened to uint and folded in whole.
        uint hash = 2166136261;
        foreach (var character in payload)
        {
            hash ^= character;
            // This product overflows uint on almost every step, and the hash relies on the wrap
            // modulo 2^32 that unchecked arithmetic gives.
            hash *= 16777619;
        }

        // The sign bit is masked off so the seed is non-negative; zero is moved to 1.
        var seed = (int)(hash & int.MaxValue);
        // For example, a hash of 0x80000000 masks to 0 and comes out as 1.
        return seed == 0 ? 1 : seed;
    }

    /// <summary>
    /// The city name style goes into the map options but into no seed, so players who pick
    /// different styles still get the same map seed.
    /// </summary>
    public static GameScenario Create(DateTime date, CityNameStyle cityNameStyle)
    {
        var dateKey = GetDateKey(date);
        // The seed is non-negative, so the modulo results stay in range. For example, a seed of
        // 1000 gives end year 1883 (1000 % 21 = 13) and a chance of 24 percent ((1000 / 31) % 13 =
        // 6); an even seed picks the Traditional start.
        var rulesSeed = CreateSeed(date, "rules");
        // The end year ranges over 1870..1890.
        var endYear = 1870 + (rulesSeed % 21);
        // Uses a different part of the same seed from the end year; the chance ranges over 18..30
        // percent.
        var contractChancePercent = 18 + ((rulesSeed / 31) % 13);
        var opponentSeed = CreateSeed(date, "opponents");
        var opponents = CreateOpponents(opponentSeed);
        // The 1820 passed here must match the StartingYear set below, because the contract target
        // is derived from that span.
        var victory = CreateVictoryCondition(CreateSeed(date, "victory"), 1820, endYear);
        // The rating averages opponent difficulties of 2 to 5 with banker's rounding, so
        // difficulties 2 and 3 average 2.5 and rate 2. The player count adds one human to the AI
        // opponents.
        return new GameScenario
        {
            Id = $"game-of-the-day-{dateKey}",
            Name = $"Game of the Day - {date:dd MMMM yyyy}",
            Description = "A shared daily railway challenge. Every player receives the same seeded map and rules.",
            BriefingImagePath = "res://Images/Scenarios/game_of_the_day.png",
            DifficultyRating = Math.Clamp((int)Math.Round(opponents.Average(opponent => (int)opponent.Difficulty)), 1, 5),
            Map = new ScenarioMapDefinition
            {
                Kind = ScenarioMapKind.Random,
                Random = new WorldRandomGeneratorOptions
                {
                    Seed = CreateSeed(date, "map"),
                    CityNameStyle = cityNameStyle
                }
            },
            Rules = new ScenarioRules
            {
                StartingYear = 1820,
                EndYear = endYear,
                StartingPlayerCash = 1500,
                CompanyStartMode = rulesSeed % 2 == 0 ? CompanyStartMode.Traditional : CompanyStartMode.Auction,
                PublicContracts = new ScenarioPublicContractRules
                {
                    MonthlyAppearanceChancePercent = contractChancePercent
                }
            },
            Players = new ScenarioPlayerSetup
            {
                Count = opponents.Count + 1,
                AiOpponents = opponents
            },
            Victory = victory
        };
    }

    /// <summary>
    /// Names come from a shuffled roster, so no name repeats. If the roster is shorter than the
    /// drawn count, fewer opponents are made.
    /// </summary>
    private static List<ScenarioAiOpponent> CreateOpponents(int seed)
    {
        var random = new Random(seed);
        // Upper bounds of Random.Next are exclusive: two to four opponents, difficulties two to
        // five.
        var opponentCount = random.Next(2, 5);
        // Names are shuffled by random sort keys; the order of draws from this Random is fixed, so
        // reordering the calls changes every day's opponents.
        var selectedNames = AiCharacterRoster.Names.OrderBy(_ => random.Next()).Take(opponentCount).ToList();
        // ToList runs the Select at once, drawing each personality and then each difficulty per
        // name in list order after the shuffle's draws.
        return selectedNames
            .Select(name => new ScenarioAiOpponent
            {
                Name = name,
                Personality = Personalities[random.Next(Personalities.Length)],
                Difficulty = (AiDifficulty)random.Next(2, 6)
            })
            .ToList();
    }

    private static ScenarioVictoryCondition CreateVictoryCondition(int seed, int startingYear, int endYear)
    {
        // Revenue goals span 4500 to 8000 in steps of 500. Net worth spans 30,000 to 60,000 in
        // steps of 5,000, share price 250 to 400 in steps of 25, and cities 8 to 13.
        var random = new Random(seed);
        // Seven outcomes; 6 falls to the cities goal through the default arm.
        var victory = random.Next(7) switch
        {
            0 => new ScenarioVictoryCondition
            {
                Type = ScenarioVictoryConditionType.HighestNetWorthAtEndYear,
                TargetYear = endYear,
                Description = $"Highest player net worth at the end of {endYear} wins."
            },
            1 => CreateDeliveryVictory(random, endYear),
            2 => new ScenarioVictoryCondition
            {
                Type = ScenarioVictoryConditionType.CompleteContracts,
                TargetAmount = ScenarioVictoryTargets.RecommendedContractTarget(startingYear, endYear),
                TargetYear = endYear,
                Description = $"Be first to complete {ScenarioVictoryTargets.RecommendedContractTarget(startingYear, endYear)} public or private contracts by the end of {endYear}."
            },
            3 => new ScenarioVictoryCondition
            {
                Type = ScenarioVictoryConditionType.ReachCompanyRevenue,
                TargetAmount = RoundTo500(4500m + (random.Next(0, 8) * 500m)),
                TargetYear = endYear,
                Description = ""
            },
            4 => CreateAmountVictory(ScenarioVictoryConditionType.ReachPlayerNetWorth, RoundTo5000(30_000m + (random.Next(0, 7) * 5_000m)), endYear, "player net worth"),
            5 => CreateAmountVictory(ScenarioVictoryConditionType.ReachCompanySharePrice, 25m * random.Next(10, 17), endYear, "company share price"),
            _ => new ScenarioVictoryCondition
            {
                Type = ScenarioVictoryConditionType.ServiceCities,
                TargetAmount = random.Next(8, 14),
                TargetYear = endYear,
                Description = ""
            }
        };

        // The revenue and cities arms leave Description empty, so their text is written here.
        return WithGeneratedDescription(victory, endYear);
    }

    private static ScenarioVictoryCondition CreateDeliveryVictory(Random random, int endYear)
    {
        // The resource is drawn before the amount; swapping these two draws changes both values.
        var resource = DeliveryResources[random.Next(DeliveryResources.Length)];
        // Delivery targets run from 180 to 300 units in steps of 20.
        var amount = 20m * random.Next(9, 16);
        return new ScenarioVictoryCondition
        {
            Type = ScenarioVictoryConditionType.DeliverCargoByYear,
            Resource = resource,
            TargetAmount = amount,
            TargetYear = endYear,
            Description = $"Be first to deliver {amount:0} units of {resource.ToString().ToLowerInvariant()} by the end of {endYear}."
        };
    }

    /// <summary>
    /// C0 formats with the current culture's currency, so the text can differ between machines even
    /// though the amount does not.
    /// </summary>
    private static ScenarioVictoryCondition CreateAmountVictory(
        ScenarioVictoryConditionType type,
        decimal amount,
        int endYear,
        string subject) => new()
    {
        Type = type,
        TargetAmount = amount,
        TargetYear = endYear,
        Description = $"Be first to reach {amount:C0} {subject} by the end of {endYear}."
    };

    /// <summary>
    /// Midpoint values round to even: 750 gives 1.5 and then 1000, and 1250 gives 2.5 and then
    /// 1000.
    /// </summary>
    private static decimal RoundTo500(decimal value) => Math.Round(value / 500m) * 500m;

    /// <summary>
    /// Rounds the same way as RoundTo500: 12,500 gives 2.5, then 2, then 10,000.
    /// </summary>
    private static decimal RoundTo5000(decimal value) => Math.Round(value / 5000m) * 5000m;

    /// <summary>
    /// Goals built with an empty description get one written for their type; others are returned
    /// unchanged.
    /// </summary>
    private static ScenarioVictoryCondition WithGeneratedDescription(ScenarioVictoryCondition victory, int endYear)
    {
        // A description made only of whitespace counts as empty and is replaced.
        if (!string.IsNullOrWhiteSpace(victory.Description))
        {
            return victory;
        }

        // Builds a new instance that copies type, amount, year and resource, so the input object
        // is not changed.
        return new ScenarioVictoryCondition
        {
            Type = victory.Type,
            TargetAmount = victory.TargetAmount,
            TargetYear = victory.TargetYear,
            Resource = victory.Resource,
            Description = victory.Type switch
            {
                ScenarioVictoryConditionType.ReachCompanyRevenue => $"Be first to earn {victory.TargetAmount:C0} company operating revenue by the end of {endYear}.",
                ScenarioVictoryConditionType.ServiceCities => $"Be first to include {victory.TargetAmount:0} distinct towns, ports or industrial centres in active services by the end of {endYear}.",
                _ => "Complete the daily objective."
            }
        };
    }
}
