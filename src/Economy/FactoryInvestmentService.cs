/*
 * Runs the subscription funding lifecycle for industrial sites. Each site gets a FactoryInvestment
 * record that starts as Neutral (a site already present at the start) or Scheduled, and a
 * Scheduled record moves through Funding and Construction to Open, or to Failed and Abandoned.
 * Initialize and QueueNewSites create records and stagger their due months. TryOpenDueProposals
 * and AdvanceYear, called as the clock moves, close expired funding rounds, open prospectuses
 * within spacing and concurrency limits, and finish construction. Commitments move cash out of
 * company treasuries and player cash. On resolution they are allotted into 100 shares, and that
 * ledger drives service factors, dividends, trading and share price. Dates are handled as month
 * indexes (year × 12 + month − 1), with each month taking five seconds of clock time.
 */
using ValteBex.Auctions;
using ValteBex.Core;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Economy;

public static class FactoryInvestmentService
{
    /// <summary>
    /// IsVisible uses this horizon: a scheduled or failed site at the head of its pipeline is shown
    /// once its projected opening year is at most five years ahead.
    /// </summary>
    public const int VisibilityHorizonYears = 5;
    /// <summary>
    /// A proposal opened in year Y closes funding in Y + 2, in the month it opened. The provisional
    /// completion year is Y + 3, which adds ConstructionYears.
    /// </summary>
    private const int FundingWindowYears = 2;
    private const int ConstructionYears = 1;
    private const int RetryDelayYears = 3;
    private const int FirstProposalDelayYears = 2;
    /// <summary>
    /// Used in two ways: as a year offset for first proposal dates in Initialize and QueueNewSites,
    /// and as the minimum gap between completion years enforced by ReserveOpeningYear.
    /// </summary>
    private const int MinimumOpeningIntervalYears = 2;
    /// <summary>
    /// A scheduled proposal may be held back for at most this many months beyond its due month. The
    /// limit is stored as LatestProposalMonthIndex = due + 24.
    /// </summary>
    private const int ReadinessDeferralLimitMonths = 24;
    /// <summary>
    /// Successive prospectus openings are at least three months apart. Multiplied by the
    /// two-prospectus limit this gives the six-month slot width used when spreading initial and
    /// newly queued sites.
    /// </summary>
    private const int MinimumProspectusSpacingMonths = 3;
    private const int MaximumConcurrentProspectuses = 2;
    /// <summary>
    /// Both radii are measured with HexDistance. Equivalent established sites within 30 hexes count
    /// as competition, and those within 20 hexes demand the larger capacity lead.
    /// </summary>
    private const int LocalCompetitionRadius = 30;
    private const int CloseCompetitionRadius = 20;
    /// <summary>
    /// Every successful flotation is divided into exactly 100 shares, so share counts read directly
    /// as percentages in dividend and service-factor formulas.
    /// </summary>
    private const int SharesPerFlotation = 100;
    /// <summary>
    /// Service factor curve: below 5% of the target a holder gets the public factor 0.10. At 5% it
    /// gets 0.25, rising linearly to 1.0 at 50% or more.
    /// </summary>
    public const decimal MinimumServiceInvestmentRatio = 0.05m;
    public const decimal FullServiceInvestmentRatio = 0.50m;
    public const decimal MinimumInvestorServiceFactor = 0.25m;
    public const decimal PublicServiceFactor = 0.10m;
    public const decimal BaselineLocalTradeUtilization = 0.30m;
    public const decimal PublicFactoryIncomeMargin = 0.10m;
    public const decimal InitialListingCapacityMultiple = 0.75m;
    public const decimal ListingBookValueFloor = 500m;
    public const decimal PublicListingScale = 10m;
    /// <summary>
    /// Three quarters of each year's profit is paid out as dividends, and the rest is retained
    /// towards capability upgrades.
    /// </summary>
    private const decimal DividendRatio = .75m;
    /// <summary>
    /// A candidate site must out-produce each nearby equivalent site by 1.25×, or by 1.5× when it
    /// is close or when several alternatives exist. Otherwise it is abandoned.
    /// </summary>
    private const decimal LocalCapacityAdvantage = 1.25m;
    private const decimal CloseCapacityAdvantage = 1.50m;

    public static void Initialize(GameState state, bool tryOpenDueProposals = true)
    {
        // Safe to call repeatedly: factories that already have a record are skipped, so only sites
        // without one get a record here.
        state.FactoryInvestments ??= new FactoryInvestmentState();
        foreach (var factory in state.World.Factories)
        {
            if (state.FactoryInvestments.Investments.ContainsKey(factory.Id))
                continue;
            // && binds tighter than ||. Public sites are therefore always neutral, while Automatic
            // sites are neutral only if they were already available by the starting year.
            if (factory.OpeningMode == FactoryOpeningMode.Public || factory.OpeningMode == FactoryOpeningMode.Automatic && factory.AvailableFromYear <= state.StartingYear)
            {
                state.FactoryInvestments.Investments[factory.Id] = new FactoryInvestment
                {
                    FactoryId = factory.Id,
                    // Established sites are neutral facilities that simply exist at
                    // the start of the game.
                    Status = FactoryFundingStatus.Neutral,
                    ProposalYear = state.StartingYear,
                };
                continue;
            }

            // An authored positive ProspectusYear wins. Otherwise the proposal comes two years
            // before availability, but no earlier than two years after the start. Example: start
            // 1830 and available 1840 gives 1838; available 1831 gives 1832.
            var proposalYear = factory.ProspectusYear is > 0 ? factory.ProspectusYear.Value : Math.Max(state.StartingYear + MinimumOpeningIntervalYears, factory.AvailableFromYear - MinimumOpeningIntervalYears);
            var investment = CreateInvestment(state, factory, proposalYear);
            state.FactoryInvestments.Investments[factory.Id] = investment;
            // Hiding the availability year makes IsOpen false until OpenFactory writes the real
            // opening year.
            factory.AvailableFromYear = int.MaxValue;
        }

        // A second pass turns neutral automatic processors into prospectuses when the scenario
        // demands processor prospectuses, or when their raw inputs are not yet available.
        foreach (var producer in state.World.Factories.Where(factory => factory.Kind == FactoryKind.Processor))
        {
            if (producer.OpeningMode != FactoryOpeningMode.Automatic)
                continue;

            var existing = Get(state, producer.Id);
            // Skipped when there is no neutral record, or when prospectuses are optional and the
            // inputs already exist. The latter part reads (!Require && HasAvailableInputs) through
            // operator precedence.
            if (existing is null || existing.Status != FactoryFundingStatus.Neutral
                || !state.RequireProcessorFactoryProspectuses && HasAvailableInputs(state, producer))
                continue;

            state.FactoryInvestments.Investments[producer.Id] = CreateInvestment(
                state,
                producer,
                state.StartingYear + MinimumOpeningIntervalYears);
            producer.AvailableFromYear = int.MaxValue;
        }

        // Redundant generated prospectuses are abandoned before entitlements and listings are
        // built, so abandoned sites get neither.
        AbandonRedundantGeneratedProspectuses(state);
        foreach (var factory in state.World.Factories)
        {
            var investment = Get(state, factory.Id);
            // Open funded sites give every company its service factor, and producer supply is
            // initialized for each company.
            if (investment is { Status: FactoryFundingStatus.Open, FundingTarget: > 0m })
                ApplyCompanyServiceEntitlements(state, factory, investment);
            var listing = Get(state, factory.Id);
            // Sites that are open now get their dividend schedule, operating start and share
            // listing prepared.
            if (listing != null && IsOpen(state, factory, state.CurrentYear))
                EnsureMarketListing(state, factory, listing);
        }
        SpreadInitialProspectuses(state);
        // QueueNewSites passes false so that freshly queued sites cannot open a prospectus during
        // the same call.
        if (tryOpenDueProposals)
            TryOpenDueProposals(state);
    }

    private static void SpreadInitialProspectuses(GameState state)
    {
        // Runs once per game: only with generated settlement naming, only in the starting year,
        // and never again after the flag at the end is set.
        if (!state.SeparateGeneratedProducerSettlementNames || state.InitialFactoryProspectusesSpread || state.CurrentYear != state.StartingYear)
            return;

        // Producers take slots first, then processors, each group ordered by due month and then
        // name. Scenario-reserved sites keep their own timing.
        var scheduledProducers = state.World.Factories
            .Select(factory => new { Factory = factory, Investment = Get(state, factory.Id) })
            .Where(item => item.Factory.OpeningMode == FactoryOpeningMode.Automatic && item.Investment?.Status == FactoryFundingStatus.Scheduled)
            .Where(item => !IsReservedForScenarioFunding(state, item.Factory))
            .OrderBy(item => item.Factory.Kind == FactoryKind.Producer ? 0 : 1)
            .ThenBy(item => GetDueMonthIndex(item.Investment!))
            .ThenBy(item => item.Factory.Name)
            .ToList();

        // The first slot is January two years after the start. Example: start 1830 gives
        // ToMonthIndex(1832, 1) = 21984.
        var nextAvailableMonthIndex = ToMonthIndex(state.StartingYear + FirstProposalDelayYears, 1);
        foreach (var item in scheduledProducers)
        {
            var investment = item.Investment!;
            // Producers take the next slot regardless of their own due month. A processor is never
            // moved earlier than its own due month.
            var monthIndex = item.Factory.Kind == FactoryKind.Producer
                ? nextAvailableMonthIndex
                : Math.Max(nextAvailableMonthIndex, GetDueMonthIndex(investment));
            SetDueMonthIndex(investment, monthIndex);
            // The readiness deferral window is restarted from the new slot.
            investment.LatestProposalMonthIndex = monthIndex + ReadinessDeferralLimitMonths;
            investment.ConstructionCompletionYear = investment.ProposalYear + FundingWindowYears + ConstructionYears;
            // Example: a slot at 21984 makes the next free slot 21990 (July 1832), since each slot
            // is 3 × 2 months wide.
            nextAvailableMonthIndex = monthIndex + MinimumProspectusSpacingMonths * MaximumConcurrentProspectuses;
        }

        state.InitialFactoryProspectusesSpread = true;
    }

    /// <summary>
    /// Returns null when the factory has no record. Callers treat null as "use the factory's own
    /// AvailableFromYear rules".
    /// </summary>
    public static FactoryInvestment? Get(GameState state, Guid factoryId) => state.FactoryInvestments.Investments.GetValueOrDefault(factoryId);

    /// <summary>A new works must join the
    /// deferred ready-site pipeline rather than invite immediately next turn.</summary>
    public static void QueueNewSites(GameState state, IEnumerable<Factory> factories)
    {
        // Duplicates in the input are dropped so no site gets two slots.
        var newSites = factories.DistinctBy(factory => factory.Id).ToList();
        if (newSites.Count == 0)
            return;

        var newSiteIds = newSites.Select(factory => factory.Id).ToHashSet();
        foreach (var factory in newSites)
        {
            // Availability is pushed at least four years past both the current and the starting
            // year. Initialize then derives the proposal year as availability − 2, unless a
            // ProspectusYear is authored.
            factory.AvailableFromYear = Math.Max(
                state.CurrentYear + FundingWindowYears + MinimumOpeningIntervalYears,
                state.StartingYear + FundingWindowYears + MinimumOpeningIntervalYears);
            // A new producer starts with an empty supply pool.
            if (factory.Kind == FactoryKind.Producer)
                factory.ProducerSupplyPool = 0m;
        }

        // Only factories without a record receive one. Existing records stay unchanged, and no
        // proposal is opened in this call.
        Initialize(state, tryOpenDueProposals: false);

        // New sites are slotted per prospectus category, behind the latest scheduled or failed due
        // month of already queued sites in that category.
        foreach (var categoryGroup in newSites.GroupBy(GetProspectusCategory))
        {
            // When the category has no queued sites, the default is chosen so that adding one slot
            // width gives exactly current + 24 months.
            var activeCategoryPosition = state.World.Factories
                .Where(factory => !newSiteIds.Contains(factory.Id))
                .Where(factory => GetProspectusCategory(factory) == categoryGroup.Key)
                .Select(factory => Get(state, factory.Id))
                .Where(investment => investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
                .Select(investment => GetDueMonthIndex(investment!))
                .DefaultIfEmpty(GetCurrentMonthIndex(state) + ReadinessDeferralLimitMonths - MinimumProspectusSpacingMonths * MaximumConcurrentProspectuses)
                .Max();

            // Example: current index 21990 with an empty category gives a default of 22008, so the
            // first new site is due at max(22014, 22014) = 22014. Later sites follow every six
            // months.
            var nextAvailableMonthIndex = Math.Max(
                GetCurrentMonthIndex(state) + ReadinessDeferralLimitMonths,
                activeCategoryPosition + MinimumProspectusSpacingMonths * MaximumConcurrentProspectuses);
            foreach (var factory in categoryGroup.OrderBy(factory => GetDueMonthIndex(Get(state, factory.Id)!)).ThenBy(factory => factory.Name))
            {
                var investment = Get(state, factory.Id)!;
                // SetDueMonthIndex writes the retry fields for a failed record. Otherwise it
                // rewrites the proposal year and month together with the deadline and completion
                // years.
                SetDueMonthIndex(investment, nextAvailableMonthIndex);
                investment.LatestProposalMonthIndex = nextAvailableMonthIndex + ReadinessDeferralLimitMonths;
                nextAvailableMonthIndex += MinimumProspectusSpacingMonths * MaximumConcurrentProspectuses;
            }
        }
    }

    public static bool IsOpen(GameState? state, Factory factory, int currentYear)
    {
        // With a record, only Neutral or Open sites whose availability year has arrived count as
        // open. Scheduled, Funding, Construction and other states are closed.
        if (state != null && Get(state, factory.Id) is { } investment)
            return investment.Status is FactoryFundingStatus.Neutral or FactoryFundingStatus.Open && factory.AvailableFromYear <= currentYear;
        // Without a record (or without a state), prospectus-mode sites are never open, and other
        // modes open by availability year.
        return factory.OpeningMode != FactoryOpeningMode.Prospectus && factory.AvailableFromYear <= currentYear;
    }

    public static bool IsVisible(GameState? state, Factory factory, int currentYear)
    {
        if (state != null && Get(state, factory.Id) is { } investment)
        {
            // Funding, Construction and Open sites are always shown. Scheduled sites are shown
            // when reserved by the scenario, or when they head their pipeline within the horizon.
            // Failed sites are shown under the pipeline-head rule only, and Abandoned sites never.
            // Neutral sites fall to the default arm and use their availability year.
            return investment.Status switch
            {
                FactoryFundingStatus.Funding or FactoryFundingStatus.Construction or FactoryFundingStatus.Open => true,
                FactoryFundingStatus.Scheduled => IsReservedForScenarioFunding(state, factory)
                    || IsProspectusPipelineHead(state, factory)
                    && ProjectedOpeningYear(investment) <= currentYear + VisibilityHorizonYears,
                FactoryFundingStatus.Failed => IsProspectusPipelineHead(state, factory)
                    && ProjectedOpeningYear(investment) <= currentYear + VisibilityHorizonYears,
                FactoryFundingStatus.Abandoned => false,
                _ => factory.AvailableFromYear <= currentYear + VisibilityHorizonYears,
            };
        }

        return factory.AvailableFromYear <= currentYear + VisibilityHorizonYears;
    }

    /// <summary>
    /// Scheduled sites use the stored completion year, or proposal + 3 when none is set. Failed
    /// sites use retry + 3, so a retry in 1840 projects 1843.
    /// </summary>
    private static int ProjectedOpeningYear(FactoryInvestment investment)
        => investment.Status switch
        {
            FactoryFundingStatus.Scheduled => investment.ConstructionCompletionYear > 0
            ? investment.ConstructionCompletionYear
            : investment.ProposalYear + FundingWindowYears + ConstructionYears,
            FactoryFundingStatus.Failed => investment.RetryYear + FundingWindowYears + ConstructionYears,
            _ => investment.ConstructionCompletionYear,
        };

    public static bool IsCityOpen(GameState? state, World.World world, City city, int currentYear)
    {
        // A city sharing a factory's location is gated by that factory. The first factory found at
        // the location in list order decides.
        var factory = world.Factories.FirstOrDefault(factory => factory.Location == city.Location);
        return currentYear >= city.AvailableFromYear && (factory == null || IsOpen(state, factory, currentYear));
    }

    public static bool IsCityVisible(GameState? state, World.World world, City city, int currentYear)
    {
        var factory = world.Factories.FirstOrDefault(factory => factory.Location == city.Location);
        // Cities with no factory at their location are always visible.
        return factory == null || IsVisible(state, factory, currentYear);
    }

    public static City? GetProducerMarketCity(World.World world, Factory factory)
    {
        // A linked city id that no longer matches any city falls through to the nearest-city
        // search.
        if (factory.ProducerCityId is { } cityId &&
            world.Cities.FirstOrDefault(city => city.Id == cityId) is { } linked)
        {
            return linked;
        }

        // Without a linked city, fall back to the nearest one.
        return world.Cities.OrderBy(city => Math.Max(Math.Abs(city.Location.Q - factory.Location.Q), Math.Abs(city.Location.R - factory.Location.R))).ThenBy(city => city.Name).FirstOrDefault();
    }

    public static string GetAvailabilityText(GameState? state, Factory factory)
    {
        if (state != null && Get(state, factory.Id) is { } investment)
        {
            // Arm order matters: the scenario-reserved Scheduled arm must come before the general
            // Scheduled arm. Funding after a failure is labelled a second round.
            return investment.Status switch
            {
                FactoryFundingStatus.Neutral => factory.AvailableFromYear <= state.CurrentYear ? "Open" : $"Opens {factory.AvailableFromYear}",
                FactoryFundingStatus.Open => "Open",
                FactoryFundingStatus.Scheduled when IsReservedForScenarioFunding(state, factory) => "Prospectus queued",
                FactoryFundingStatus.Scheduled => $"Prospectus {FormatMonthYear(investment.ProposalMonth, investment.ProposalYear)}",
                FactoryFundingStatus.Funding when investment.FailureCount > 0 => $"Second round funding closes in {investment.DeadlineYear}",
                FactoryFundingStatus.Funding => $"Funding until {investment.DeadlineYear}",
                FactoryFundingStatus.Construction => $"Under construction: opens {investment.ConstructionCompletionYear}",
                FactoryFundingStatus.Failed => $"Funding retry {FormatMonthYear(investment.RetryMonth, investment.RetryYear)}",
                _ => "Awaiting funding",
            };
        }

        // Without a record, int.MaxValue marks a site held for funding.
        return factory.AvailableFromYear == int.MaxValue ? "Awaiting funding" : $"Opens {factory.AvailableFromYear}";
    }

    public static void AdvanceYear(GameState state)
    {
        // Runs first so that due funding rounds resolve and a new prospectus can open before
        // returns are paid. TryOpenDueProposals also resolves deadlines, so the loop below mostly
        // handles construction.
        TryOpenDueProposals(state);

        PayScheduledReturns(state);

        // Name order keeps resolution, notices and random-free hashing outcomes in a stable order.
        // A round resolved here gets a completion year of at least next year, so it does not also
        // open in this pass.
        foreach (var factory in state.World.Factories.OrderBy(item => item.Name))
        {
            if (!state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment))
                continue;

            if (investment.Status == FactoryFundingStatus.Funding && IsFundingDeadlineDue(state, investment))
                ResolveProposal(state, factory, investment);
            else if (investment.Status == FactoryFundingStatus.Construction && state.CurrentYear >= investment.ConstructionCompletionYear)
                OpenFactory(state, factory, investment);
        }
    }

    private static void EnsureDividendSchedule(GameState state, FactoryInvestment investment)
    {
        // A schedule already on January (a positive index divisible by 12) is left alone. Anything
        // else is reset.
        if (investment.DividendPaymentMonth == 1 && investment.NextDividendMonthIndex > 0
            && investment.NextDividendMonthIndex % 12 == 0)
        {
            return;
        }

        var currentMonthIndex = GetCurrentMonthIndex(state);
        investment.DividendPaymentMonth = 1;
        // Snaps to January of the current year and then moves strictly past now. Example: July
        // 1832 (21990) gives 21984, which is not after now, so the result is 21996 (January 1833).
        // A call in January itself also lands on the following January.
        investment.NextDividendMonthIndex = currentMonthIndex / 12 * 12;
        if (investment.NextDividendMonthIndex <= currentMonthIndex)
            investment.NextDividendMonthIndex += 12;
    }

    public static bool PayScheduledReturns(GameState state)
    {
        var currentMonthIndex = GetCurrentMonthIndex(state);
        // Guards against paying twice within one month index, whatever the caller's frequency.
        if (state.FactoryInvestments.LastDividendCheckMonthIndex == currentMonthIndex)
            return false;
        state.FactoryInvestments.LastDividendCheckMonthIndex = currentMonthIndex;

        var paid = false;
        foreach (var factory in state.World.Factories.OrderBy(item => item.Name))
        {
            // Only listed sites that are currently open pay. Sites under construction or scheduled
            // are skipped even if they have a ledger.
            if (!(state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment) && investment.IsPublicListing) || !IsOpen(state, factory, state.CurrentYear))
                continue;
            EnsureDividendSchedule(state, investment);
            if (currentMonthIndex < investment.NextDividendMonthIndex)
                continue;
            // One payment per call. PayAnnualReturn also refuses a second settlement in the same
            // calendar year.
            PayAnnualReturn(state, factory, investment);
            // Catch up after a long advance.
            while (investment.NextDividendMonthIndex <= currentMonthIndex)
                investment.NextDividendMonthIndex += 12;
            paid = true;
        }

        return paid;
    }

    /// <summary>
    /// Tries every record without the schedule check. PayAnnualReturn still skips unlisted sites
    /// and sites already settled this year.
    /// </summary>
    public static void PayAnnualReturns(GameState state)
    {
        foreach (var factory in state.World.Factories.OrderBy(item => item.Name))
            if (state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment))
                PayAnnualReturn(state, factory, investment);
    }

    public static bool TryOpenDueProposals(GameState state)
    {
        // Expired rounds are resolved even when no new prospectus can open, and the return value
        // reports that.
        var resolvedAny = ResolveDueProposals(state);
        AbandonRedundantGeneratedProspectuses(state);
        // At most two rounds may be in Funding at once.
        if (HasReachedConcurrentProspectusLimit(state))
            return resolvedAny;

        var currentMonthIndex = GetCurrentMonthIndex(state);
        // int.MinValue means no prospectus has opened yet. Example: last 21984 and current 21986
        // is below 21987, so the call waits.
        if (state.FactoryInvestments.LastProspectusMonthIndex != int.MinValue && currentMonthIndex < state.FactoryInvestments.LastProspectusMonthIndex + MinimumProspectusSpacingMonths)
            return resolvedAny;

        // Only the earliest queued site of each category not already funding can open, so each
        // category has at most one active round.
        var pipelineHeadIds = GetProspectusPipelineHeadIds(state);
        // Due pipeline heads lacking raw inputs are pushed to next month. Their deferral deadline
        // is extended to at least 24 months from that new date, so missing inputs do not use up
        // the readiness window.
        foreach (var item in state.World.Factories
            .Select(factory => new { Factory = factory, Investment = Get(state, factory.Id) })
            .Where(item => item.Investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .Where(item => pipelineHeadIds.Contains(item.Factory.Id))
            .Where(item => GetDueMonthIndex(item.Investment!) <= currentMonthIndex)
            .Where(item => !HasAvailableInputs(state, item.Factory))
            .ToList())
        {
            SetDueMonthIndex(item.Investment!, currentMonthIndex + 1);
            item.Investment!.LatestProposalMonthIndex = Math.Max(item.Investment.LatestProposalMonthIndex, currentMonthIndex + 1 + ReadinessDeferralLimitMonths);
        }

        // Of the due heads with inputs, the earliest due month wins, then the name. At most one
        // prospectus opens per call.
        var candidate = state.World.Factories
            .Select(factory => new { Factory = factory, Investment = Get(state, factory.Id) })
            .Where(item => item.Investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .Where(item => pipelineHeadIds.Contains(item.Factory.Id))
            .Where(item => GetDueMonthIndex(item.Investment!) <= currentMonthIndex)
            .Where(item => HasAvailableInputs(state, item.Factory))
            .OrderBy(item => GetDueMonthIndex(item.Investment!))
            .ThenBy(item => item.Factory.Name)
            .FirstOrDefault();
        if (candidate?.Investment is not null)
        {
            var investment = candidate.Investment;
            EnsureDeferralDeadline(investment);
            // While companies exist but none can subscribe, the proposal slips one month at a
            // time. It never slips beyond LatestProposalMonthIndex, after which it opens
            // regardless.
            if (investment.UseReadinessDeferral && state.Companies.Count > 0
                && currentMonthIndex < investment.LatestProposalMonthIndex
                && !HasEligibleSubscriber(state))
            {
                SetDueMonthIndex(investment, Math.Min(currentMonthIndex + 1, investment.LatestProposalMonthIndex));
                return resolvedAny;
            }

            OpenProposal(state, candidate.Factory, investment);
            state.FactoryInvestments.LastProspectusMonthIndex = currentMonthIndex;
            // Every later scheduled or failed site is pushed to at least three months after this
            // opening, spaced three months apart.
            SpaceFollowingProspectuses(state, currentMonthIndex + MinimumProspectusSpacingMonths);
            return true;
        }

        return resolvedAny;
    }

    private static bool ResolveDueProposals(GameState state)
    {
        var resolvedAny = false;
        foreach (var factory in state.World.Factories.OrderBy(item => item.Name))
        {
            // Name order fixes the order of refunds and notices when several rounds close
            // together.
            if (!(state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment)
                && investment.Status == FactoryFundingStatus.Funding
                && IsFundingDeadlineDue(state, investment)))
            {
                continue;
            }

            ResolveProposal(state, factory, investment);
            resolvedAny = true;
        }

        return resolvedAny;
    }

    /// <summary>
    /// The deadline falls in the proposal month of DeadlineYear. Example: a March 1832 proposal
    /// closes once the clock reaches March 1834.
    /// </summary>
    private static bool IsFundingDeadlineDue(GameState state, FactoryInvestment investment)
        => GetCurrentMonthIndex(state) >= ToMonthIndex(investment.DeadlineYear, NormalizeMonth(investment.ProposalMonth));

    public static void SetCommitment(GameState state, Guid companyId, Guid factoryId, decimal requestedTotal)
    {
        // Single throws when the company id is unknown.
        var company = state.Companies.Single(item => item.Id == companyId);
        var investment = state.FactoryInvestments.Investments.GetValueOrDefault(factoryId) ?? throw new InvalidOperationException("This works has no investment proposal.");
        if (investment.Status != FactoryFundingStatus.Funding)
            throw new InvalidOperationException("This works is not currently accepting subscriptions.");
        if (company.IsInReceivership)
            throw new InvalidOperationException("A company in receivership cannot invest.");

        var previous = investment.CompanyCommitments.GetValueOrDefault(companyId);
        // The request is a new total, not an increment. It is clamped to 0..CompanyCap and rounded
        // to hundreds, and only the difference moves. Example: 1,000 held, 2,340 requested gives
        // 2,300, so 1,300 more is spent.
        var requested = RoundToHundred(Math.Clamp(requestedTotal, 0m, investment.CompanyCap));
        var delta = requested - previous;
        if (delta > 0)
            company.SpendTreasury(delta);
        else if (delta < 0)
            company.AddToTreasury(-delta);

        // Zero removes the entry, so dictionaries hold only positive commitments.
        if (requested <= 0) investment.CompanyCommitments.Remove(companyId);
        else investment.CompanyCommitments[companyId] = requested;
        // The first company to subscribe leads the works; a lead that withdraws gives the title up.
        if (requested > 0) investment.LeadCompanyId ??= companyId;
        else if (investment.LeadCompanyId == companyId) investment.LeadCompanyId = null;
    }

    public static void SetPersonalCommitment(GameState state, Guid playerId, Guid factoryId, decimal requestedTotal)
    {
        var player = state.Players.Single(item => item.Id == playerId);
        var investment = state.FactoryInvestments.Investments.GetValueOrDefault(factoryId) ?? throw new InvalidOperationException("This works has no investment proposal.");
        if (investment.Status != FactoryFundingStatus.Funding)
            throw new InvalidOperationException("This works is not currently accepting subscriptions.");

        var previous = investment.PlayerCommitments.GetValueOrDefault(playerId);
        // Personal commitments use the same company cap and rounding. Cash is checked before any
        // change, so a failed top-up leaves the commitment as it was.
        var requested = RoundToHundred(Math.Clamp(requestedTotal, 0m, investment.CompanyCap));
        var delta = requested - previous;
        if (delta > 0)
        {
            if (player.Cash < delta)
                throw new InvalidOperationException($"{player.Name} needs {delta:C0} more personal cash.");
            player.Cash -= delta;
        }
        else if (delta < 0)
            player.Cash += -delta;

        if (requested <= 0) investment.PlayerCommitments.Remove(playerId);
        else investment.PlayerCommitments[playerId] = requested;
    }

    public static decimal GetMinimumServiceInvestment(FactoryInvestment investment) =>
        Math.Ceiling(investment.FundingTarget * MinimumServiceInvestmentRatio / 100m) * 100m;

    public static decimal GetCommitmentForPercent(FactoryInvestment investment, int percent)
    {
        // Percent is clamped to 0..50. From 5% upward the amount is raised to the service minimum.
        // Example: 5% of 12,500 gives 625, which rounds to 600, and is lifted to 700.
        percent = Math.Clamp(percent, 0, 50);
        var amount = RoundToHundred(investment.FundingTarget * percent / 100m);
        return percent >= 5 ? Math.Max(amount, GetMinimumServiceInvestment(investment)) : amount;
    }

    public static decimal GetCompanyServiceFactor(FactoryInvestment investment, Guid companyId)
    {
        EnsureShareLedger(investment);
        // Once shares are allotted, the share count decides. Before that, the larger of allocated
        // and invested capital is used.
        if (investment.ShareLedgerInitialized)
            return GetServiceFactorForShareCount(investment.CompanyShares.GetValueOrDefault(companyId));

        return GetServiceFactorForCapital(investment, GetCompanyCapitalSupport(investment, companyId));
    }

    /// <summary>
    /// The capital a company backs the works with: the larger of its allocated and its invested
    /// capital, as the service factor reads it before the share ledger exists.
    /// </summary>
    public static decimal GetCompanyCapitalSupport(FactoryInvestment investment, Guid companyId)
        => Math.Max(investment.CompanyAllocatedCapital.GetValueOrDefault(companyId), investment.CompanyCapitalInvested.GetValueOrDefault(companyId));

    /// <summary>
    /// Shares of an open works held by companies and players, the public's shares aside; 0 for a
    /// works without an investment, not open, or whose share ledger cannot be set up yet.
    /// </summary>
    public static int GetOpenShares(GameState state, Guid factoryId)
    {
        var investment = Get(state, factoryId);
        if (investment is null || investment.Status != FactoryFundingStatus.Open)
            return 0;
        // May create the ledger as a side effect when an open site has allocated capital but no
        // ledger yet.
        EnsureShareLedger(investment);
        return investment.CompanyShares.Values.Sum() + investment.PlayerShares.Values.Sum();
    }

    public static decimal GetServiceFactorForShareCount(int shares)
    {
        // Fewer than five shares gives only the public factor 0.10.
        if (shares < 5)
            return PublicServiceFactor;
        // The share percentage is floored to a 5% bracket and mapped linearly from 0.25 at 5% to
        // 1.0 at 50%. Example: 23 shares gives bracket 0.20, bonus 0.15 / 0.45, factor 0.25 +
        // 0.333 × 0.75 = 0.50.
        var percent = Math.Clamp(shares / 100m, 0.05m, 0.50m);
        var bracket = Math.Floor(percent / 0.05m) * 0.05m;
        var bonus = (bracket - 0.05m) / 0.45m;
        return MinimumInvestorServiceFactor + bonus * (1 - MinimumInvestorServiceFactor);
    }

    /// <summary>Transfers factory shares between the public, a player, and the president's railway treasury.</summary>
    public static void TradeShares(GameState state, Guid playerId, Guid factoryId, Guid? companyId, int units)
    {
        // Positive units buy from the public pool, negative units sell back to it.
        if (units == 0)
            throw new InvalidOperationException("Choose at least one factory share.");
        var player = state.Players.Single(item => item.Id == playerId);
        var factory = state.World.Factories.Single(item => item.Id == factoryId);
        var investment = Get(state, factoryId) ?? throw new InvalidOperationException("This works has no shares.");
        // Ensuring the listing first lets open neutral sites, whose ledgers start all-public, be
        // traded.
        EnsureMarketListing(state, factory, investment);
        if (!investment.IsPublicListing || !investment.ShareLedgerInitialized)
            throw new InvalidOperationException("Factory shares can be traded after a successful flotation.");

        // Buying is limited by the public pool. Selling is limited only by the seller's holding.
        if (units > 0 && investment.PublicShares < units)
            throw new InvalidOperationException("The public market does not have enough factory shares.");

        // All units trade at the pre-trade price (at least 1). The price moves only afterwards.
        var price = Math.Max(1m, investment.SharePrice);
        var value = price * Math.Abs(units);
        if (companyId is { } ownerCompanyId)
        {
            var company = state.Companies.Single(item => item.Id == ownerCompanyId);
            if (company.PresidentId != playerId)
                throw new InvalidOperationException("Only the railway president may trade its factory shares.");
            if (company.IsInReceivership)
                throw new InvalidOperationException("A company in receivership cannot trade factory shares.");
            var current = investment.CompanyShares.GetValueOrDefault(ownerCompanyId);
            if (units < 0 && current < -units)
                throw new InvalidOperationException("The railway does not own enough factory shares.");
            // A company trade is paid from or into the railway treasury, not the president's cash.
            if (units > 0) company.SpendTreasury(value);
            else company.AddToTreasury(value);
            SetShareHolding(investment.CompanyShares, ownerCompanyId, current + units);
            // Company holdings set service factors, so entitlements are recomputed after every
            // company trade.
            ApplyCompanyServiceEntitlements(state, factory, investment);
        }
        else
        {
            var current = investment.PlayerShares.GetValueOrDefault(playerId);
            if (units < 0 && current < -units)
                throw new InvalidOperationException("You do not own enough factory shares.");
            if (units > 0)
            {
                if (player.Cash < value)
                    throw new InvalidOperationException($"{player.Name} needs {value:C0} personal cash.");
                player.Cash -= value;
            }
            else
                player.Cash += value;
            SetShareHolding(investment.PlayerShares, playerId, current + units);
        }

        // Subtracting a negative sale returns the shares to the public pool.
        investment.PublicShares -= units;
        investment.SharePrice = ShareTradingPriceService.Project(investment.SharePrice, units);
        // Only personal trades enter the player's trade history.
        if (companyId == null)
            state.StockTradingHistory.Add(new StockTrade
            {
                PlayerId = playerId,
                StockId = factoryId,
                StockName = factory.Name,
                Market = StockTradeMarket.Industry,
                Action = units > 0 ? StockTradeAction.Buy : StockTradeAction.Sell,
                Shares = Math.Abs(units),
                UnitPrice = price,
                TotalValue = value,
                ElapsedSeconds = state.Clock.ElapsedSeconds,
            });
    }

    public static decimal GetServiceFactorForCapital(FactoryInvestment investment, decimal allocated)
    {
        var minimum = GetMinimumServiceInvestment(investment);
        // Capital below the service minimum, or a non-positive target, gets the public factor.
        if (allocated < minimum || investment.FundingTarget <= 0m) return PublicServiceFactor;
        // Uses the same curve as the share-count version, but on allocated / target. Example:
        // 1,200 of 10,000 gives bracket 0.10 and factor 0.25 + (0.05 / 0.45) × 0.75 ≈ 0.333.
        var percent = Math.Clamp(allocated / investment.FundingTarget, 0.05m, 0.50m);
        var bracket = Math.Floor(percent / 0.05m) * 0.05m;
        var bonus = (bracket - 0.05m) / 0.45m;
        return MinimumInvestorServiceFactor + bonus * (1 - MinimumInvestorServiceFactor);
    }

    public static bool UsesCompanyService(GameState state, Factory factory)
    {
        var investment = Get(state, factory.Id);
        return investment != null && investment.Status == FactoryFundingStatus.Open && investment.FundingTarget > 0m;
    }

    public static int GetCompanyProducerSupplyRate(GameState state, Factory factory, Guid companyId)
    {
        var investment = Get(state, factory.Id);
        // Sites that are not open and funded keep the full supply rate for every company.
        if (investment is null || investment.Status != FactoryFundingStatus.Open || investment.FundingTarget <= 0m)
            return factory.ProducerSupplyRate;
        // The rate is scaled by the company's factor, rounded half away from zero, with a floor of
        // 1. Example: rate 12 at factor 0.10 gives 1.2, so 1; at factor 0.50 it gives 6.
        return Math.Max(1, (int)Math.Round(factory.ProducerSupplyRate * GetCompanyServiceFactor(investment, companyId), 0, MidpointRounding.AwayFromZero));
    }

    public static decimal ChargeRoyalty(GameState state, Company company, Factory factory, int units)
    {
        if (units <= 0 || !state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment)) return 0;
        EnsureMarketListing(state, factory, investment);
        // Shipments are recorded before the status check, so listed neutral sites still build
        // shipment history without charging a royalty.
        RecordShipment(investment, units, state.CargoMarket.GetUnitPrice(factory.OutputResource) * units);
        if (investment.Status != FactoryFundingStatus.Open || investment.RoyaltyRate <= 0m) return 0;
        // The fee is market value × royalty rate, rounded to cents. Example: 5 units at 20 with
        // rate 0.08 gives 8.00.
        var fee = Math.Round(state.CargoMarket.GetUnitPrice(factory.OutputResource) * units * investment.RoyaltyRate, 2, MidpointRounding.AwayFromZero);
        if (fee <= 0m) return 0;
        company.PurchaseCargo(fee);
        investment.RoyaltyIncomeThisYear += fee;
        return fee;
    }

    public static int GetAffordableOutputUnits(GameState state, Company company, Factory factory, int requested)
    {
        var investment = Get(state, factory.Id);
        if (investment is not { Status: FactoryFundingStatus.Open } || investment.RoyaltyRate <= 0m) return requested;
        var fee = state.CargoMarket.GetUnitPrice(factory.OutputResource) * investment.RoyaltyRate;
        // Limits units so that the per-unit royalty fits the treasury. Example: treasury 50 at
        // 1.60 per unit gives 31 units.
        return fee <= 0m ? requested : Math.Min(requested, (int)Math.Floor(company.Treasury / fee));
    }

    public static Factory? ForceNextProposal(GameState state)
    {
        // Opens the first eligible pipeline head at once, ignoring due month, spacing and
        // readiness deferral. It does not update LastProspectusMonthIndex or respace the queue.
        AbandonRedundantGeneratedProspectuses(state);
        if (HasReachedConcurrentProspectusLimit(state))
            return null;

        var pipelineHeadIds = GetProspectusPipelineHeadIds(state);
        var factory = state.World.Factories
            .Where(factory => Get(state, factory.Id)?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .Where(factory => pipelineHeadIds.Contains(factory.Id))
            .Where(factory => HasAvailableInputs(state, factory))
            .OrderBy(factory => Get(state, factory.Id)?.ProposalYear)
            .ThenBy(factory => factory.Name)
            .FirstOrDefault();
        if (factory is null)
            return null;
        OpenProposal(state, factory, Get(state, factory.Id)!);
        return factory;
    }

    public static Factory? ForceFundAndOpenNext(GameState state)
    {
        // Takes the first Funding record in world order.
        var factory = state.World.Factories.FirstOrDefault(item => Get(state, item.Id)?.Status == FactoryFundingStatus.Funding);
        if (factory is null)
            return null;
        var investment = Get(state, factory.Id)!;
        // Raising the public commitment to at least the target makes the pledged total reach the
        // full target before resolution.
        investment.PublicCommitment = Math.Max(investment.PublicCommitment, investment.FundingTarget);
        ResolveProposal(state, factory, investment);
        // Completion is forced to this year so that OpenFactory runs now. OpenFactory still defers
        // by a year when inputs are missing.
        investment.ConstructionCompletionYear = state.CurrentYear;
        OpenFactory(state, factory, investment);
        return factory;
    }

    /// <summary>Starts or replaces a proposal for a deliberately designated opening site.</summary>
    public static void OpenScenarioProposal(GameState state, Guid factoryId, decimal fundingTarget, decimal publicFundingAppetite)
    {
        var factory = state.World.Factories.SingleOrDefault(item => item.Id == factoryId)
            ?? throw new InvalidOperationException("The scenario factory was not found.");
        state.FactoryInvestments ??= new FactoryInvestmentState();
        // An existing record is reused, so its failure history is reset below. Otherwise a new one
        // is created with the current year as proposal year.
        var investment = state.FactoryInvestments.Investments.GetValueOrDefault(factoryId) ?? CreateInvestment(state, factory, state.CurrentYear);
        state.FactoryInvestments.Investments[factoryId] = investment;
        if (!HasAvailableInputs(state, factory))
            throw new InvalidOperationException("This works cannot issue a prospectus until both raw materials are available.");
        // A repeated script beat for the same announced funding round is a no-op.
        // Only a materially new proposal resets unallocated subscriptions.
        var target = RoundToHundred(Math.Max(100m, fundingTarget));
        var appetite = Math.Clamp(publicFundingAppetite, 0m, 1m);
        if (investment.Status == FactoryFundingStatus.Funding
            && investment.FundingTarget == target
            && investment.PublicFundingAppetite == appetite)
        {
            return;
        }

        ResetForScenarioProposal(state, investment);
        investment.FundingTarget = target;
        investment.PublicFundingAppetite = appetite;
        // The site stays closed until construction completes under the new round.
        factory.AvailableFromYear = int.MaxValue;
        OpenProposal(state, factory, investment);
    }

    private static void ResetForScenarioProposal(GameState state, FactoryInvestment investment)
    {
        if (investment.Status == FactoryFundingStatus.Funding)
        {
            // Open commitments are simply returned.
            RefundAll(state, investment);
        }
        else
        {
            // A replacement unfinished/failed proposal returns its capital and reverses its book accounting.
            foreach (var pair in investment.CompanyAllocatedCapital)
            {
                state.Companies.FirstOrDefault(company => company.Id == pair.Key)?.AddToTreasury(pair.Value);
                // The allocation is returned and removed from the cumulative invested figure.
                // Example: 3,000 invested with 1,000 allocated leaves 2,000. Zero removes the
                // entry.
                var costBasis = Math.Max(0m, investment.CompanyCapitalInvested.GetValueOrDefault(pair.Key) - pair.Value);
                if (costBasis == 0m) investment.CompanyCapitalInvested.Remove(pair.Key);
                else investment.CompanyCapitalInvested[pair.Key] = costBasis;
            }
            foreach (var pair in investment.PlayerAllocatedCapital)
            {
                var player = state.Players.FirstOrDefault(player => player.Id == pair.Key);
                if (player != null) player.Cash += pair.Value;
            }
        }
        // Everything tied to the old round is wiped and the failure count restarts, leaving a
        // clean Scheduled record for OpenProposal.
        investment.CompanyCommitments.Clear();
        investment.PlayerCommitments.Clear();
        investment.CompanyAllocatedCapital.Clear();
        investment.PlayerAllocatedCapital.Clear();
        investment.PublicCommitment = 0m;
        investment.PublicAllocatedCapital = 0m;
        investment.CompanyShares.Clear();
        investment.PlayerShares.Clear();
        investment.PublicShares = 0;
        investment.ShareLedgerInitialized = false;
        investment.IsPublicListing = false;
        investment.ListingBookValue = 0m;
        investment.FailureCount = 0;
        investment.Status = FactoryFundingStatus.Scheduled;
        // Notices about the replaced round are dropped so they are not shown after the
        // replacement.
        state.FactoryInvestments.PendingNotices.RemoveAll(notice => notice.FactoryId == investment.FactoryId);
    }

    public static void TransferCompanyInterest(GameState state, Guid fromCompanyId, Guid toCompanyId)
    {
        foreach (var investment in state.FactoryInvestments.Investments.Values)
        {
            // The ledger is built first so that share holdings exist to transfer.
            EnsureShareLedger(investment);
            // Each ledger merges the departing company's positive amount into the retaining
            // company's entry.
            Transfer(investment.CompanyCommitments, fromCompanyId, toCompanyId);
            Transfer(investment.CompanyAllocatedCapital, fromCompanyId, toCompanyId);
            Transfer(investment.CompanyCapitalInvested, fromCompanyId, toCompanyId);
            Transfer(investment.CompanyDividendsPaid, fromCompanyId, toCompanyId);
            Transfer(investment.CompanyShares, fromCompanyId, toCompanyId);
            if (investment.LeadCompanyId == fromCompanyId)
                investment.LeadCompanyId = toCompanyId;
            var factory = state.World.Factories.FirstOrDefault(item => item.Id == investment.FactoryId);
            // Inventory pools are merged into the retaining company's inventory, and producer
            // supply counts as initialized if either was.
            if (factory?.CompanyInventories.Remove(fromCompanyId, out var departingInventory) == true)
            {
                var retainingInventory = factory.GetInventory(toCompanyId);
                retainingInventory.ProducerSupplyPool += departingInventory.ProducerSupplyPool;
                retainingInventory.ProducerSupplyInitialized |= departingInventory.ProducerSupplyInitialized;
            }

            if (factory?.CompanyInventories.TryGetValue(toCompanyId, out var retaining) == true)
            {
                // The service factor is recomputed from the merged holdings. A producer's pool is
                // then capped at the capacity of the new supply rate.
                retaining.ServiceCapacityFactor = GetCompanyServiceFactor(investment, toCompanyId);
                if (factory.Kind == FactoryKind.Producer)
                {
                    var retainingRate = GetCompanyProducerSupplyRate(state, factory, toCompanyId);
                    retaining.ProducerSupplyPool = Math.Min(retaining.ProducerSupplyPool, Factory.GetCompanyProducerSupplyCapacity(retainingRate));
                }
            }
        }
    }

    private static FactoryInvestment CreateInvestment(GameState state, Factory factory, int proposalYear)
    {
        // An authored month of 1 to 12 is used. Otherwise a month is derived from the seed,
        // location and name.
        var proposalMonth = factory.ProspectusMonth is >= 1 and <= 12
            ? factory.ProspectusMonth.Value
            : GetDeterministicProposalMonth(state, factory);
        var proposalMonthIndex = ToMonthIndex(proposalYear, proposalMonth);

        if (factory.Kind == FactoryKind.Producer)
        {
            var outputPrice = state.CargoMarket.GetUnitPrice(factory.OutputResource);
            var openingYear = proposalYear + FundingWindowYears + ConstructionYears;
            // Automatic producers have their supply scaled by opening year. Authored producers
            // keep their rate, with a minimum of 1.
            var supplyRate = factory.OpeningMode == FactoryOpeningMode.Automatic
                ? ScaleProducerSupply(Math.Max(1, factory.ProducerSupplyRate), openingYear)
                : Math.Max(1, factory.ProducerSupplyRate);
            factory.ProducerSupplyRate = supplyRate;
            if (factory.ProducerSupplyInitialized)
                factory.InitializeProducerSupply(supplyRate, factory.ProducerSupplyPool);
            // Automatic capability follows the rate: (rate + 3) / 4, clamped to 1..3. So rate 5
            // gives 2 and rate 9 gives 3.
            var capability = factory.OpeningMode == FactoryOpeningMode.Automatic ? Math.Clamp((supplyRate + 3) / 4, 1, 3) : Math.Clamp(factory.ProductionCapability, 1, 3);
            factory.ProductionCapability = capability;
            // Example: capability 2, price 20, rate 5 gives 1,500 + 2,000 + 800 = 4,300. This is
            // inside 2,500..14,000 and rounds to 4,500.
            var cost = RoundToFiveHundred(Math.Clamp(1_500m + capability * 1_000m + outputPrice * supplyRate * 8m, 2_500m, 14_000m));
            var royalty = capability >= 3 ? 0.10m : capability == 2 ? 0.08m : 0.06m;
            // Appetite rises 0.06 per capability level (capability 3 gives 0.90). Deferral,
            // deadline and completion are all derived from the proposal date.
            return ApplyAuthoredTerms(factory, new FactoryInvestment { FactoryId = factory.Id, Status = FactoryFundingStatus.Scheduled, ProposalYear = proposalYear, ProposalMonth = proposalMonth, LatestProposalMonthIndex = proposalMonthIndex + ReadinessDeferralLimitMonths, UseReadinessDeferral = true, DeadlineYear = proposalYear + FundingWindowYears, ConstructionCompletionYear = proposalYear + FundingWindowYears + ConstructionYears, FundingTarget = cost, PublicFundingAppetite = 0.72m + capability * 0.06m, RoyaltyRate = royalty });
        }

        // The recipe cost counts two units of the primary input and one of the secondary.
        var recipeCost = state.CargoMarket.GetUnitPrice(factory.PrimaryInput) * 2m + state.CargoMarket.GetUnitPrice(factory.SecondaryInput);
        var sellingPrice = state.CargoMarket.GetUnitPrice(factory.OutputResource);
        var productionMargin = Math.Max(0m, sellingPrice - recipeCost);
        // Automatic processors take a capability of 1 to 3 from a hash of id and name. Authored
        // ones are clamped.
        var profitabilityCapability = factory.OpeningMode == FactoryOpeningMode.Automatic
            ? 1 + Math.Abs(HashCode.Combine(factory.Id, factory.Name)) % 3
            : Math.Clamp(factory.ProductionCapability, 1, 3);
        factory.ProductionCapability = profitabilityCapability;
        // The royalty tier follows the margin share of the selling price: half or more gives 0.13,
        // a quarter or more gives 0.10, anything lower gives 0.07.
        var royaltyRate = productionMargin >= sellingPrice * 0.50m ? 0.13m
            : productionMargin >= sellingPrice * 0.25m ? 0.10m
            : 0.07m;
        // Example: price 40, recipe 20 (rate 0.13), capability 2 gives 6,000 + 9,000 + 720 + 468 =
        // 16,188, which rounds to 16,000.
        var processorCost = RoundToFiveHundred(Math.Clamp(6_000m + profitabilityCapability * 4_500m + productionMargin * profitabilityCapability * 18m + sellingPrice * royaltyRate * profitabilityCapability * 45m, 8_000m, 60_000m));
        var investorAppetite = royaltyRate >= 0.13m ? 0.88m
            : royaltyRate >= 0.10m ? 0.65m
            : 0.38m;
        // Appetite gains 0.04 per capability level above 1 and is clamped to 0.20..1.0 below.
        investorAppetite += (profitabilityCapability - 1) * 0.04m;
        return ApplyAuthoredTerms(factory, new FactoryInvestment { FactoryId = factory.Id, Status = FactoryFundingStatus.Scheduled, ProposalYear = proposalYear, ProposalMonth = proposalMonth, LatestProposalMonthIndex = proposalMonthIndex + ReadinessDeferralLimitMonths, UseReadinessDeferral = true, DeadlineYear = proposalYear + FundingWindowYears, ConstructionCompletionYear = proposalYear + FundingWindowYears + ConstructionYears, FundingTarget = processorCost, PublicFundingAppetite = Math.Clamp(investorAppetite, 0.20m, 1.0m), RoyaltyRate = royaltyRate });
    }

    private static FactoryInvestment ApplyAuthoredTerms(Factory factory, FactoryInvestment investment)
    {
        // Authored values replace computed terms. A null nullable fails the comparison, and ratios
        // are clamped to 0..1.
        if (factory.FundingTarget > 0m)
            investment.FundingTarget = factory.FundingTarget.Value;
        if (factory.MinimumFundingRatio is { } minimumRatio)
            investment.MinimumFundingRatio = Math.Clamp(minimumRatio, 0m, 1m);
        if (factory.PublicFundingAppetite is { } publicAppetite)
            investment.PublicFundingAppetite = Math.Clamp(publicAppetite, 0m, 1m);
        if (factory.RoyaltyRate is { } royaltyRate)
            investment.RoyaltyRate = Math.Clamp(royaltyRate, 0m, 1m);
        return investment;
    }

    private static void OpenProposal(GameState state, Factory factory, FactoryInvestment investment)
    {
        // Callers are expected to check the limit first. ForceNextProposal and TryOpenDueProposals
        // do, but a direct call at the limit throws.
        if (HasReachedConcurrentProspectusLimit(state))
            throw new InvalidOperationException("No more than two industrial prospectuses may be active at once.");

        investment.Status = FactoryFundingStatus.Funding;
        // The round is re-dated to now. This completion year is provisional, because
        // ResolveProposal reserves the real one.
        investment.ProposalYear = state.CurrentYear;
        investment.ProposalMonth = GetCurrentMonth(state);
        investment.DeadlineYear = state.CurrentYear + FundingWindowYears;
        investment.ConstructionCompletionYear = investment.DeadlineYear + ConstructionYears;
        // All subscription and share state from earlier rounds is cleared, so a retry starts
        // empty.
        investment.CompanyCommitments.Clear();
        investment.PlayerCommitments.Clear();
        investment.CompanyAllocatedCapital.Clear();
        investment.PlayerAllocatedCapital.Clear();
        investment.PublicCommitment = 0m;
        investment.PublicAllocatedCapital = 0m;
        investment.CompanyShares.Clear();
        investment.PlayerShares.Clear();
        investment.PublicShares = 0;
        investment.ShareLedgerInitialized = false;
        investment.IsPublicListing = false;
        investment.ListingBookValue = 0m;
        Queue(state, FactoryInvestmentNoticeKind.Proposal, factory,
            $"{factory.Name} seeks {investment.FundingTarget:C0}",
            $"Prospectus: {SharesPerFlotation} shares at {investment.FundingTarget / SharesPerFlotation:C0} each. Subscription closes in {FormatMonthYear(investment.ProposalMonth, investment.DeadlineYear)}.",
            ownership: BuildProposalOwnership(state, investment));
    }

    private static void AbandonRedundantGeneratedProspectuses(GameState state)
    {
        // Pruning applies only to games with generated settlement naming.
        if (!state.SeparateGeneratedProducerSettlementNames)
            return;

        // Candidates are automatic, scheduled or failed, and not scenario-reserved, walked in due
        // order.
        foreach (var candidate in state.World.Factories
            .Where(factory => factory.OpeningMode == FactoryOpeningMode.Automatic)
            .Where(factory => Get(state, factory.Id)?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .Where(factory => !IsReservedForScenarioFunding(state, factory))
            .OrderBy(factory => GetDueMonthIndex(Get(state, factory.Id)!))
            .ThenBy(factory => factory.Name)
            .ToList())
        {
            var nearby = GetEstablishedEquivalentSites(state, candidate);
            // A candidate survives when no established equivalent lies within 30 hexes, or when it
            // has the required lead over every nearby one.
            if (nearby.Count == 0 || HasRequiredLocalAdvantage(candidate, nearby))
                continue;
            // Equal or weaker candidates are covered by the established site.
            Get(state, candidate.Id)!.Status = FactoryFundingStatus.Abandoned;
        }
    }

    private static List<(Factory Factory, int Distance)> GetEstablishedEquivalentSites(GameState state, Factory candidate)
        => state.World.Factories
            .Where(factory => factory.Id != candidate.Id && IsEquivalentIndustry(factory, candidate))
            .Where(factory =>
            {
                var investment = Get(state, factory.Id);
                // Established means Open, under Construction, or Neutral and already available.
                return investment is not null && (investment.Status is FactoryFundingStatus.Open or FactoryFundingStatus.Construction
                    || investment.Status == FactoryFundingStatus.Neutral && factory.AvailableFromYear <= state.CurrentYear);
            })
            .Select(factory => (Factory: factory, Distance: HexDistance(factory.Location, candidate.Location)))
            .Where(item => item.Distance <= LocalCompetitionRadius)
            .OrderBy(item => item.Distance)
            .ThenBy(item => item.Factory.Name)
            .ToList();

    /// <summary>
    /// The nearest established equivalent at any distance, used to show an alternative in producer
    /// prospectus notices.
    /// </summary>
    private static Factory? GetClosestEstablishedEquivalentSite(GameState state, Factory candidate)
        => state.World.Factories
            .Where(factory => factory.Id != candidate.Id && IsEquivalentIndustry(factory, candidate))
            .Where(factory =>
            {
                var investment = Get(state, factory.Id);
                return investment is not null && (investment.Status is FactoryFundingStatus.Open or FactoryFundingStatus.Construction
                    || investment.Status == FactoryFundingStatus.Neutral && factory.AvailableFromYear <= state.CurrentYear);
            })
            .OrderBy(factory => HexDistance(factory.Location, candidate.Location))
            .ThenBy(factory => factory.Name)
            .FirstOrDefault();

    private static bool IsEquivalentIndustry(Factory first, Factory second)
    {
        // Producers match on output alone. Processors must also share both inputs in the same
        // order.
        if (first.Kind != second.Kind || first.OutputResource != second.OutputResource)
            return false;
        if (first.Kind == FactoryKind.Producer)
            return true;
        return first.PrimaryInput == second.PrimaryInput && first.SecondaryInput == second.SecondaryInput;
    }

    private static bool HasRequiredLocalAdvantage(Factory candidate, IReadOnlyCollection<(Factory Factory, int Distance)> nearby)
    {
        var candidateCapacity = GetNominalCapacity(candidate);
        var multipleAlternatives = nearby.Count >= 2;
        return nearby.All(item =>
        {
            // Example: a rate-15 candidate against one rate-10 site 25 hexes away needs 12.5 and
            // survives. At 15 hexes away it needs 15, which it meets exactly.
            var requiredLead = multipleAlternatives || item.Distance <= CloseCompetitionRadius ? CloseCapacityAdvantage : LocalCapacityAdvantage;
            return candidateCapacity >= GetNominalCapacity(item.Factory) * requiredLead;
        });
    }

    /// <summary>
    /// Only like kinds are compared, so producer rates and processor capability levels are never
    /// mixed.
    /// </summary>
    private static decimal GetNominalCapacity(Factory factory)
        => factory.Kind == FactoryKind.Producer
            ? Math.Max(1, factory.ProducerSupplyRate)
            : Math.Max(1, factory.ProductionCapability);

    private static int HexDistance(HexCoordinate first, HexCoordinate second)
    {
        var qOffset = first.Q - second.Q;
        var rOffset = first.R - second.R;
        // Axial-coordinate hex distance. Example: (2, −1) to (0, 0) gives (2 + 1 + 1) / 2 = 2.
        return (Math.Abs(qOffset) + Math.Abs(rOffset) + Math.Abs(qOffset + rOffset)) / 2;
    }

    private static void ResolveProposal(GameState state, Factory factory, FactoryInvestment investment)
    {
        // The public commitment is at least the rolled investor demand. ForceFundAndOpenNext
        // relies on the Max keeping its higher value.
        investment.PublicCommitment = Math.Max(investment.PublicCommitment, ResolvePublicCommitment(state, factory, investment));
        if (investment.TotalCommitted < investment.MinimumFunding)
        {
            var pledged = investment.TotalCommitted;
            // Refunds are made before the status changes. The pledged total is captured first for
            // the notice.
            RefundAll(state, investment);
            investment.FailureCount++;
            // Only a first failure may retry, decided by the parity of a seed hash. A second
            // failure, or a first one without retry, abandons the site.
            var retry = investment.FailureCount == 1 && ShouldRetryFailedProposal(state, factory, investment);
            var private_ = investment.FailureCount >= 2 || !retry;
            investment.Status = private_ ? FactoryFundingStatus.Abandoned : FactoryFundingStatus.Failed;
            if (retry)
            {
                investment.RetryYear = state.CurrentYear + RetryDelayYears;
                investment.RetryMonth = GetCurrentMonth(state);
                // The retry comes three years later in the current month, with a fresh 24-month
                // deferral window.
                investment.LatestProposalMonthIndex = ToMonthIndex(investment.RetryYear, investment.RetryMonth) + ReadinessDeferralLimitMonths;
            }
            Queue(state, FactoryInvestmentNoticeKind.Failed, factory,
                $"{factory.Name} flotation failed",
                retry
                    ? $"Only {pledged:C0} was pledged against the {investment.MinimumFunding:C0} minimum. Subscriptions were refunded; the promoters may return in {investment.RetryYear}."
                    : investment.FailureCount >= 2
                        ? $"Only {pledged:C0} was pledged against the {investment.MinimumFunding:C0} minimum. Subscriptions were refunded; after two failed flotations, the promoters have abandoned the site."
                        : $"Only {pledged:C0} was pledged against the {investment.MinimumFunding:C0} minimum. Subscriptions were refunded; the promoters have decided not to return.");
            return;
        }

        var allocations = AllocateSubscriptions(investment);
        // Invested capital accumulates across rounds, and any oversubscribed excess is returned to
        // the treasury.
        foreach (var pair in investment.CompanyCommitments.ToList())
        {
            var allocated = allocations.Companies.GetValueOrDefault(pair.Key);
            investment.CompanyAllocatedCapital[pair.Key] = allocated;
            investment.CompanyCapitalInvested[pair.Key] = investment.CompanyCapitalInvested.GetValueOrDefault(pair.Key) + allocated;
            var refund = pair.Value - allocated;
            if (refund > 0)
                state.Companies.FirstOrDefault(company => company.Id == pair.Key)?.AddToTreasury(refund);
        }
        foreach (var pair in investment.PlayerCommitments.ToList())
        {
            var allocated = allocations.Players.GetValueOrDefault(pair.Key);
            investment.PlayerAllocatedCapital[pair.Key] = allocated;
            var refund = pair.Value - allocated;
            if (refund > 0)
                state.Players.First(player => player.Id == pair.Key).Cash += refund;
        }
        investment.PublicAllocatedCapital = allocations.Public;
        // The ledger is built from the allocations just written, before the site enters
        // Construction.
        InitializeShareLedger(investment);
        // Completion is at least next year, then moved forward to keep two years from other sites'
        // completions.
        investment.ConstructionCompletionYear = ReserveOpeningYear(state, investment.FactoryId, state.CurrentYear + ConstructionYears);
        investment.Status = FactoryFundingStatus.Construction;
        Queue(state, FactoryInvestmentNoticeKind.Funded, factory,
            $"{factory.Name} is funded",
            $"The flotation raised {investment.TotalAllocated:C0} and allotted 100 shares at {investment.SharePrice:C2} each. Construction is due to finish in {investment.ConstructionCompletionYear}. Minimum railway service subscriptions were protected before remaining oversubscriptions were allocated proportionally.",
            ownership: BuildFinalOwnership(state, investment),
            ownershipIsFinal: true);
    }

    /// <summary>Allocates a complete oversubscribed funding round: a company
    /// subscription that meets the minimum service investment is reserved first;
    /// surplus provisional subscriptions and public applications are scaled
    /// proportionally so that allotted shares equal the funding target.</summary>
    private static SubscriptionAllocations AllocateSubscriptions(FactoryInvestment investment)
    {
        // An undersubscribed or exactly subscribed round is allotted as committed.
        if (investment.TotalCommitted <= investment.FundingTarget)
        {
            return new SubscriptionAllocations(
                investment.CompanyCommitments.ToDictionary(pair => pair.Key, pair => pair.Value),
                investment.PlayerCommitments.ToDictionary(pair => pair.Key, pair => pair.Value),
                investment.PublicCommitment);
        }

        var minimum = GetMinimumServiceInvestment(investment);
        // Each company that committed at least the service minimum has exactly that minimum
        // protected.
        var protectedAmounts = investment.CompanyCommitments.ToDictionary(
            pair => pair.Key,
            pair => pair.Value >= minimum ? minimum : 0m);
        var remainingCapital = Math.Max(0m, investment.FundingTarget - protectedAmounts.Values.Sum());
        // Everything above the protected amounts, including all player and public claims, shares
        // the remaining capital in proportion.
        var residualClaims = investment.CompanyCommitments.Sum(pair => Math.Max(0m, pair.Value - protectedAmounts[pair.Key]))
            + investment.PlayerCommitments.Values.Sum() + investment.PublicCommitment;

        var companies = new Dictionary<Guid, decimal>();
        foreach (var pair in investment.CompanyCommitments.OrderBy(pair => pair.Key))
        {
            var portion = Math.Max(0m, pair.Value - protectedAmounts[pair.Key]);
            // Example: target 10,000, minimum 500. Company 6,000, player 2,000, public 8,000 give
            // residual 15,500 against 9,500 remaining. The company gets 500 + 3,370.97, the player
            // 1,225.81, and the public the rest, 4,903.22.
            var scaled = residualClaims <= 0m ? 0m : Math.Round(remainingCapital * portion / residualClaims, 2, MidpointRounding.AwayFromZero);
            companies[pair.Key] = Math.Min(pair.Value, protectedAmounts[pair.Key] + scaled);
        }

        var players = investment.PlayerCommitments.ToDictionary(
            pair => pair.Key,
            pair => residualClaims <= 0m ? 0m : Math.Min(pair.Value, Math.Round(remainingCapital * pair.Value / residualClaims, 2, MidpointRounding.AwayFromZero)));
        // The public takes the remainder after the rounded company and player allotments, so the
        // cent rounding lands on the public.
        var public_ = residualClaims <= 0m ? 0m : Math.Min(investment.PublicCommitment, Math.Max(0m, investment.FundingTarget - companies.Values.Sum() - players.Values.Sum()));
        return new SubscriptionAllocations(companies, players, public_);
    }

    private sealed record SubscriptionAllocations(
        Dictionary<Guid, decimal> Companies,
        Dictionary<Guid, decimal> Players,
        decimal Public);

    private enum ProspectusCategory { Coal, Oil, Steel, Factory }

    private static bool ShouldRetryFailedProposal(GameState state, Factory factory, FactoryInvestment investment)
    {
        // Prefer deterministic alternate retries rather than a live RNG dependency.
        var hash = (state.World.GenerationSeed ?? state.AiDecisionSeed) * 31 + factory.Location.Q;
        hash = hash * 31 + factory.Location.R;
        hash = hash * 31 + (int)factory.OutputResource;
        hash = hash * 31 + investment.DeadlineYear;
        foreach (var character in factory.Name)
            hash = hash * 31 + character;
        return (hash & 1) == 0;
    }

    private static int ReserveOpeningYear(GameState state, Guid factoryId, int earliestYear)
    {
        // Only other sites under construction or open, with completion years after the start,
        // reserve years.
        var existing = state.FactoryInvestments.Investments.Values
            .Where(other => other.FactoryId != factoryId)
            .Where(other => other.Status is FactoryFundingStatus.Construction or FactoryFundingStatus.Open)
            .Select(other => other.ConstructionCompletionYear)
            .Where(year => year > state.StartingYear)
            .ToArray();

        var openingYear = earliestYear;
        // Example: existing 1835 and earliest 1834. 1834, 1835 and 1836 are each within two years
        // of 1835, so 1837 is chosen.
        while (existing.Any(year => Math.Abs(year - openingYear) < MinimumOpeningIntervalYears))
            openingYear++;
        return openingYear;
    }

    private static decimal ResolvePublicCommitment(GameState state, Factory factory, FactoryInvestment investment)
    {
        var seed = HashCode.Combine(state.World.GenerationSeed ?? 0, factory.Id, investment.DeadlineYear);
        var rng = new Random(seed);
        // A seeded offset in −0.12..+0.12 and up to +0.08 from company interest are added to the
        // appetite, which is clamped to 0.10..1.00.
        var randomOffset = (rng.NextDouble() * 0.24) - 0.12;
        // Company interest adds 0.16 × committed share, capped at 0.08, which is reached at 50%
        // committed. Example: 2,500 of 10,000 adds 0.04.
        var corporateInterest = Math.Min(0.08m, investment.CompanyCommitted / Math.Max(1m, investment.FundingTarget) * 0.16m);
        var investorAppetite = Math.Clamp(investment.PublicFundingAppetite + (decimal)randomOffset + corporateInterest, 0.10m, 1.00m);
        // Example: appetite 0.65, offset +0.05, interest 0.04 gives 0.74, so 7,400 against a
        // 10,000 target.
        return RoundToHundred(investment.FundingTarget * investorAppetite);
    }

    /// <summary>True while an opening auction or auction session is active,
    /// or while the next annual auction is due.</summary>
    public static bool IsAuctionWindowActive(GameState state)
    {
        if (state.OpeningCompanyAuction.IsActive)
            return true;

        if (state.Companies.Count > 0 && state.AuctionHouse.CurrentSession?.Status is
            AuctionSessionStatus.Upcoming or AuctionSessionStatus.Live)
        {
            return true;
        }

        // Otherwise the window is open when an annual auction is due and auctions are enabled in
        // the scenario.
        return state.Companies.Count > 0 && !state.ScenarioDisableAuctions && !state.ScenarioDisableAnnualAuctions
            && state.CurrentYear >= state.AuctionHouse.LastPreparedYear + AuctionHouseService.AuctionIntervalYears;
    }

    private static void OpenFactory(GameState state, Factory factory, FactoryInvestment investment)
    {
        if (!HasAvailableInputs(state, factory))
        {
            // Hold the works ready until both inputs exist. This allows new cities and feeder factories to open first.
            investment.ConstructionCompletionYear = state.CurrentYear + 1;
            return;
        }

        investment.Status = FactoryFundingStatus.Open;
        // Writing the real opening year is what lets IsOpen report the site as open.
        factory.AvailableFromYear = state.CurrentYear;
        ApplyCompanyServiceEntitlements(state, factory, investment);

        // Without companies, a producer initializes its shared supply directly instead of
        // per-company pools.
        if (factory.Kind == FactoryKind.Producer && state.Companies.Count == 0)
            factory.InitializeProducerSupply(factory.ProducerSupplyRate);

        Queue(state, FactoryInvestmentNoticeKind.Opened, factory, $"{factory.Name} opens",
            factory.Kind == FactoryKind.Producer
                ? $"Capability level {factory.ProductionCapability} producer is ready."
                : $"Capability level {factory.ProductionCapability} works is ready.");
    }

    private static void ApplyCompanyServiceEntitlements(GameState state, Factory factory, FactoryInvestment investment)
    {
        foreach (var company in state.Companies)
        {
            // GetInventory is used for every company, so each company has an inventory entry after
            // this call.
            var inventory = factory.GetInventory(company.Id);
            inventory.ServiceCapacityFactor = GetCompanyServiceFactor(investment, company.Id);
            // A producer's company supply is initialized only once. Later calls update only the
            // service factor.
            if (factory.Kind == FactoryKind.Producer && !inventory.ProducerSupplyInitialized)
            {
                factory.InitializeCompanyProducerSupply(
                    company.Id,
                    GetCompanyProducerSupplyRate(state, factory, company.Id));
            }
        }
    }

    public static bool HasAvailableInputs(GameState state, Factory factory)
        => HasAvailableInputs(state, factory, new HashSet<Guid> { factory.Id });

    private static bool HasAvailableInputs(GameState state, Factory factory, HashSet<Guid> visiting)
    {
        if (factory.Kind == FactoryKind.Producer)
            return true;
        // Producers need no inputs. Processors need suppliers for both inputs.
        return HasAvailableSupplier(state, factory.PrimaryInput, visiting)
            && HasAvailableSupplier(state, factory.SecondaryInput, visiting);
    }

    private static bool HasAvailableSupplier(GameState state, ResourceType resource, HashSet<Guid> visiting)
    {
        // An open city producing the resource is enough.
        if (state.World.Cities.Any(city => city.GetSupplyRate(resource) > 0 && IsCityOpen(state, state.World, city, state.CurrentYear)))
            return true;

        foreach (var candidate in state.World.Factories.Where(factory => factory.OutputResource == resource && IsOpen(state, factory, state.CurrentYear)))
        {
            if (candidate.Kind == FactoryKind.Producer)
            {
                // Open producers count only with a positive rate.
                if (candidate.ProducerSupplyRate > 0)
                    return true;
                continue;
            }
            // Open processors count when their own inputs are available. The visiting set breaks
            // supply cycles and is unwound afterwards so other branches can test the same site.
            if (!visiting.Add(candidate.Id))
                continue;
            var available = HasAvailableInputs(state, candidate, visiting);
            visiting.Remove(candidate.Id);
            if (available)
                return true;
        }

        return false;
    }

    /// <summary>Royalties and retained results are provisional until the
    /// next annual settlement.</summary>
    public static void RecordProducerSale(GameState state, Factory factory, int units, decimal saleValue)
    {
        // Ignores non-producers, empty sales and sites without a record.
        if (units <= 0 || saleValue <= 0m || factory.Kind != FactoryKind.Producer
            || Get(state, factory.Id) is not { } investment)
            return;
        EnsureMarketListing(state, factory, investment);
        RecordShipment(investment, units, saleValue);
        if (investment.Status == FactoryFundingStatus.Open && investment.RoyaltyRate > 0m)
        {
            // Royalty accrues only on open funded sites, rounded to cents per sale.
            investment.RoyaltyIncomeThisYear += Math.Round(saleValue * investment.RoyaltyRate, 2, MidpointRounding.AwayFromZero);
        }
    }

    private static void RecordShipment(FactoryInvestment investment, int units, decimal shipmentValue)
    {
        // Only listed sites keep shipment totals. These feed the share price history and the
        // income of non-funded listings.
        if (!investment.IsPublicListing || units <= 0 || shipmentValue <= 0m)
            return;
        investment.ShipmentUnitsThisYear += units;
        investment.ShipmentValueThisYear += Math.Round(shipmentValue, 2, MidpointRounding.AwayFromZero);
    }

    private static void PayAnnualReturn(GameState state, Factory factory, FactoryInvestment investment)
    {
        EnsureMarketListing(state, factory, investment);
        // Settles at most once per calendar year and only for listed sites with a ledger.
        if (!investment.IsPublicListing || !investment.ShareLedgerInitialized || investment.LastSharePriceSettlementYear == state.CurrentYear)
            return;

        // Funded open sites earn their royalties. Other listings earn shipment value × 0.10 × 10,
        // so 3,000 shipped gives 3,000.
        var accrualIncome = investment.Status == FactoryFundingStatus.Open
            ? investment.RoyaltyIncomeThisYear
            : Math.Round(investment.ShipmentValueThisYear * PublicFactoryIncomeMargin * 10m, 2);
        var baselineLocalTradeIncome = GetBaselineLocalTradeIncome(state, factory, investment);
        var profit = accrualIncome + baselineLocalTradeIncome;
        // Dividends are 75% of profit rounded to cents. The rest is retained and also counted in
        // the cumulative totals.
        var dividends = Math.Round(profit * DividendRatio, 2);
        var retained = profit - dividends;
        investment.CumulativeRoyaltyIncome += accrualIncome;
        investment.CumulativeLocalTradeIncome += baselineLocalTradeIncome;
        investment.CumulativeRetainedProfit += retained;
        investment.RetainedCapital += retained;
        foreach (var pair in investment.CompanyShares)
        {
            // Each holder gets dividends × shares / 100. The public's share is paid to no one, and
            // holders missing from the state are skipped.
            var payment = Math.Round(dividends * pair.Value / 100m, 2);
            if (payment <= 0)
                continue;
            var company = state.Companies.FirstOrDefault(company => company.Id == pair.Key);
            if (company is null)
                continue;
            company.ReceiveFactoryInvestmentDividend(payment);
            investment.CompanyDividendsPaid[pair.Key] = investment.CompanyDividendsPaid.GetValueOrDefault(pair.Key) + payment;
        }
        foreach (var pair in investment.PlayerShares)
        {
            var payment = Math.Round(dividends * pair.Value / 100m, 2);
            if (payment <= 0)
                continue;
            var player = state.Players.FirstOrDefault(player => player.Id == pair.Key);
            if (player is null)
                continue;
            player.Cash += payment;
            investment.PlayerDividendsPaid[pair.Key] = investment.PlayerDividendsPaid.GetValueOrDefault(pair.Key) + payment;
            state.PersonalDividendPayments.Add(new PersonalDividendPayment
            {
                PlayerId = player.Id,
                FactoryId = factory.Id,
                SiteName = factory.Name,
                Amount = payment,
                ElapsedSeconds = state.Clock.ElapsedSeconds,
            });
        }

        // The share price settles on the distributed amount before the yearly accumulators are
        // reset.
        SettleSharePrice(state, investment, dividends);
        investment.RoyaltyIncomeThisYear = 0m;
        investment.ShipmentUnitsThisYear = 0;
        investment.ShipmentValueThisYear = 0m;

        // An upgrade costs 4,000 × current capability, so level 2 needs 8,000 retained. It lifts
        // capability by one, up to 3, and the share price by 5%.
        var upgradeCost = 4_000m * factory.ProductionCapability;
        if (investment.Status == FactoryFundingStatus.Open && factory.ProductionCapability < 3 && investment.RetainedCapital >= upgradeCost)
        {
            investment.RetainedCapital -= upgradeCost;
            factory.ProductionCapability++;
            investment.CapabilityUpgradesFunded++;
            investment.SharePrice = Math.Round(investment.SharePrice * 1.05m, 2, MidpointRounding.AwayFromZero);
            Queue(state, FactoryInvestmentNoticeKind.Upgraded, factory, $"{factory.Name} expands",
                $"Retained profits funded capability level {factory.ProductionCapability}. Every company account now has greater processing and storage capacity.");
        }
    }

    private static void SettleSharePrice(GameState state, FactoryInvestment investment, decimal distributableProfit)
    {
        // Keeps five years of shipment history.
        investment.ShipmentUnitsHistory.Add(investment.ShipmentUnitsThisYear);
        if (investment.ShipmentUnitsHistory.Count > 5)
            investment.ShipmentUnitsHistory.RemoveRange(0, investment.ShipmentUnitsHistory.Count - 5);
        investment.ShipmentValueHistory.Add(investment.ShipmentValueThisYear);
        if (investment.ShipmentValueHistory.Count > 5)
            investment.ShipmentValueHistory.RemoveRange(0, investment.ShipmentValueHistory.Count - 5);
        var ageYears = SiteShareValuation.AgeYears(state.Clock.ElapsedSeconds, Math.Max(0d, investment.OperatingSinceSeconds));
        // The recorded dividend per share is distributable profit / 100.
        state.StockDividends.Add(new StockDividend
        {
            StockId = investment.FactoryId, Market = StockTradeMarket.Industry,
            ElapsedSeconds = state.Clock.ElapsedSeconds,
            PerShare = distributableProfit / SharesPerFlotation,
        });
        // Non-positive years are left out of the earnings history while the listing is young.
        if (distributableProfit > 0m || ageYears >= 2d)
            investment.DistributableProfitHistory.Add(distributableProfit);
        // Keeps at most three years of earnings for the valuation.
        if (investment.DistributableProfitHistory.Count > 3)
            investment.DistributableProfitHistory.RemoveRange(0, investment.DistributableProfitHistory.Count - 3);
        // Book value is at least the capital raised.
        var valuation = SiteShareValuation.EarningsTargetPrice(
            Math.Max(investment.TotalAllocated, investment.ListingBookValue),
            investment.DistributableProfitHistory,
            distributableProfit,
            SharesPerFlotation);
        investment.SharePrice = SiteShareValuation.Settle(investment.SharePrice, valuation, ageYears);
        investment.LastSharePriceSettlementYear = state.CurrentYear;
    }

    private static void RefundAll(GameState state, FactoryInvestment investment)
    {
        foreach (var pair in investment.CompanyCommitments)
            state.Companies.FirstOrDefault(company => company.Id == pair.Key)?.AddToTreasury(pair.Value);
        foreach (var pair in investment.PlayerCommitments)
        {
            var player = state.Players.FirstOrDefault(player => player.Id == pair.Key);
            if (player != null) player.Cash += pair.Value;
        }
        investment.CompanyCommitments.Clear();
        investment.PlayerCommitments.Clear();
    }

    public static void EnsureMarketListing(GameState state, Factory factory, FactoryInvestment investment)
    {
        EnsureDividendSchedule(state, investment);
        // A negative value means no operating start has been set yet. It is expressed as 60 clock
        // seconds per year since the start, so completion in 1835 with start 1830 gives 300.
        if (investment.OperatingSinceSeconds < 0d && IsOpen(state, factory, state.CurrentYear))
        {
            var operatingYear = investment.Status == FactoryFundingStatus.Open ? investment.ConstructionCompletionYear : factory.AvailableFromYear;
            investment.OperatingSinceSeconds = Math.Max(0, operatingYear - state.StartingYear) * 60d;
        }
        if (investment.ShareLedgerInitialized)
        {
            investment.IsPublicListing = true;
            // Book value is filled in only when missing.
            if (investment.ListingBookValue <= 0m) investment.ListingBookValue = Math.Max(investment.TotalAllocated, investment.SharePrice * SharesPerFlotation);
            // Neutral listings are scaled ×10 once, and the flag keeps repeated calls from scaling
            // again.
            if (investment.Status == FactoryFundingStatus.Neutral && !investment.PublicListingScaleApplied)
            {
                investment.ListingBookValue *= PublicListingScale;
                investment.SharePrice *= PublicListingScale;
                investment.PublicListingScaleApplied = true;
            }
            return;
        }
        // Funded sites get their ledger from allocations here and are listed at capital raised.
        EnsureShareLedger(investment);
        if (investment.ShareLedgerInitialized)
        {
            investment.IsPublicListing = true;
            investment.ListingBookValue = Math.Max(investment.TotalAllocated, investment.SharePrice * SharesPerFlotation);
            return;
        }

        // Open neutral sites list with every share held by the public.
        if (investment.Status != FactoryFundingStatus.Neutral || !IsOpen(state, factory, state.CurrentYear))
            return;

        var annualCapacity = GetAnnualCapacityValue(state, factory);
        // Book value is 75% of annual capacity value × 10, with a floor of 5,000. Example: a
        // capability-2 processor at price 30 gives 720 × 0.75 × 10 = 5,400.
        investment.ListingBookValue = Math.Max(ListingBookValueFloor * PublicListingScale, Math.Round(annualCapacity * InitialListingCapacityMultiple * PublicListingScale));
        var baselineTradeIncome = GetBaselineLocalTradeIncome(state, factory, investment);
        var valuationBenchmark = baselineTradeIncome * .75m;
        // The starting price comes from a valuation that uses 75% of baseline trade income as
        // earnings.
        investment.SharePrice = Math.Max(
            1m,
            Math.Round(SiteShareValuation.EarningsTargetPrice(investment.ListingBookValue, [valuationBenchmark], valuationBenchmark, 100), 2, MidpointRounding.AwayFromZero));
        investment.CompanyShares.Clear();
        investment.PlayerShares.Clear();
        // Open neutral sites list with all 100 shares held by the public.
        investment.PublicShares = 100;
        investment.ShareLedgerInitialized = true;
        investment.IsPublicListing = true;
        investment.PublicListingScaleApplied = true;
    }

    public static int GetAnnualCapacityUnits(Factory factory)
        => factory.Kind == FactoryKind.Producer
            ? Math.Max(1, factory.ProducerSupplyRate)
            : Math.Max(1, factory.ProductionCapability) * 12;

    public static decimal GetAnnualCapacityValue(GameState state, Factory factory)
        => state.CargoMarket.GetUnitPrice(factory.OutputResource) * GetAnnualCapacityUnits(factory);

    public static decimal GetBaselineLocalTradeIncome(GameState state, Factory factory, FactoryInvestment investment)
    {
        // Works that are not open earn no local trade income.
        if (!IsOpen(state, factory, state.CurrentYear))
            return 0m;

        // Funded sites use their royalty rate. Other sites use the 0.10 margin scaled ×10, to
        // match their ×10 book value.
        var qualityAllowance = investment.Status == FactoryFundingStatus.Open ? Math.Max(0m, investment.RoyaltyRate) : PublicFactoryIncomeMargin;
        var constructionDiscount = investment.Status == FactoryFundingStatus.Neutral ? 10m : 1m;
        // Example: neutral site with capacity value 720 gives 720 × 0.30 × 0.10 × 10 = 216.
        return Math.Round(GetAnnualCapacityValue(state, factory) * BaselineLocalTradeUtilization * qualityAllowance * constructionDiscount, 2, MidpointRounding.AwayFromZero);
    }

    public static FactoryInvestment? GetOrCreateMarketListing(GameState state, Factory factory)
    {
        if (!state.FactoryInvestments.Investments.TryGetValue(factory.Id, out var investment))
        {
            // No record is created for a site that is not open, and the result is then null.
            if (!IsOpen(state, factory, state.CurrentYear))
                return null;
            investment = new FactoryInvestment
            {
                FactoryId = factory.Id,
                Status = FactoryFundingStatus.Neutral,
                ProposalYear = state.StartingYear,
            };
            state.FactoryInvestments.Investments[factory.Id] = investment;
        }
        EnsureMarketListing(state, factory, investment);
        // Null when the listing could not be set up, for example a neutral site that is not open.
        return investment.IsPublicListing ? investment : null;
    }

    public static void EnsureShareLedger(FactoryInvestment investment)
    {
        // A ledger is built only for Open or Construction sites that have allocated capital, and
        // only once.
        if (investment.ShareLedgerInitialized || investment.Status is not (FactoryFundingStatus.Open or FactoryFundingStatus.Construction) || investment.TotalAllocated <= 0m)
            return;
        InitializeShareLedger(investment);
    }

    private static void InitializeShareLedger(FactoryInvestment investment)
    {
        investment.CompanyShares.Clear();
        investment.PlayerShares.Clear();
        // Shares are proportional to the funding target, falling back to capital raised, with a
        // minimum of 1 to avoid dividing by zero.
        var denominator = Math.Max(1m, investment.FundingTarget > 0 ? investment.FundingTarget : investment.TotalAllocated);
        var claims = new List<(int Tier, Guid Id, decimal Remainder)>();
        var assigned = 0;
        foreach (var pair in investment.CompanyAllocatedCapital.Where(pair => pair.Value > 0m))
        {
            var exact = pair.Value / denominator * SharesPerFlotation;
            var whole = (int)Math.Floor(exact);
            if (whole > 0)
                investment.CompanyShares[pair.Key] = whole;
            assigned += whole;
            claims.Add((0, pair.Key, exact - whole));
        }
        foreach (var pair in investment.PlayerAllocatedCapital.Where(pair => pair.Value > 0m))
        {
            var exact = pair.Value / denominator * SharesPerFlotation;
            var whole = (int)Math.Floor(exact);
            if (whole > 0)
                investment.PlayerShares[pair.Key] = whole;
            assigned += whole;
            claims.Add((1, pair.Key, exact - whole));
        }
        // The public's imputed provisional subscriptions likewise share in the allotment.
        var publicCapital = Math.Max(0m, denominator - investment.CompanyAllocatedCapital.Values.Sum() - investment.PlayerAllocatedCapital.Values.Sum());
        var publicExact = publicCapital / denominator * SharesPerFlotation;
        investment.PublicShares = (int)Math.Floor(publicExact);
        assigned += investment.PublicShares;
        claims.Add((2, Guid.Empty, publicExact - investment.PublicShares));
        // Largest remainder method: leftover shares go to the biggest fractional parts, ties going
        // to companies, then players, then the public. Example: three equal thirds of 10,000
        // (3,333.33, 3,333.33, 3,333.34) floor to 99 shares, and the public's larger remainder
        // wins the 100th.
        foreach (var claim in claims.OrderByDescending(claim => claim.Remainder).ThenBy(claim => claim.Tier).ThenBy(claim => claim.Id))
        {
            if (assigned >= SharesPerFlotation) break;
            if (claim.Tier == 0) investment.CompanyShares[claim.Id] = investment.CompanyShares.GetValueOrDefault(claim.Id) + 1;
            else if (claim.Tier == 1) investment.PlayerShares[claim.Id] = investment.PlayerShares.GetValueOrDefault(claim.Id) + 1;
            else investment.PublicShares++;
            assigned++;
        }
        // Any shares still unassigned go to the public, so the total is always 100.
        investment.PublicShares += Math.Max(0, SharesPerFlotation - assigned);
        // The starting price is capital raised / 100, rounded to cents, with a minimum of 1.
        investment.SharePrice = Math.Max(1m, Math.Round(investment.TotalAllocated / SharesPerFlotation, 2, MidpointRounding.AwayFromZero));
        investment.ShareLedgerInitialized = true;
        investment.IsPublicListing = true;
        investment.ListingBookValue = Math.Max(investment.TotalAllocated, investment.SharePrice * SharesPerFlotation);
    }

    private static void SetShareHolding(Dictionary<Guid, int> ledger, Guid ownerId, int shares)
    {
        // Holdings of zero or less are removed instead of being stored.
        if (shares <= 0) ledger.Remove(ownerId);
        else ledger[ownerId] = shares;
    }

    private static void Transfer(Dictionary<Guid, decimal> ledger, Guid fromId, Guid toId)
    {
        // A missing or non-positive amount is removed without being carried over.
        if (!ledger.Remove(fromId, out var value) || value <= 0m) return;
        ledger[toId] = ledger.GetValueOrDefault(toId) + value;
    }

    private static void Transfer(Dictionary<Guid, int> ledger, Guid fromId, Guid toId)
    {
        if (!ledger.Remove(fromId, out var value) || value <= 0) return;
        ledger[toId] = ledger.GetValueOrDefault(toId) + value;
    }

    private static List<FactoryInvestmentOwnershipLine> BuildProposalOwnership(GameState state, FactoryInvestment investment)
    {
        var lines = investment.CompanyCommitments
            .Where(pair => pair.Value > 0m)
            .OrderByDescending(pair => pair.Value)
            .Select(pair =>
            {
                var company = state.Companies.FirstOrDefault(company => company.Id == pair.Key);
                // A company no longer in the state is shown as "Former company". Percentages are
                // of the target.
                return new FactoryInvestmentOwnershipLine(company?.Name ?? "Former company", pair.Value, investment.FundingTarget <= 0m ? 0m : pair.Value / investment.FundingTarget);
            })
            .ToList();
        lines.AddRange(investment.PlayerCommitments
            .Where(pair => pair.Value > 0m)
            .OrderByDescending(pair => pair.Value)
            .Select(pair =>
            {
                var player = state.Players.FirstOrDefault(player => player.Id == pair.Key);
                return new FactoryInvestmentOwnershipLine(player?.Name ?? "Former investor", pair.Value, investment.FundingTarget <= 0m ? 0m : pair.Value / investment.FundingTarget);
            }));
        if (lines.Count == 0)
            lines.Add(new("Company subscriptions", 0m, 0m));
        // Real public applications are sealed until allocation. This is deliberately not an estimate.
        lines.Add(new("Public subscription (sealed)", 0m, null));
        // Committed company and player capital is capped at the target, so the awaiting line never
        // goes negative.
        var committed = Math.Min(investment.FundingTarget, investment.CompanyCommitted + investment.PlayerCommitted);
        lines.Add(new("Shares awaiting allocation", Math.Max(0m, investment.FundingTarget - committed), investment.FundingTarget <= 0m ? 0m : Math.Max(0m, 1m - committed / investment.FundingTarget)));
        return lines;
    }

    private static List<FactoryInvestmentOwnershipLine> BuildFinalOwnership(GameState state, FactoryInvestment investment)
    {
        var lines = investment.CompanyAllocatedCapital
            .Where(pair => pair.Value > 0m)
            .OrderByDescending(pair => pair.Value)
            .Select(pair => new FactoryInvestmentOwnershipLine(state.Companies.FirstOrDefault(company => company.Id == pair.Key)?.Name ?? "Former company", pair.Value, investment.GetCompanyOwnership(pair.Key)))
            .ToList();
        lines.AddRange(investment.PlayerAllocatedCapital
            .Where(pair => pair.Value > 0m)
            .OrderByDescending(pair => pair.Value)
            .Select(pair => new FactoryInvestmentOwnershipLine(state.Players.FirstOrDefault(player => player.Id == pair.Key)?.Name ?? "Former investor", pair.Value, investment.GetPlayerOwnership(pair.Key))));
        // The public line uses its allotted share count, not its capital ratio.
        if (investment.PublicAllocatedCapital > 0m) lines.Add(new("Public investors", investment.PublicAllocatedCapital, investment.PublicShares / (decimal)SharesPerFlotation));
        return lines;
    }

    private static void Queue(
        GameState state,
        FactoryInvestmentNoticeKind kind,
        Factory factory,
        string title,
        string message,
        List<FactoryInvestmentOwnershipLine>? ownership = null,
        bool ownershipIsFinal = false)
    {
        const int prospectusShareCount = SharesPerFlotation;
        var investment = Get(state, factory.Id);
        // Site detail fields appear only on Proposal, Funded and Opened notices.
        var showsSiteDetails = kind is FactoryInvestmentNoticeKind.Proposal or FactoryInvestmentNoticeKind.Funded or FactoryInvestmentNoticeKind.Opened;
        var hasResource = factory.Kind == FactoryKind.Producer && showsSiteDetails;
        var hasRecipe = factory.Kind == FactoryKind.Processor && showsSiteDetails;
        var exchange = hasResource ? GetProducerMarketCity(state.World, factory) : null;
        // The `is ... or` pattern binds to kind, so capacities are listed for processors on Opened
        // or Upgraded notices.
        var serviceCapacities = factory.Kind == FactoryKind.Processor && kind is FactoryInvestmentNoticeKind.Opened or FactoryInvestmentNoticeKind.Upgraded
            ? state.Companies.Select(company => new FactoryServiceCapacityLine(
                company.Name,
                factory.PrimaryInput,
                factory.GetPrimaryCapacity(company.Id),
                factory.SecondaryInput,
                factory.GetSecondaryCapacity(company.Id),
                factory.OutputResource,
                factory.GetProductCapacity(company.Id))).ToList()
            : [];
        var nearest = kind == FactoryInvestmentNoticeKind.Proposal && factory.Kind == FactoryKind.Producer
            ? GetClosestEstablishedEquivalentSite(state, factory)
            : null;
        state.FactoryInvestments.PendingNotices.Add(new FactoryInvestmentNotice(kind, factory.Id, title, message)
        {
            ReceivedYear = state.CurrentYear,
            ReceivedMonth = GetCurrentMonth(state),
            Ownership = ownership ?? [],
            OwnershipIsFinal = ownershipIsFinal,
            ProducerResource = hasResource ? factory.OutputResource : null,
            AnnualSupplyRate = hasResource ? factory.ProducerSupplyRate : null,
            ProspectusShareCount = kind == FactoryInvestmentNoticeKind.Proposal ? prospectusShareCount : null,
            ProspectusSharePrice = kind == FactoryInvestmentNoticeKind.Proposal ? investment?.FundingTarget / prospectusShareCount : null,
            SubscriptionDeadlineYear = kind == FactoryInvestmentNoticeKind.Proposal ? investment?.DeadlineYear : null,
            SubscriptionDeadlineMonth = kind == FactoryInvestmentNoticeKind.Proposal ? NormalizeMonth(investment?.ProposalMonth ?? 1) : null,
            MonthlyProductionRate = kind == FactoryInvestmentNoticeKind.Proposal && factory.Kind == FactoryKind.Producer
                ? factory.ProducerSupplyRate / 12m
                : null,
            ClosestAlternativeName = nearest?.Name,
            ClosestAlternativeMonthlyProductionRate = nearest == null ? null : nearest.ProducerSupplyRate / 12m,
            InitialUnitPrice = exchange == null ? null : state.CargoMarket.GetProducerAskPrice(exchange, factory.OutputResource, factory.ProducerSupplyRate),
            ProfitShareRate = kind is FactoryInvestmentNoticeKind.Proposal or FactoryInvestmentNoticeKind.Funded
                ? investment?.RoyaltyRate
                : null,
            MinimumServiceInvestment = kind is FactoryInvestmentNoticeKind.Proposal or FactoryInvestmentNoticeKind.Funded
                ? investment is null ? null : GetMinimumServiceInvestment(investment)
                : null,
            RecipePrimaryInput = hasRecipe ? factory.PrimaryInput : null,
            RecipeSecondaryInput = hasRecipe ? factory.SecondaryInput : null,
            RecipeOutput = hasRecipe ? factory.OutputResource : null,
            ServiceCapacities = serviceCapacities,
        });
    }

    private static int ScaleProducerSupply(int baseRate, int openingYear)
    {
        // The opening year is clamped to a 70-year span, and the multiplier rises from 1 to 10
        // across it. Example: 35 years in gives 5.5, so base 2 becomes 11.
        var year = Math.Clamp(openingYear, 1820, 1890);
        var scale = 1m + (year - 1820) * 9m / 70m;
        return Math.Max(baseRate, (int)Math.Round(baseRate * scale, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Math.Round on decimal rounds halves to even, so 2,250 becomes 2,200 and 2,350 becomes 2,400.
    /// </summary>
    private static decimal RoundToHundred(decimal value) => Math.Round(value / 100m, 0) * 100m;

    private static decimal RoundToFiveHundred(decimal value) => Math.Round(value / 500m, 0) * 500m;

    /// <summary>
    /// Each month is five clock seconds and cycles 1 to 12. Example: 62 seconds gives 12.4, mod 12
    /// is 0.4, which is month 1.
    /// </summary>
    private static int GetCurrentMonth(GameState state) => (int)(state.Clock.ElapsedSeconds / 5d % 12d) + 1;

    private static int GetCurrentMonthIndex(GameState state) => ToMonthIndex(state.CurrentYear, GetCurrentMonth(state));

    /// <summary>
    /// Failed records are due at their retry date. All others are due at their proposal date.
    /// </summary>
    private static int GetDueMonthIndex(FactoryInvestment investment)
        => investment.Status == FactoryFundingStatus.Failed
            ? ToMonthIndex(investment.RetryYear, NormalizeMonth(investment.RetryMonth))
            : ToMonthIndex(investment.ProposalYear, NormalizeMonth(investment.ProposalMonth));

    private static void SetDueMonthIndex(FactoryInvestment investment, int monthIndex)
    {
        var (year, month) = FromMonthIndex(monthIndex);
        if (investment.Status == FactoryFundingStatus.Failed)
        {
            investment.RetryYear = year;
            investment.RetryMonth = month;
            return;
        }

        investment.ProposalYear = year;
        investment.ProposalMonth = month;
        investment.DeadlineYear = year + FundingWindowYears;
        investment.ConstructionCompletionYear = year + FundingWindowYears + ConstructionYears;
    }

    private static void EnsureDeferralDeadline(FactoryInvestment investment)
    {
        // Records without a stored limit get one 24 months after their due month.
        if (investment.LatestProposalMonthIndex <= 0)
            investment.LatestProposalMonthIndex = GetDueMonthIndex(investment) + ReadinessDeferralLimitMonths;
    }

    private static bool HasEligibleSubscriber(GameState state)
    {
        // When human players exist, only companies presided by a solvent human count. Otherwise
        // any company counts. Receivership disqualifies a company in both cases.
        var humanPlayerIds = state.Players
            .Where(player => player.IsHuman && !player.IsBankrupt)
            .Select(player => player.Id)
            .ToHashSet();
        var eligibleCompanies = humanPlayerIds.Count == 0
            ? state.Companies
            : state.Companies.Where(company => company.PresidentId is { } presidentId && humanPlayerIds.Contains(presidentId));
        return eligibleCompanies.Any(company => !company.IsInReceivership);
    }

    private static void SpaceFollowingProspectuses(GameState state, int nextAvailableMonthIndex)
    {
        // Walks queued, non-reserved sites in due order, pushing each one to at least the next
        // free month. Example: start 21987 with dues 21985 and 21995 moves the first to 21987, and
        // the second stays at 21995.
        var orderedInvestments = state.World.Factories
            .Where(factory => !IsReservedForScenarioFunding(state, factory))
            .Select(factory => Get(state, factory.Id))
            .Where(item => item?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .OrderBy(item => GetDueMonthIndex(item!));
        foreach (var investment in orderedInvestments)
        {
            var targetMonthIndex = GetDueMonthIndex(investment!);
            if (targetMonthIndex < nextAvailableMonthIndex)
            {
                SetDueMonthIndex(investment!, nextAvailableMonthIndex);
                targetMonthIndex = nextAvailableMonthIndex;
            }

            nextAvailableMonthIndex = targetMonthIndex + MinimumProspectusSpacingMonths;
        }
    }

    private static bool HasReachedConcurrentProspectusLimit(GameState state)
        => state.FactoryInvestments.Investments.Values.Count(investment => investment.Status == FactoryFundingStatus.Funding) >= MaximumConcurrentProspectuses;

    private static bool IsProspectusPipelineHead(GameState state, Factory factory)
    {
        var investment = Get(state, factory.Id);
        // A site in Funding counts as a head. Scheduled or failed sites count only if they are
        // their category's earliest entry.
        return investment?.Status == FactoryFundingStatus.Funding
            || investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed
            && GetProspectusPipelineHeadIds(state).Contains(factory.Id);
    }

    private static HashSet<Guid> GetProspectusPipelineHeadIds(GameState state)
    {
        // Categories that already have a funding round yield no head.
        var activeCategories = state.World.Factories
            .Where(factory => Get(state, factory.Id)?.Status == FactoryFundingStatus.Funding)
            .Select(GetProspectusCategory)
            .ToHashSet();
        return state.World.Factories
            .Select(factory => new { Factory = factory, Investment = Get(state, factory.Id) })
            .Where(item => item.Investment?.Status is FactoryFundingStatus.Scheduled or FactoryFundingStatus.Failed)
            .Where(item => !IsReservedForScenarioFunding(state, item.Factory))
            .Where(item => !activeCategories.Contains(GetProspectusCategory(item.Factory)))
            .GroupBy(item => GetProspectusCategory(item.Factory))
            .Select(group => group
                .OrderBy(item => GetDueMonthIndex(item.Investment!))
                .ThenBy(item => item.Factory.Name)
                .First().Factory.Id)
            .ToHashSet();
    }

    private static bool IsReservedForScenarioFunding(GameState state, Factory factory)
    {
        var script = state.ScenarioScript;
        var progress = state.ScenarioScriptProgress;
        if (script is null || !progress.IsEnabled || progress.IsComplete)
            return false;

        // A site is reserved while any stage not yet entered will open funding for a city whose
        // name matches the factory's, ignoring case.
        return script.Stages.Any(stage => !progress.EnteredStages.Contains(stage.Id)
            && stage.OnEnter.Any(scriptEvent => scriptEvent.Type == ScenarioEventType.OpenFactoryFunding
                && string.Equals(scriptEvent.City, factory.Name, StringComparison.OrdinalIgnoreCase)));
    }

    private static ProspectusCategory GetProspectusCategory(Factory factory)
        => factory.Kind == FactoryKind.Producer
            ? factory.OutputResource switch
            {
                ResourceType.Coal => ProspectusCategory.Coal,
                ResourceType.Oil => ProspectusCategory.Oil,
                ResourceType.Steel => ProspectusCategory.Steel,
                _ => ProspectusCategory.Factory,
            }
            : ProspectusCategory.Factory;

    private static int GetDeterministicProposalMonth(GameState state, Factory factory)
    {
        var seed = state.World.GenerationSeed ?? state.AiDecisionSeed;
        var hash = seed;
        hash = hash * 31 + factory.Location.Q * 397 + factory.Location.R * 101;
        foreach (var character in factory.Name)
            hash = hash * 31 + character;
        // The remainder is taken as a long and made absolute, so the month is always 1 to 12.
        return (int)(Math.Abs(hash % 12L)) + 1;
    }

    /// <summary>
    /// Out-of-range months, including an unset 0, become 1 or 12.
    /// </summary>
    private static int NormalizeMonth(int month) => Math.Clamp(month, 1, 12);

    private static int ToMonthIndex(int year, int month) => year * 12 + NormalizeMonth(month) - 1;

    /// <summary>
    /// Inverse of ToMonthIndex: 21990 gives (1832, 7).
    /// </summary>
    private static (int Year, int Month) FromMonthIndex(int monthIndex) => (monthIndex / 12, monthIndex % 12 + 1);

    /// <summary>
    /// Only the month abbreviation of the formatted date is used, following the current culture.
    /// </summary>
    private static string FormatMonthYear(int month, int year) => $"{new DateTime(2000, NormalizeMonth(month), 1):MMM} {year}";
}
