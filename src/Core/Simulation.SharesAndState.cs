/*
 * Handles the simulation's share and contract commands, and keeps derived company and history data
 * in step with them. Command handlers check their input and the player's or company's funds before
 * changing anything, then move cash and units and adjust the share price. After that they reassign
 * the president and log the trade, all through the shared GameState. Roguelike campaign rules
 * block a human from leading another company and end the game when control of the campaign company
 * is lost. Change notifications can be batched, financial snapshots are added to the history, and
 * hex coordinates are converted to cube form.
 */
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    /// <summary>
    /// Every handler reads and writes game data through this object; the private setter means only
    /// Simulation can replace it.
    /// </summary>
    public GameState State { get; private set; } = new();

    public ValteBex.News.INewsIssueGenerator NewsIssueGenerator { get; set; } = new ValteBex.News.TemplateNewsIssueGenerator();

    /// <summary>
    /// Countdown timers in seconds, each starting at the delay given here.
    /// </summary>
    private double _aiSecondsUntilTurn = 2.5;
    private double _contractSecondsUntilCheck = 5;
    private double _insolvencySecondsUntilCheck = 5;

    /// <summary>
    /// Cooldown values keyed by player id, so AI players can be timed separately.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Guid, double> _aiCooldownByPlayerId = new();

    private static readonly decimal PrivateContractRewardMultiplier = 3m;
    private static readonly decimal PrivateContractSecuringCostRatio = 0.25m;

    private static readonly ResourceType[] ContractResourceTypes =
    [
        ResourceType.Goods,
        ResourceType.Coal,
        ResourceType.Oil,
        ResourceType.Steel,
        ResourceType.Products
    ];

    private readonly System.Collections.Generic.Dictionary<int, int> _generatedContractsByYear = new();
    /// <summary>
    /// The comparer is OrdinalIgnoreCase, so train type ids that differ only in letter case count
    /// as one already-announced type.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _announcedAvailableTrainTypeIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.HashSet<Guid> _announcedAvailableFactoryIds = new();

    private readonly System.Collections.Generic.HashSet<int> _queuedLegacyDecadeDraftYears = new();


    /// <summary>
    /// All checks run before any state changes, so a rejected command leaves treasury and contract
    /// untouched. A company whose Operations is zero or negative can secure no contracts, because
    /// the limit is clamped to zero. For example, with Operations 2 and two contracts already
    /// secured, the third attempt throws.
    /// </summary>
    private void SecurePrivateContract(Commands.SecurePrivateContractCommand command)
    {
        var company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        var contract = State.PublicContracts.SingleOrDefault(contract => contract.Id == command.ContractId)
            ?? throw new InvalidOperationException("Private contract was not found.");
        if (!contract.IsAvailablePrivate(State.CurrentYear)) throw new InvalidOperationException("Private contract is not available.");

        // Counts only contracts this company currently holds as secured private contracts; that
        // count is compared against its operations capacity.
        var securedCount = State.PublicContracts.Count(contract => contract.IsSecuredPrivate && contract.SecuredCompanyId == company.Id);
        if (securedCount >= Math.Max(0, company.Operations)) throw new InvalidOperationException($"{company.Name} needs more operations capacity to secure another private contract.");
        if (company.Treasury < contract.SecuringCost) throw new InvalidOperationException($"{company.Name} does not have enough treasury to secure this contract.");

        // The treasury is charged before the contract is marked secured, and both happen only
        // after the treasury check has passed.
        company.SpendTreasury(contract.SecuringCost);
        contract.Secure(company.Id, State.CurrentYear);
        DebugMessage?.Invoke($"{company.Name} secured private contract {contract.Name} for {contract.SecuringCost:C0}.");
    }


    /// <summary>
    /// Contracts that the tutorial script requires are refused before any change is made.
    /// </summary>
    private void AbandonPrivateContract(Commands.AbandonPrivateContractCommand command)
    {
        var company = State.Companies.Single(company => company.Id == command.CompanyId);
        var contract = State.PublicContracts.SingleOrDefault(contract => contract.Id == command.ContractId)
            ?? throw new InvalidOperationException("Private contract was not found.");
        if (Scenarios.ScenarioScriptRuntime.IsRequiredPrivateContract(State, contract)) throw new InvalidOperationException("This private contract is required by the tutorial and cannot be abandoned.");

        contract.Abandon(company.Id, State.CurrentYear);
        // For auction haulage contracts, cargo tied to the contract id is removed so it does not
        // outlive the contract.
        if (contract.IsAuctionHaulage) State.RemoveContractCargo(contract.Id);
        DebugMessage?.Invoke($"{company.Name} abandoned private contract {contract.Name}.");
    }


    /// <summary>
    /// Buys units directly from the company's treasury at the current UnitPrice, and the cash goes
    /// into the company as investment. Unlike a public-market purchase, the share price is not
    /// moved. For example, 4 units at 50 cost 200, taken from the owner and received by the
    /// company.
    /// </summary>
    private void AcquireUnits(Commands.AcquireUnitsCommand command)
    {
        var owner = State.Players.Single(p => p.Id == command.OwnerId);
        var company = State.Companies.Single(c => c.Id == command.CompanyId);
        if (command.Units <= 0) throw new InvalidOperationException("Units acquired must be positive.");

        var totalPrice = company.UnitPrice * command.Units;
        if (owner.Cash < totalPrice)
            throw new InvalidOperationException("Owner does not have enough cash.");
        if (WouldViolateCampaignCompanyLimit(owner, company, command.Units))
            throw new InvalidOperationException("Roguelike campaign mode does not allow the player to take presidency of another company.");

        company.SellTreasuryUnits(command.Units);
        owner.Cash -= totalPrice;
        company.ReceiveInvestment(totalPrice);

        // Creates the owner's position on first purchase, so each owner and company pair has at
        // most one position; SingleOrDefault would throw if there were two.
        var position = State.EquityPositions.SingleOrDefault(p => p.OwnerId == owner.Id && p.CompanyId == company.Id);
        if (position is null)
        {
            position = new EquityPosition(owner.Id, company.Id);
            State.EquityPositions.Add(position);
        }
        position.AddUnits(command.Units);
        // The president is recalculated after units change hands, because the buyer may now be the
        // largest holder.
        UpdatePresident(company);
        RecordRailwayTrade(command.OwnerId, company, StockTradeAction.Buy, command.Units, totalPrice);
    }

    /// <summary>
    /// Buys units that are already on the public market. The owner's cash goes down but the company
    /// receives nothing. The price is then pushed by a positive unit count, after the total has
    /// been charged at the old price.
    /// </summary>
    private void BuyPublicUnits(Commands.BuyPublicUnitsCommand command)
    {
        var owner = State.Players.Single(player => player.Id == command.OwnerId);
        var company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        if (command.Units <= 0) throw new InvalidOperationException("Units purchased must be positive.");
        if (State.GetPublicMarketUnits(company) < command.Units) throw new InvalidOperationException("The public market does not have enough shares available.");

        var totalPrice = company.UnitPrice * command.Units;
        if (owner.Cash < totalPrice) throw new InvalidOperationException("Owner does not have enough cash.");
        if (WouldViolateCampaignCompanyLimit(owner, company, command.Units))
            throw new InvalidOperationException("Roguelike campaign mode does not allow the player to take presidency of another company.");

        owner.Cash -= totalPrice;
        GetOrCreatePosition(owner.Id, company.Id).AddUnits(command.Units);
        ApplyShareTradingPriceMovement(company, command.Units);
        UpdatePresident(company);
        RecordRailwayTrade(command.OwnerId, company, StockTradeAction.Buy, command.Units, totalPrice);
        DebugMessage?.Invoke($"{owner.Name} bought {command.Units} {PluraliseShare(command.Units)} in {company.Name} from the public market for {totalPrice:C0}.");
    }

    /// <summary>
    /// Only the president may sell shares to the market, within a yearly allowance from
    /// PublicMarketIssueService.
    /// </summary>
    private void IssueCompanyShares(Commands.IssueCompanySharesCommand command)
    {
        var company = State.Companies.Single(c => c.Id == command.CompanyId);
        if (company.PresidentId != command.PresidentId)
            throw new InvalidOperationException("Only the company president may issue shares to the market.");

        // Capacity gives how many more shares may be sold in its Year; zero or negative requests
        // and any amount above Remaining are rejected.
        var capacity = PublicMarketIssueService.GetCapacity(State, company);
        if (command.Units <= 0 || command.Units > capacity.Remaining)
            throw new InvalidOperationException(capacity.Remaining > 0
                ? $"This company may sell at most {capacity.Remaining} more share(s) to the public market in {capacity.Year}."
                : $"This company has used its public-market share allowance for {capacity.Year}.");

        // Captured before new units are issued, so RecordSale receives the issued count as it was
        // before this sale.
        var issuedBeforeSale = company.IssuedUnits;
        // Treasury units are used first and only the shortfall is newly issued. For example,
        // selling 5 with 2 in treasury issues 3 new units, and this must not take IssuedUnits past
        // AuthorisedUnits.
        var newlyIssuedUnits = Math.Max(0, command.Units - company.TreasuryUnits);
        if (company.IssuedUnits + newlyIssuedUnits > company.AuthorisedUnits)
            throw new InvalidOperationException("Company does not have enough authorised shares for this issue.");

        if (newlyIssuedUnits > 0) company.IssueUnitsToTreasury(newlyIssuedUnits);

        // Shares are sold at a 10% discount, rounded to a whole amount with halves going up. For
        // example, UnitPrice 105 gives 94.5, which rounds to 95, so 5 units raise 475.
        var sharePrice = Math.Round(company.UnitPrice * 0.90m, 0, MidpointRounding.AwayFromZero);
        var proceeds = sharePrice * command.Units;
        company.SellTreasuryUnits(command.Units);
        company.ReceiveInvestment(proceeds);
        PublicMarketIssueService.RecordSale(State, company, command.Units, issuedBeforeSale);
        // A negative unit count moves the price as a sale, since supply on the market grows.
        ApplyShareTradingPriceMovement(company, -command.Units);
        DebugMessage?.Invoke($"{company.Name} issued {command.Units} share(s) to the market at {sharePrice:C0}, raising {proceeds:C0}.");
    }

    private void SellUnits(Commands.SellUnitsCommand command)
    {
        var owner = State.Players.Single(p => p.Id == command.OwnerId);
        var company = State.Companies.Single(c => c.Id == command.CompanyId);
        if (command.Units <= 0) throw new InvalidOperationException("Units sold must be positive.");

        // A missing position is treated the same as too few units.
        var position = State.EquityPositions.SingleOrDefault(p => p.OwnerId == owner.Id && p.CompanyId == company.Id);
        if (position is null || position.Units < command.Units) throw new InvalidOperationException("Owner does not have enough units.");

        // Proceeds use the price before the drop that this sale causes below.
        var proceeds = company.UnitPrice * command.Units;
        // Units are removed one at a time through RemoveUnit, so this takes command.Units calls.
        for (var index = 0; index < command.Units; index++) position.RemoveUnit();
        owner.Cash += proceeds;
        ApplyShareTradingPriceMovement(company, -command.Units);
        UpdatePresident(company);
        RecordRailwayTrade(command.OwnerId, company, StockTradeAction.Sell, command.Units, proceeds);
        DebugMessage?.Invoke($"{owner.Name} sold {command.Units} {PluraliseShare(command.Units)} in {company.Name} to the public market for {proceeds:C0}.");
    }

    /// <summary>
    /// The company pays from its treasury to take units off the public market back into its own
    /// treasury. No trade is logged, because no player takes part.
    /// </summary>
    private void BuyBackPublicUnits(Commands.BuyBackPublicUnitsCommand command)
    {
        var company = State.Companies.Single(candidate => candidate.Id == command.CompanyId);
        if (company.PresidentId != command.PresidentId)
            throw new InvalidOperationException("Only the company president may buy back public shares.");
        if (command.Units <= 0) throw new InvalidOperationException("Units bought back must be positive.");
        if (State.GetPublicMarketUnits(company) < command.Units) throw new InvalidOperationException("The public market does not have enough shares available.");

        // The whole buyback is charged at the current price, and the price then rises as for a
        // purchase.
        var price = company.UnitPrice * command.Units;
        if (company.Treasury < price) throw new InvalidOperationException("Company does not have enough treasury cash.");

        company.SpendTreasury(price);
        company.ReceiveTreasuryUnits(command.Units);
        ApplyShareTradingPriceMovement(company, command.Units);
        DebugMessage?.Invoke($"{company.Name} bought back {command.Units} public {PluraliseShare(command.Units)} for {price:C0}.");
    }

    /// <summary>
    /// UnitPrice is the average per share. Every caller first rejects counts of zero or less, so
    /// the division has a positive divisor.
    /// </summary>
    private void RecordRailwayTrade(Guid playerId, Company company, StockTradeAction action, int shares, decimal value)
    {
        State.StockTradingHistory.Add(new StockTrade
        {
            PlayerId = playerId,
            StockId = company.Id,
            StockName = company.Name,
            Market = StockTradeMarket.Railway,
            Action = action,
            Shares = shares,
            UnitPrice = value / shares,
            TotalValue = value,
            ElapsedSeconds = State.Clock.ElapsedSeconds
        });
    }

    /// <summary>
    /// A positive unit count is used for purchases and buybacks, and a negative one for sales and
    /// issues; the projection takes the current price and that signed count.
    /// </summary>
    private static void ApplyShareTradingPriceMovement(Economy.Company company, int units) =>
        company.UnitPrice = ShareTradingPriceService.Project(company.UnitPrice, units);

    /// <summary>
    /// The largest holder with more than zero units becomes president, and with no holders the post
    /// is cleared. If there is a tie, the sitting president keeps the post when among the tied;
    /// otherwise the lowest OwnerId in Guid ordering wins. For example, with A and B at 10 each and
    /// B sitting, B stays.
    /// </summary>
    private void UpdatePresident(Company company)
    {
        var oldPresident = company.PresidentId;
        var holdings = State.EquityPositions
            .Where(h => h.CompanyId == company.Id)
            .Where(h => h.Units > 0)
            .ToList();
        var largestHolding = holdings.Count == 0 ? 0 : holdings.Max(holding => holding.Units);
        if (largestHolding == 0)
        {
            company.PresidentId = null;
        }
        else
        {
            var president = holdings
                .FirstOrDefault(holding => holding.OwnerId == company.PresidentId && holding.Units == largestHolding)
                ?? holdings.Where(holding => holding.Units == largestHolding).OrderBy(holding => holding.OwnerId).First();
            company.PresidentId = president.OwnerId;
            // The start year is reset only on a real change; clearing to null keeps the old year.
            if (company.PresidentId != oldPresident) company.PresidentSinceYear = State.CurrentYear;
        }
    }

    private EquityPosition GetOrCreatePosition(Guid ownerId, Guid companyId)
    {
        var position = State.EquityPositions.SingleOrDefault(candidate => candidate.OwnerId == ownerId && candidate.CompanyId == companyId);
        if (position is not null) return position;

        position = new EquityPosition(ownerId, companyId);
        State.EquityPositions.Add(position);
        return position;
    }

    private static string PluraliseShare(int units) => units == 1 ? "share" : "shares";

    /// <summary>
    /// Applies only in a roguelike campaign, to human owners, and to companies other than the
    /// campaign company. It projects holdings as if the purchase had happened and reports whether
    /// the buyer would come out on top. For example, holding 3 against a rival's 6 and buying 4
    /// gives 7, so the purchase is blocked.
    /// </summary>
    private bool WouldViolateCampaignCompanyLimit(Player owner, Company company, int acquiredUnits)
    {
        if (!State.IsRoguelikeCampaign || !owner.IsHuman || company.Id == State.CampaignCompanyId)
            return false;

        var projectedLeader = State.EquityPositions
            .Where(position => position.CompanyId == company.Id)
            .Select(position => new { position.OwnerId, position.Units })
            .Append(new { OwnerId = owner.Id, Units = acquiredUnits })
            .GroupBy(position => position.OwnerId)
            .Select(group => new { OwnerId = group.Key, Units = group.Sum(position => position.Units) })
            .Where(position => position.Units > 0)
            .OrderByDescending(position => position.Units)
            .FirstOrDefault();

        return projectedLeader?.OwnerId == owner.Id;
    }

    /// <summary>
    /// Ends the game once the campaign player no longer holds the presidency of the campaign
    /// company. If the campaign ids are missing or the company no longer exists, it returns without
    /// ending the game.
    /// </summary>
    private void CheckCampaignFailure()
    {
        if (!State.IsRoguelikeCampaign || !State.CampaignCompanyId.HasValue || !State.CampaignPlayerId.HasValue) return;

        var campaignCompanyId = State.CampaignCompanyId.Value;
        var campaignPlayerId = State.CampaignPlayerId.Value;
        var company = State.Companies.FirstOrDefault(company => company.Id == campaignCompanyId);
        if (company is null || company.PresidentId == campaignPlayerId) return;

        State.EndGame(null, $"Campaign over: lost control of {company.Name}.");
        DebugMessage?. Invoke($"Campaign over: lost control of {company.Name}.");
    }

    /// <summary>
    /// While a batch is open, a change is only marked pending, so many changes can produce a single
    /// SimulationChanged event.
    /// </summary>
    private void NotifySimulationChanged()
    {
        if (_notificationBatchDepth > 0)
        {
            _notificationPending = true;
            return;
        }

        SimulationChanged?.Invoke();
    }

    private void BeginNotificationBatch() => _notificationBatchDepth++;
    /// <summary>
    /// Batches can nest; the event fires once, when the outermost batch closes and something is
    /// pending. An extra call with no open batch is ignored instead of making the depth negative.
    /// </summary>
    private void EndNotificationBatch()
    {
        if (_notificationBatchDepth <= 0) return;
        _notificationBatchDepth--;
        if (_notificationBatchDepth > 0 || !_notificationPending) return;
        _notificationPending = false;
        SimulationChanged?.Invoke();
    }

    /// <summary>
    /// Adds one snapshot to the history, covering company, factory, player, cargo and port values
    /// at the current elapsed time.
    /// </summary>
    private void RecordFinancialHistory(string label)
    {
        var sample = new FinancialHistorySample { ElapsedSeconds = State.Clock.ElapsedSeconds, Label = label };
        foreach (var company in State.Companies)
        {
            sample.CompanyTreasuryById[company.Id] = company.Treasury;
            sample.CompanyUnitPriceById[company.Id] = company.UnitPrice;
            // Track and train counts are worked out by scanning the whole world and train lists
            // once for each company.
            sample.CompanyTrackLineCountById[company.Id] = State.World.Edges.Count(edge => edge.OwnerCompanyId == company.Id);
            sample.CompanyTrainCountById[company.Id] = State.CompanyTrains.Count(train => train.CompanyId == company.Id);
            sample.CompanyServiceCountById[company.Id] = State.TrainServices.Count(service => service.CompanyId == company.Id);
        }
        foreach (var factory in State.World.Factories)
        {
            var investment = Economy.FactoryInvestmentService.Get(State, factory.Id);
            if (investment is null) continue;
            // EnsureMarketListing runs during sampling, so recording history can itself change a
            // factory's listing state. Only public listings with an initialised ledger get a
            // price.
            Economy.FactoryInvestmentService.EnsureMarketListing(State, factory, investment);
            if (investment.IsPublicListing && investment.ShareLedgerInitialized) sample.FactoryUnitPriceById[factory.Id] = investment.SharePrice;
        }
        foreach (var player in State.Players)
        {
            sample.PlayerCashById[player.Id] = player.Cash;
            sample.PlayerNetWorthById[player.Id] = State.CalculatePlayerNetWorth(player);
        }
        foreach (var resource in State.CargoMarket.TradedResources) sample.CargoPriceByResource[resource] = State.CargoMarket.GetUnitPrice(resource);
        foreach (var port in State.PortInvestments.Values) sample.PortUnitPriceById[port.PortId] = port.SharePrice;
        State.FinancialHistory.Add(sample);
    }

    /// <summary>
    /// Converts odd-q offset hex coordinates to cube (x, y, z), whose parts add up to zero. Q &amp;
    /// 1 makes Q minus it even, so the division is exact even for negative Q. For example, Q 3 and
    /// R 2 give z 2 - 1 = 1, so the result is (3, -4, 1).
    /// </summary>
    internal static (int, int, int) ToCubeCoordinates(HexCoordinate coordinate)
    {
        var x = coordinate.Q;
        var z = coordinate.R - (coordinate.Q - (coordinate.Q & 1)) / 2;
        return (x, -x - z, z);
    }
}
