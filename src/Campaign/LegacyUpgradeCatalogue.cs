/*
 * Builds a three-choice legacy upgrade draft from fixed template tables. CreateDraft picks a pool
 * by reason (the significant table, the minor table, or a subset of the significant table chosen
 * by source name). It ranks that pool with an FNV-1a hash of seed, reason, year and template id,
 * and keeps the first three. The third pick becomes a weaker wildcard choice. The result is then
 * re-sorted by the same hash over the choice ids, so display order does not follow pick order.
 * Nothing is stored between calls, so identical inputs yield identical drafts.
 */
namespace ValteBex.Campaign;

public static class LegacyUpgradeCatalogue
{
    /// <summary>
    /// Percent is signed: positive for bonuses, negative for cost reductions, so one field covers
    /// both directions.
    /// </summary>
    private sealed record LegacyUpgradeTemplate(
        string Id,
        string Name,
        string Flavour,
        LegacyModifierKind Kind,
        decimal Percent)
    {
        /// <summary>
        /// A wildcard keeps 70 percent of the effect, rounded to a whole number away from zero. For
        /// example, 10 becomes 7, -8 becomes -5.6 and then -6, 5 becomes 3.5 and then 4, and 2
        /// becomes 1.4 and then 1.
        /// </summary>
        public LegacyUpgradeChoice ToChoice(bool isRandomChoice)
        {
            decimal percent = isRandomChoice ? decimal.Round(Percent * 0.7m, 0, MidpointRounding.AwayFromZero) : Percent;
            // If scaling rounds to zero, this keeps a one-point effect in the template's
            // direction, so a wildcard never shows a zero change.
            if (percent == 0m)
                percent = Percent > 0m ? 1m : -1m;
            // The suffix gives the wildcard an id distinct from the plain template, and that id
            // also feeds the display-order hash.
            return new LegacyUpgradeChoice(
                isRandomChoice ? Id + "-wildcard" : Id,
                Name,
                Flavour,
                FormatEffect(Kind, percent),
                Kind,
                percent,
                isRandomChoice);
        }
    }

    /// <summary>
    /// These ids are part of the hash key, so renaming or reordering an entry changes which
    /// templates a given seed picks. Sixteen entries cover every modifier kind used by the
    /// request-campaign pools.
    /// </summary>
    private static readonly LegacyUpgradeTemplate[] SignificantUpgrades =
    [
        new("passenger-charter", "Passenger Charter", "Comfort, cadence, and fares that passengers will actually pay.", LegacyModifierKind.PassengerRevenue, 10m),
        new("freight-office", "Freight Office", "A sharper commercial desk for coal, goods, oil, steel, and products.", LegacyModifierKind.CargoRevenue, 10m),
        new("goods-forwarding", "Goods Forwarding", "Merchants trust the railway with finished goods and urgent consignments.", LegacyModifierKind.GoodsRevenue, 10m),
        new("colliery-agent", "Colliery Agent", "Long relationships with mine owners secure stronger coal rates.", LegacyModifierKind.CoalRevenue, 10m),
        new("oil-brokerage", "Oil Brokerage", "Specialist contracts extract more value from every tank wagon.", LegacyModifierKind.OilRevenue, 10m),
        new("steel-syndicate", "Steel Syndicate", "Mills and foundries pay a premium for dependable steel movements.", LegacyModifierKind.SteelRevenue, 10m),
        new("permanent-way-gang", "Permanent Way Gang", "Surveyors and crews who make difficult routes less painful.", LegacyModifierKind.TrackBuildCost, -8m),
        new("lean-head-office", "Lean Head Office", "A smaller boardroom bill when the railway gets ambitious.", LegacyModifierKind.AdministrationCost, -10m),
        new("depot-discipline", "Depot Discipline", "Maintenance plans written before the boilers start complaining.", LegacyModifierKind.TrainMaintenance, -10m),
        new("warehouse-charter", "Warehouse Charter", "Better yard layouts and stronger goods handling contracts.", LegacyModifierKind.WarehouseCapacity, 15m),
        new("contract-desk", "Contract Desk", "A railway that knows how to price promises.", LegacyModifierKind.ContractReward, 12m),
        new("express-running", "Express Running", "Timetables cut tighter without quite frightening the passengers.", LegacyModifierKind.TrainSpeed, 6m),
        new("municipal-stations", "Municipal Station Grant", "Local authorities share the cost of every new company station.", LegacyModifierKind.StationBuildCost, -10m),
        new("mechanical-handling", "Mechanical Handling", "Modern cranes and disciplined yards turn consignments around faster.", LegacyModifierKind.LoadingSpeed, 10m),
        new("heavy-freight-charter", "Heavy Freight Charter", "Stronger wagons increase the capacity of newly purchased freight carriages.", LegacyModifierKind.FreightCapacity, 10m),
        new("suburban-carriages", "Suburban Carriages", "Improved layouts increase the capacity of newly purchased passenger carriages.", LegacyModifierKind.PassengerCapacity, 10m)
    ];

    /// <summary>
    /// Twelve smaller-magnitude entries. This table has no station cost, loading speed or carriage
    /// capacity kinds.
    /// </summary>
    private static readonly LegacyUpgradeTemplate[] MinorUpgrades =
    [
        new("season-ticketing", "Season Ticketing", "A modest but permanent passenger habit.", LegacyModifierKind.PassengerRevenue, 3m),
        new("coal-agent", "Coal Agent", "A better nose for freight terms.", LegacyModifierKind.CargoRevenue, 3m),
        new("goods-clerks", "Goods Clerks", "Careful handling earns a little more from general goods.", LegacyModifierKind.GoodsRevenue, 3m),
        new("coal-factors", "Coal Factors", "Local factors find slightly better buyers for coal.", LegacyModifierKind.CoalRevenue, 3m),
        new("oil-factors", "Oil Factors", "Better tank-wagon terms improve oil receipts.", LegacyModifierKind.OilRevenue, 3m),
        new("steel-buyers", "Steel Buyers", "Closer mill contacts strengthen steel rates.", LegacyModifierKind.SteelRevenue, 3m),
        new("track-foremen", "Track Foremen", "A little less waste when the picks come out.", LegacyModifierKind.TrackBuildCost, -3m),
        new("paperwork-clerks", "Paperwork Clerks", "Less time and money lost to administration.", LegacyModifierKind.AdministrationCost, -3m),
        new("shed-routines", "Shed Routines", "A small yearly saving in the engine shed.", LegacyModifierKind.TrainMaintenance, -3m),
        new("tidy-yards", "Tidy Yards", "A little extra storage where it matters.", LegacyModifierKind.WarehouseCapacity, 5m),
        new("tender-clerk", "Tender Clerk", "Slightly better terms on future contracts.", LegacyModifierKind.ContractReward, 4m),
        new("hot-bearings", "Hot Bearings", "A tiny improvement to running speed.", LegacyModifierKind.TrainSpeed, 2m)
    ];

    public static LegacyUpgradeDraft CreateDraft(
        LegacyUpgradeDraftReason reason,
        int year,
        string source,
        string seed,
        Guid? companyId = null)
    {
        // PublicContract, PrivateContract and any other reason fall through to the minor table.
        bool significant = reason is LegacyUpgradeDraftReason.ScenarioStart
            or LegacyUpgradeDraftReason.ScenarioWin
            or LegacyUpgradeDraftReason.Decade
            or LegacyUpgradeDraftReason.RequestCampaign;
        // RequestCampaign draws from the source-specific subset of significant upgrades rather
        // than the whole table.
        var pool = reason == LegacyUpgradeDraftReason.RequestCampaign
            ? GetRequestCampaignPool(source)
            : significant ? SignificantUpgrades : MinorUpgrades;
        // Every pool reachable here holds at least three templates, so the draft gets exactly
        // three choices.
        var templates = PickTemplates(pool, seed, reason, year, 3);
        // The template at pick index 2 becomes the wildcard. The re-sort hashes the final ids,
        // including the wildcard suffix. The ordinal ThenBy gives a fixed order if two hashes
        // collide.
        var choices = templates
            .Select((template, index) => template.ToChoice(index == 2))
            .OrderBy(choice => StableDisplayOrder(seed, reason, year, choice.Id))
            .ThenBy(choice => choice.Id, StringComparer.Ordinal)
            .ToList();

        return new LegacyUpgradeDraft
        {
            CompanyId = companyId,
            Reason = reason,
            Year = year,
            Source = source,
            Choices = choices,
        };
    }

    /// <summary>
    /// Any reason without its own label, including values added to the enum later, shows "Legacy
    /// Choice".
    /// </summary>
    public static string FormatReason(LegacyUpgradeDraftReason reason) => reason switch
    {
        LegacyUpgradeDraftReason.ScenarioStart => "Opening Charter",
        LegacyUpgradeDraftReason.Decade => "Decade Legacy",
        LegacyUpgradeDraftReason.ScenarioWin => "Scenario Victory",
        LegacyUpgradeDraftReason.PublicContract => "Public Contract",
        LegacyUpgradeDraftReason.PrivateContract => "Private Contract",
        LegacyUpgradeDraftReason.RequestCampaign => "Request Campaign Complete",
        _ => "Legacy Choice",
    };

    /// <summary>
    /// The order comes from a stable hash of the inputs, so the same seed, reason and year pick the
    /// same templates in every run. If the pool holds fewer than count templates, all of them are
    /// returned.
    /// </summary>
    private static List<LegacyUpgradeTemplate> PickTemplates(
        IReadOnlyList<LegacyUpgradeTemplate> pool,
        string seed,
        LegacyUpgradeDraftReason reason,
        int year,
        int count)
        => pool
            .OrderBy(template => StableDisplayOrder(seed, reason, year, template.Id))
            .Take(Math.Min(count, pool.Count))
            .ToList();

    /// <summary>
    /// This is 32-bit FNV-1a over the UTF-16 chars of "seed|reason|year|id", with the standard
    /// offset basis and prime. The reason is written by its enum name, so renaming an enum member
    /// changes every ordering that uses it.
    /// </summary>
    private static uint StableDisplayOrder(
        string seed,
        LegacyUpgradeDraftReason reason,
        int year,
        string choiceId)
    {
        // Unchecked lets the multiply wrap modulo 2^32 instead of throwing if the project builds
        // with overflow checking.
        unchecked
        {
            uint hash = 2166136261u;
            string key = $"{seed}|{reason}|{year}|{choiceId}";
            for (int i = 0; i < key.Length; i++)
            {
                hash ^= key[i];
                hash *= 16777619u;
            }
            return hash;
        }
    }

    /// <summary>
    /// Each known campaign source maps to three modifier kinds, and the pool is every significant
    /// template of those kinds.
    /// </summary>
    private static IReadOnlyList<LegacyUpgradeTemplate> GetRequestCampaignPool(string source)
    {
        LegacyModifierKind[] kinds = source switch
        {
            "Frontier Development" => [LegacyModifierKind.TrackBuildCost, LegacyModifierKind.StationBuildCost, LegacyModifierKind.TrainSpeed],
            "Industrial Commission" => [LegacyModifierKind.CargoRevenue, LegacyModifierKind.LoadingSpeed, LegacyModifierKind.FreightCapacity],
            "Municipal Railway Campaign" => [LegacyModifierKind.PassengerRevenue, LegacyModifierKind.PassengerCapacity, LegacyModifierKind.StationBuildCost],
            "War Department Mobilisation" => [LegacyModifierKind.CargoRevenue, LegacyModifierKind.SteelRevenue, LegacyModifierKind.FreightCapacity],
            "Great Exhibition" => [LegacyModifierKind.PassengerRevenue, LegacyModifierKind.PassengerCapacity, LegacyModifierKind.TrainSpeed],
            "Port Export Charter" => [LegacyModifierKind.GoodsRevenue, LegacyModifierKind.WarehouseCapacity, LegacyModifierKind.CargoRevenue],
            "Royal Mail Franchise" => [LegacyModifierKind.TrainSpeed, LegacyModifierKind.LoadingSpeed, LegacyModifierKind.ContractReward],
            "Passenger Excursion" => [LegacyModifierKind.PassengerRevenue, LegacyModifierKind.PassengerCapacity, LegacyModifierKind.TrainSpeed],
            "Industrial Emergency" => [LegacyModifierKind.CargoRevenue, LegacyModifierKind.LoadingSpeed, LegacyModifierKind.FreightCapacity],
            "Investor Tour" => [LegacyModifierKind.AdministrationCost, LegacyModifierKind.ContractReward, LegacyModifierKind.TrainMaintenance],
            _ => [],
        };

        // Each kind appears once in the significant table, so a known source yields exactly three
        // templates. For example, "Frontier Development" yields permanent-way-gang,
        // municipal-stations and express-running. An unknown source yields none.
        var matching = SignificantUpgrades.Where(template => kinds.Contains(template.Kind)).ToList();
        // Fewer than three matches would leave the draft short, so the whole significant table is
        // used instead.
        return matching.Count >= 3 ? matching : SignificantUpgrades;
    }

    private static string FormatEffect(LegacyModifierKind kind, decimal percent)
    {
        // The three format sections print positives with a plus sign, negatives with a minus sign,
        // and zero as "0". For example, -6 gives "-6%" and 7 gives "+7%".
        string value = $"{percent:+0;-0;0}%";
        // Kinds without a case here, such as StationBuildCost or LoadingSpeed, fall to the default
        // and print the raw enum name, as in "+10% StationBuildCost".
        return kind switch
        {
            LegacyModifierKind.PassengerRevenue => value + " passenger revenue",
            LegacyModifierKind.CargoRevenue => value + " all freight revenue",
            LegacyModifierKind.GoodsRevenue => value + " goods revenue",
            LegacyModifierKind.CoalRevenue => value + " coal revenue",
            LegacyModifierKind.OilRevenue => value + " oil revenue",
            LegacyModifierKind.SteelRevenue => value + " steel revenue",
            LegacyModifierKind.TrainSpeed => value + " train speed",
            LegacyModifierKind.TrainMaintenance => value + " train maintenance",
            LegacyModifierKind.AdministrationCost => value + " administration cost",
            LegacyModifierKind.WarehouseMaintenance => value + " warehouse maintenance",
            LegacyModifierKind.WarehouseCapacity => value + " warehouse capacity",
            LegacyModifierKind.TrackBuildCost => value + " track build cost",
            LegacyModifierKind.ContractReward => value + " contract rewards",
            _ => $"{value} {kind}",
        };
    }
}
