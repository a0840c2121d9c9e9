/*
 * Runs the AI's money decisions for players and the companies they lead. It covers selling shares
 * to pay down personal debt, floating and buying back company shares, and defending a presidency
 * against a takeover block. It also covers taking personal loans, raising route capital and buying
 * trains. Every action goes through TryApply or TryApplySucceeded as a command, and each step
 * re-reads the state, because earlier commands change cash, units and treasuries. Route funding
 * runs in a fixed order: a capacity check, a discounted public issue capped to keep control,
 * floating treasury units, then a president purchase that is loan-backed only under the bootstrap
 * and debt-service tests.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai;

public static partial class AiDirector
{
    /// <summary>
    /// Sells only shares in companies the player does not preside over, one unit at a time, while
    /// any loan balance remains. The highest unit price goes first, so each sale raises the most
    /// cash.
    /// </summary>
    private static void TrySellNonPresidencyHoldings(Simulation simulation, Player player)
    {
        if (player.OutstandingLoanBalance <= 0m)
        {
            return;
        }

        // The join attaches each company so its president and price can be checked. Positions with
        // zero units are dropped first, so the while loop below always starts with something to
        // sell.
        var holdings = simulation.State.EquityPositions
            .Where(position => position.OwnerId == player.Id && position.Units > 0)
            .Join(simulation.State.Companies, position => position.CompanyId, company => company.Id, (position, company) => new { Position = position, Company = company })
            .Where(item => item.Company.PresidentId != player.Id)
            .OrderByDescending(item => item.Company.UnitPrice)
            .ToList();

        foreach (var holding in holdings)
        {
            if (player.OutstandingLoanBalance <= 0m)
            {
                return;
            }

            while (holding.Position.Units > 0 && player.OutstandingLoanBalance > 0m)
            {
                // Cash is snapshotted around the sale. If the command did not change cash, the
                // loop breaks, because otherwise Units and the balance might never change and the
                // loop would not end.
                decimal cash = player.Cash;
                TryApply(simulation, new SellUnitsCommand(player.Id, holding.Company.Id, 1), $"{player.Name} sold a share in {holding.Company.Name} to manage debt.");
                if (player.Cash == cash) break;
                // Repayment is attempted after every single sale, so the loop condition sees the
                // balance after repayment before another share is sold.
                TryRepayLoanDebt(simulation, player);
            }
        }
    }

    /// <summary>
    /// Floats new units only when the treasury holds none and authorised headroom remains. It
    /// issues the smaller of MaxRouteTargetCities and the unissued units, so with 4 unissued units
    /// at most 4 are floated.
    /// </summary>
    private static void EnsureTreasuryShares(Simulation simulation, Company company)
    {
        if (company.TreasuryUnits > 0)
        {
            return;
        }

        int unauthorised = company.AuthorisedUnits - company.IssuedUnits;
        if (unauthorised <= 0)
        {
            return;
        }

        int units = Math.Min(MaxRouteTargetCities, unauthorised);
        TryApply(simulation, new FloatCompanyCommand(company.Id, units), $"{company.Name} issued {units} shares.");
    }

    private static void BuyOwnTreasuryShare(Simulation simulation, Player player, Company company)
    {
        AiProfile profile = GetProfile(player);
        // ShareMogul personalities want three more units than their difficulty value.
        int desiredBuyback = profile.DifficultyValue + (profile.Personality == AiPersonality.ShareMogul ? 3 : 0);
        // The reserve is never below one unit price. For example, with cash 1000, reserve 400 and
        // price 150, floor(600 / 150) = 4 units are affordable.
        decimal personalReserve = Math.Max(GetPersonalSolvencyReserve(player), company.UnitPrice);
        int affordableUnits = company.UnitPrice <= 0m
            ? 0
            : (int)Math.Floor(Math.Max(0m, player.Cash - personalReserve) / company.UnitPrice);
        // With difficulty 3, no ShareMogul bonus and 10 treasury units, the purchase is min(3,
        // min(10, 4)) = 3 units.
        int units = Math.Min(desiredBuyback, Math.Min(company.TreasuryUnits, affordableUnits));
        if (units <= 0)
        {
            return;
        }

        TryApply(simulation, new AcquireUnitsCommand(player.Id, company.Id, units), FormatSharePurchase(player, company, units));
    }

    private static void DefendControlledCompanies(Simulation simulation, Player president)
    {
        // Companies in receivership are skipped, and ordering by name keeps the defence order the
        // same from run to run.
        foreach (Company company in simulation.State.Companies
            .Where(company => company.PresidentId == president.Id && !company.IsInReceivership)
            .OrderBy(company => company.Name))
        {
            AiControlRisk risk = AssessControlRisk(simulation.State, president, company);
            if (!risk.IsThreatened)
            {
                continue;
            }
            // Records that this company is threatened before any defensive purchase is attempted.
            AiStrategicEngagement.RecordOwnershipAssessment(simulation, president.Id, company.Id, true, 0, false, false, false, null);

            decimal personalReserve = GetPersonalSolvencyReserve(president);
            // The president spends only cash above the personal solvency reserve.
            int affordablePersonalUnits = company.UnitPrice <= 0m
                ? 0
                : (int)Math.Floor(Math.Max(0m, president.Cash - personalReserve) / company.UnitPrice);
            int personalBuy = Math.Min(
                risk.PersonalUnitsToSafety,
                Math.Min(risk.PublicUnits, affordablePersonalUnits));
            if (personalBuy > 0 && TryApplySucceeded(simulation, new BuyPublicUnitsCommand(president.Id, company.Id, personalBuy),
                    $"{president.Name} defended control of {company.Name} by buying {personalBuy} public {PluraliseShares(personalBuy)}."))
            {
                AiStrategicEngagement.RecordOwnershipAssessment(simulation, president.Id, company.Id, false, personalBuy, false, false, false, null);
            }

            // Risk is reassessed because the personal purchase changed the president's and the
            // public's unit counts.
            risk = AssessControlRisk(simulation.State, president, company);
            if (!risk.IsThreatened)
            {
                continue;
            }
            // While a production-race scenario is active, company cash is not spent on a buyback
            // until this company's race progress is complete.
            if (ScenarioProductionRace.Definition(simulation.State) is not null
                && !ScenarioProductionRace.Progress(simulation.State, company).Complete)
            {
                continue;
            }

            // A buyback needs an active service and positive previous-year revenue. The company
            // keeps the larger of 500 and twice the operating buffer plus the replacement reserve.
            // For example, buffer 300 and reserve 200 protect 800, so a treasury of 1400 at price
            // 100 buys back floor(600 / 100) = 6 units.
            bool hasActiveService = simulation.State.CountActiveServices(company.Id) > 0;
            decimal operatingBuffer = GetAnnualOperatingBuffer(simulation.State, company);
            decimal protectedCompanyCash = Math.Max(500m,
                operatingBuffer * 2m + GetLifecycleReplacementReserve(simulation.State, company, GetCompanyProfile(simulation.State, company)));
            int affordableCompanyUnits = company.UnitPrice <= 0m || !hasActiveService || company.PreviousYearOperatingRevenue <= 0m
                ? 0
                : (int)Math.Floor(Math.Max(0m, company.Treasury - protectedCompanyCash) / company.UnitPrice);
            int companyBuy = Math.Min(
                risk.CompanyUnitsToSafety,
                Math.Min(risk.PublicUnits, affordableCompanyUnits));
            if (companyBuy > 0 && TryApplySucceeded(simulation, new BuyBackPublicUnitsCommand(president.Id, company.Id, companyBuy),
                    $"{company.Name} bought back {companyBuy} public {PluraliseShares(companyBuy)} to protect its presidency."))
            {
                AiStrategicEngagement.RecordOwnershipAssessment(simulation, president.Id, company.Id, false, companyBuy, false, false, false, null);
            }

            risk = AssessControlRisk(simulation.State, president, company);
            if (risk.IsThreatened)
            {
                // Picks the first matching reason in the order shown: personal solvency, no active
                // service yet, the president cannot afford one unit, the company reserve would be
                // breached, and otherwise control is still exposed.
                string failureReason = president.OutstandingLoanBalance > 0m
                    && president.Cash < personalReserve + company.UnitPrice
                    ? "personal_solvency_protected" :
                    !hasActiveService ? "pre_service_company_cash_protected" :
                    president.Cash < company.UnitPrice ? "defence_unaffordable" :
                    company.Treasury < company.UnitPrice + protectedCompanyCash ? "company_reserve_protected" :
                    "control_still_exposed";
                AiStrategicEngagement.RecordOwnershipAssessment(simulation, president.Id, company.Id, false, 0, false, false, false, failureReason);
            }
        }
    }

    /// <summary>
    /// The control block is the largest other owner's units plus public units minus the president's
    /// units. It is positive when the largest rival could overtake the president by buying the
    /// whole public float.
    /// </summary>
    private static AiControlRisk AssessControlRisk(GameState state, Player president, Company company)
    {
        int presidentUnits = state.GetPlayerHeldUnits(president.Id, company.Id);
        // DefaultIfEmpty(0) keeps Max from throwing when the president is the only owner.
        int largestOwnerUnits = state.EquityPositions
            .Where(position => position.CompanyId == company.Id && position.OwnerId != president.Id)
            .Select(position => position.Units)
            .DefaultIfEmpty(0)
            .Max();
        int publicUnits = state.GetPublicMarketUnits(company);
        // For example, president 10, rival 6 and public 5 give a block of 1, which counts as
        // threatened.
        int controlBlock = largestOwnerUnits + publicUnits - presidentUnits;
        bool threatened = controlBlock > 0;
        // Each unit the president buys moves from public to president and shrinks the block by 2,
        // so personal safety needs ceil(block / 2), at least 1. A company buyback removes only
        // public units, so it needs the full block.
        return new AiControlRisk(
            threatened,
            presidentUnits,
            largestOwnerUnits,
            publicUnits,
            threatened ? Math.Max(1, (int)Math.Ceiling(controlBlock / 2m)) : 0,
            threatened ? controlBlock : 0);
    }

    private static string PluraliseShares(int units) => units == 1 ? "share" : "shares";

    /// <summary>
    /// Does nothing while the player is in arrears. Otherwise it borrows the shortfall rounded up
    /// to a multiple of 250, capped by the remaining AI loan capacity. A need of 310 becomes 500,
    /// or 250 if only 250 of capacity is left.
    /// </summary>
    private static void TryTakeLoan(Simulation simulation, Player player, decimal neededCash)
    {
        if (neededCash <= 0m || player.HasLoanArrears) return;
        decimal availableCapacity = GetMaximumAiLoanPrincipal(player) - player.OutstandingLoanPrincipal;
        if (availableCapacity <= 0m) return;
        decimal principal = Math.Min(availableCapacity, Math.Ceiling(neededCash / 250m) * 250m);
        if (principal <= 0m) return;
        TryApply(simulation, new TakePlayerLoanCommand(player.Id, principal), $"{player.Name} borrowed {principal:C0}.");
    }

    private static decimal GetMaximumAiLoanPrincipal(Player player)
    {
        // Difficulty is clamped to 1 to 5, so difficulty 1 can never borrow and the cap grows by
        // 250 per level up to 1000.
        return Math.Clamp((int)player.AiDifficulty, 1, 5) switch
        {
            1 => 0m,
            2 => 250m,
            3 => 500m,
            4 => 750m,
            _ => 1000m
        };
    }

    private static bool TryFundCompanyTreasuryForRoute(
        Simulation simulation,
        Company company,
        decimal routeCost,
        decimal expectedAnnualRevenue,
        out string failureReason,
        bool allowBootstrapLoan = false,
        ResourceType? plannedResource = null)
    {
        failureReason = "";
        // When the treasury already covers the cost, no shares or loans are touched.
        if (company.Treasury >= routeCost) return true;

        Player controller = simulation.State.Players.FirstOrDefault(player => player.Id == company.PresidentId);
        if (controller is null)
        {
            failureReason = "company has no president available to provide additional capital.";
            return false;
        }

        // Checks total capacity before any command runs, so no shares are issued for a route that
        // cannot be fully funded.
        decimal fundingCapacity = GetRouteFundingCapacity(
            simulation.State, company, controller, allowBootstrapLoan);
        if (fundingCapacity < routeCost)
        {
            failureReason = $"available funding is {fundingCapacity:C0}, leaving a {routeCost - fundingCapacity:C0} shortfall.";
            return false;
        }

        decimal moneyNeeded = routeCost - company.Treasury;
        int unitsNeededNow = Math.Max(1, (int)Math.Ceiling(moneyNeeded / company.UnitPrice));

        // A discounted public issue is tried first, so the president's cash and loans are used
        // only for what the market does not cover.
        TryIssueSharesToMarket(simulation, company, controller, moneyNeeded);
        if (company.Treasury >= routeCost) return true;

        // The shortfall is recomputed because the market issue may have raised part of it. For
        // example, route 1000, treasury 400 and price 150 leave 600, which is 4 units.
        moneyNeeded = routeCost - company.Treasury;
        unitsNeededNow = Math.Max(1, (int)Math.Ceiling(moneyNeeded / company.UnitPrice));

        // Tops up treasury units by floating new shares. The authorised limit can still leave too
        // few, which is checked next.
        EnsureTreasurySharesForFunding(simulation, company, unitsNeededNow);
        if (company.TreasuryUnits < unitsNeededNow)
        {
            failureReason = $"only {company.TreasuryUnits} treasury shares are available; {unitsNeededNow} are needed.";
            return false;
        }

        decimal unitCost = unitsNeededNow * company.UnitPrice;
        decimal presidentReserve = GetProfile(controller).PersonalCashReserve;
        decimal presidentFunding = Math.Max(0m, controller.Cash - presidentReserve);
        decimal unfundedAmount = Math.Max(0m, unitCost - presidentFunding);
        // Personal borrowing is allowed only for a bootstrap request where the company can
        // actually start its first service.
        if (unfundedAmount > 0m && (!allowBootstrapLoan || !CanBootstrapRouteService(simulation.State, company, plannedResource)))
        {
            failureReason = allowBootstrapLoan
                ? "the company cannot start the planned first service with its current train and operations capacity."
                : "personal borrowing is reserved for a company's first viable route.";
            return false;
        }
        // Borrowing also has to pass the revenue test for servicing the debt, and the failure
        // message reports the threshold that was missed.
        if (unfundedAmount > 0m && !CanServiceNewRouteDebt(simulation.State, company, controller, unfundedAmount, expectedAnnualRevenue))
        {
            decimal requiredRevenue = GetRequiredAnnualRevenueForNewRouteDebt(simulation.State, company, controller, unfundedAmount);
            failureReason = $"expected annual revenue {expectedAnnualRevenue:C0} is below the {requiredRevenue:C0} debt-service threshold for a {unfundedAmount:C0} loan.";
            return false;
        }

        // The loan may come back smaller than asked because of the capacity cap, so cash is
        // checked again before the purchase.
        if (presidentFunding < unitCost) TryTakeLoan(simulation, controller, unitCost - presidentFunding);
        if (controller.Cash < unitCost)
        {
            failureReason = $"president can provide only {controller.Cash:C0} of the {unitCost:C0} investment required.";
            return false;
        }
        if (!TryApplySucceeded(simulation, new AcquireUnitsCommand(controller.Id, company.Id, unitsNeededNow), $"{controller.Name} funded {company.Name} for track."))
        {
            failureReason = "share purchase needed to fund the route was rejected.";
            return false;
        }
        // Returns the final treasury test rather than true, because the purchase may still leave
        // the treasury short of the route cost.
        return company.Treasury >= routeCost;
    }

    private static bool CanBootstrapRouteService(
        GameState state,
        Company company,
        ResourceType? plannedResource)
    {
        // Only a company with no active services qualifies. With zero services, the second test
        // fails only when Operations is zero or below.
        if (state.CountActiveServices(company.Id) > 0 || state.CountActiveServices(company.Id) >= company.Operations)
        {
            return false;
        }
        // Freight resources need an idle, non-rusted train with cargo capacity. Any other plan, or
        // no planned resource, needs passenger capacity.
        bool requiresFreight = plannedResource.HasValue && IsFreightResource(plannedResource.Value);
        return state.CompanyTrains.Any(train =>
            train.CompanyId == company.Id
            && train.Status != TrainStatus.Rusted
            && !train.AssignedServiceId.HasValue
            && (requiresFreight ? train.TotalCargoCapacity > 0 : train.TotalPassengerCapacity > 0));
    }

    private static void TryIssueSharesToMarket(Simulation simulation, Company company, Player president, decimal fundingShortfall)
    {
        if (fundingShortfall <= 0m) return;
        // Issues at 90% of the unit price, rounded to whole money, so 155 becomes 139.5 and rounds
        // to 140.
        decimal issuePrice = Math.Round(company.UnitPrice * 0.90m, 0, MidpointRounding.AwayFromZero);
        if (issuePrice <= 0m) return;
        // Units available for sale include those already in the treasury plus any still unissued
        // under the authorised limit.
        int availableUnits = company.TreasuryUnits + Math.Max(0, company.AuthorisedUnits - company.IssuedUnits);
        PublicMarketIssueCapacity annualCapacity = PublicMarketIssueService.GetCapacity(simulation.State, company);
        // Takes the smallest of the remaining annual issue capacity, the available units, and the
        // units needed to cover the shortfall, which is at least 1.
        int unitsToIssue = Math.Min(annualCapacity.Remaining, Math.Min(availableUnits, Math.Max(1, (int)Math.Ceiling(fundingShortfall / issuePrice))));
        int presidentHeldUnits = simulation.State.GetPlayerHeldUnits(president.Id, company.Id);
        int largestExternalOwnerUnits = simulation.State.EquityPositions
            .Where(position => position.CompanyId == company.Id && position.OwnerId != president.Id)
            .Select(position => position.Units)
            .DefaultIfEmpty(0)
            .Max();
        if (largestExternalOwnerUnits > 0)
        {
            int publicUnits = simulation.State.GetPublicMarketUnits(company);
            // The cap keeps the AssessControlRisk block at or below zero once the issued units
            // join the public float. For example, president 20, rival 8 and public 5 allow at most
            // 7 units.
            int issueHeadroom = Math.Max(0, presidentHeldUnits - largestExternalOwnerUnits - publicUnits);
            if (unitsToIssue > issueHeadroom)
            {
                RecordFinancingDecision(company.Id, $"Market issue capped at {issueHeadroom} shares to avoid exposing the presidency.");
                unitsToIssue = issueHeadroom;
            }
        }
        if (unitsToIssue <= 0)
        {
            return;
        }
        TryApply(simulation, new IssueCompanySharesCommand(president.Id, company.Id, unitsToIssue), $"{company.Name} raised public capital for its route.");
    }

    private static bool CanServiceNewRouteDebt(GameState state, Company company, Player president,
        decimal newLoanPrincipal, decimal expectedAnnualRevenue)
    {
        // Never add debt unless the post-investment operating plan can service it.
        return expectedAnnualRevenue >= GetRequiredAnnualRevenueForNewRouteDebt(
            state, company, president, newLoanPrincipal);
    }

    private static decimal GetRequiredAnnualRevenueForNewRouteDebt(GameState state,
        Company company, Player president, decimal newLoanPrincipal)
    {
        // The principal is rounded up to a multiple of 250 and repaid at 130% a year. A 300 loan
        // becomes 500, so 650 a year, or ceil(162.5) = 163 a quarter.
        decimal roundedPrincipal = Math.Ceiling(newLoanPrincipal / 250m) * 250m;
        decimal annualRepayment = roundedPrincipal * 1.30m;
        decimal quarterlyCashInvestment = Math.Ceiling(annualRepayment / 4m);
        // Costs are counted for at least one service, so a company with no service yet still
        // carries administration cost.
        int effectiveServices = Math.Max(1, state.CountActiveServices(company.Id));
        decimal operatingCosts = state.CalculateCompanyAdministrationCost(company, effectiveServices)
            + state.CalculateCompanyWarehouseMaintenanceCost(company)
            + state.CompanyTrains
                .Where(train => train.CompanyId == company.Id && train.Status != TrainStatus.Rusted)
                .Sum(train => state.TrainTypes.TryGetValue(train.TrainTypeId, out TrainType type)
                    ? type.MaintenancePerYear
                    : 0m);
        // The loan is assumed to buy company units at the current price. These are added to the
        // president's holding and capped at the issued units to estimate the dividend share.
        int newLoanUnits = company.UnitPrice <= 0m ? 0 : (int)Math.Ceiling(newLoanPrincipal / company.UnitPrice);
        int projectedInvestedUnits = Math.Min(company.IssuedUnits,
            state.GetPlayerHeldUnits(president.Id, company.Id)
            + newLoanUnits);
        decimal controllingDividend = company.IssuedUnits <= 0
            ? 0m
            : company.DividendPayoutRatio * projectedInvestedUnits / company.IssuedUnits;
        // Stop rather than take unbounded debt when the projected company cannot
        // pay a controlling dividend.
        if (controllingDividend <= 0m) return decimal.MaxValue;
        // The president's existing loan payment plus the new quarterly amount is grossed up by
        // 1.25. For example, 163 with payout 0.5 and 40 of 100 units (a share of 0.2) needs 203.75
        // / 0.2 = 1018.75 of revenue on top of operating costs.
        decimal requiredPersonalNetIncome = president.AnnualLoanPayment
            + quarterlyCashInvestment;
        decimal requiredIncomeTaxBasis = requiredPersonalNetIncome * 1.25m;
        decimal requiredDividend = requiredIncomeTaxBasis / controllingDividend;
        return operatingCosts + requiredDividend;
    }

    /// <summary>
    /// Floats only the units missing from the desired treasury count, bounded by authorised
    /// headroom. The caller checks whether enough units resulted.
    /// </summary>
    private static void EnsureTreasurySharesForFunding(Simulation simulation, Company company, int desiredTreasuryUnits)
    {
        if (company.TreasuryUnits >= desiredTreasuryUnits)
            return;
        int unauthorised = company.AuthorisedUnits - company.IssuedUnits;
        if (unauthorised <= 0)
            return;
        int unitsToIssue = Math.Min(unauthorised, desiredTreasuryUnits - company.TreasuryUnits);
        if (unitsToIssue <= 0)
            return;
        TryApply(simulation, new FloatCompanyCommand(company.Id, unitsToIssue), $"{company.Name} issued {unitsToIssue} shares for route funding.");
    }

    private static void BuyUsefulTrains(Simulation simulation, Company company, AiCompanyOpportunities opportunities)
    {
        AiProfile profile = GetCompanyProfile(simulation.State, company);
        // A train with both carriage kinds is counted in both the passenger and the freight
        // tallies.
        int passengerTrainCount = simulation.State.CompanyTrains.Count(train =>
            train.CompanyId == company.Id && train.Status != TrainStatus.Rusted && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Passenger));
        int freightTrainCount = simulation.State.CompanyTrains.Count(train =>
            train.CompanyId == company.Id && train.Status != TrainStatus.Rusted && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight));
        int unassignedPassengerTrains = simulation.State.CompanyTrains.Count(train =>
            train.CompanyId == company.Id && train.Status != TrainStatus.Rusted && !train.AssignedServiceId.HasValue && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Passenger));
        int unassignedFreightTrains = simulation.State.CompanyTrains.Count(train =>
            train.CompanyId == company.Id && train.Status != TrainStatus.Rusted && !train.AssignedServiceId.HasValue && train.Carriages.Any(carriage => carriage.Kind == CarriageKind.Freight));

        int usefulPassengerDestinations = opportunities.PassengerDestinations.Count;
        int usefulFreightContracts = opportunities.Contracts.Count;
        int usefulVictoryFreight = opportunities.VictoryFreight.Count;
        bool hasSecuredFreightOrders = HasOutstandingSecuredContract(simulation.State, company);

        // Freight demand is the largest of market freight, contracts and victory freight, and it
        // is at least 1 when a secured contract is outstanding.
        int freightDemand = 0;
        freightDemand = Math.Max(freightDemand, opportunities.MarketFreight.Count);
        freightDemand = Math.Max(freightDemand, usefulFreightContracts);
        freightDemand = Math.Max(freightDemand, usefulVictoryFreight);
        if (hasSecuredFreightOrders) freightDemand = Math.Max(freightDemand, 1);

        bool canSupplyPassengerOrigin = false;
        // Only a company with no freight demand and no passenger trains may justify a first
        // passenger train from its headquarters' supply potential.
        if (freightDemand == 0 && passengerTrainCount == 0 && GetHeadquarters(simulation.State, company) is { } headquarters)
        {
            canSupplyPassengerOrigin = HasUsefulPassengerSupplyPotential(headquarters);
        }

        // Each target is clamped between 1 and the smaller of the profile's train limit and the
        // company's Operations.
        int passengerTarget = usefulPassengerDestinations > 0 || canSupplyPassengerOrigin
            ? Math.Clamp(usefulPassengerDestinations, 1, Math.Min(profile.MaxTrainsPerCompany, company.Operations))
            : 0;
        int freightTarget = freightDemand > 0
            ? Math.Clamp(freightDemand, 1, Math.Min(profile.MaxTrainsPerCompany, company.Operations))
            : 0;

        int usefulFleetTarget = Math.Clamp(passengerTarget + freightTarget, 1, Math.Min(profile.MaxTrainsPerCompany, company.Operations));
        // Trains beyond a target do not count. For example, targets of 2 passenger and 1 freight
        // against 3 passenger and 0 freight trains count 2, which is below the target of 3, so
        // freight is bought.
        int usefulFleetCount = Math.Min(passengerTrainCount, passengerTarget) + Math.Min(freightTrainCount, freightTarget);
        if (usefulFleetCount >= usefulFleetTarget)
            return;

        // Buy less glamorous but useful rolling stock before perfecting the fleet.
        if (freightDemand > 0 && freightTrainCount < freightTarget && unassignedFreightTrains == 0)
        {
            // At most one freight train is bought per call, and only when no freight train is
            // sitting idle.
            if (TryBuyFreightTrain(simulation, company, profile, false))
            {
                freightTrainCount++;
                usefulFleetCount = Math.Min(passengerTrainCount, passengerTarget) + Math.Min(freightTrainCount, freightTarget);
            }
        }

        while ((usefulPassengerDestinations > 0 || canSupplyPassengerOrigin) && passengerTrainCount < passengerTarget && usefulFleetCount < usefulFleetTarget && unassignedPassengerTrains == 0)
        {
            // The first passenger train ignores the purchase reserve, so a company with no
            // passenger fleet can spend its whole treasury on one.
            decimal trainPurchaseReserve = passengerTrainCount == 0 ? 0m : profile.TrainPurchaseReserve;

            // Passenger-only types sort before mixed ones because false orders first. Then comes
            // capacity for a PassengerMagnate and speed for everyone else, followed by lower cost
            // and higher capacity.
            Trains.TrainType trainType = simulation.State.TrainTypes.Values
                .Where(trainType => ValteBex.Trains.TrainCatalogue.IsAvailable(simulation.State, trainType))
                .Where(trainType => ValteBex.Trains.TrainCatalogue.GetRemainingQuantity(simulation.State, trainType) > 0)
                .Where(trainType => trainType.PassengerCapacity > 0)
                .Where(trainType => trainType.PurchaseCost <= company.Treasury - trainPurchaseReserve)
                .OrderBy(trainType => trainType.CargoCapacity > 0)
                .ThenByDescending(trainType => profile.Personality == AiPersonality.PassengerMagnate ? trainType.PassengerCapacity : trainType.SpeedKph)
                .ThenBy(trainType => trainType.PurchaseCost)
                .ThenByDescending(trainType => trainType.PassengerCapacity)
                .FirstOrDefault();
            // The loop stops when no affordable type is in stock or a purchase fails, so a
            // rejected purchase is never retried in the same call.
            if (trainType is null)
                return;
            if (!TrainPurchaseService.TryBuyTrain(simulation.State, company, trainType.Id, out string purchaseReport, false))
                return;
            simulation.AddDebugMessage(purchaseReport);
            AiStrategicEngagement.RecordCompanyAction(simulation, company.Id, AiStrategicActionCategory.Fleet);
            passengerTrainCount++;
            usefulFleetCount = Math.Min(passengerTrainCount, passengerTarget) + Math.Min(freightTrainCount, freightTarget);
        }
    }
}
