/*
 * Holds the whole simulation state for one game and the rules that change it: the world map,
 * companies, players, trains, contracts, stations, warehouses and scenario settings. Contract and
 * auction haulage deliveries flow in through the record methods, which update contract progress
 * and per-company delivery totals and pay rewards on completion. Track building runs in three
 * steps: FindTrackRoute prices and validates a path, TryBuildTrackRoute pays for it and queues its
 * new edges, and UpdateConstruction advances one queued edge per company at a time until it
 * becomes owned track. Legacy modifiers from the company and, in campaign mode, from the campaign
 * profile scale most costs, rewards and build times through GetLegacyMultiplier. Game time is
 * derived from Clock.ElapsedSeconds, so CurrentYear and CurrentMonth never need to be stored.
 */
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Requests;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;
using System.Text.Json.Serialization;

namespace ValteBex.Core;

public class GameState
{
    public bool SeparateGeneratedProducerSettlementNames { get; set; }

    public bool RequireProcessorFactoryProspectuses { get; set; }

    public bool InitialFactoryProspectusesSpread { get; set; }

    public bool AdvisorModeEnabled { get; set; }

    public bool IsSpectatorMode { get; set; }

    /// <summary>
    /// Each 60 elapsed seconds adds one year. With StartingYear 1820 and 125 elapsed seconds, the
    /// result is 1820 + 2 = 1822.
    /// </summary>
    public int CurrentYear => StartingYear + (int)(Clock.ElapsedSeconds / 60);
    /// <summary>
    /// Each 5 elapsed seconds advances one month, wrapping every 12, and the result is 1-based. For
    /// 125 elapsed seconds: 125 / 5 = 25, and 25 % 12 = 1, so the month is 2.
    /// </summary>
    public int CurrentMonth => ((int)(Clock.ElapsedSeconds / 5) % 12) + 1;
    public bool IsGameOver { get; set; }
    public Guid? WinningPlayerId { get; set; }
    public string? GameOverReason { get; set; }

    // Holds the victory message until the owner chooses whether to retire or continue.
    public Guid? SecuredScenarioWinnerId { get; set; }
    public string? SecuredScenarioVictoryReason { get; set; }
    public bool ScenarioVictoryContinuationChosen { get; set; }
    /// <summary>
    /// True only between a secured scenario win and the owner's choice. Choosing to continue, or
    /// the game ending, clears it. It is computed from the stored fields, so it is left out of the
    /// saved JSON.
    /// </summary>
    [JsonIgnore] public bool IsScenarioVictoryDecisionPending => SecuredScenarioWinnerId.HasValue && !ScenarioVictoryContinuationChosen && !IsGameOver;

    public List<ScenarioDeliverySaveEntry> ScenarioDeliveries
    {
        // Flattens the keyed delivery totals into a list of entries for saving. Each read builds a
        // fresh list, so editing the returned list does not change the totals.
        get => _scenarioDeliveries.Select(pair => new ScenarioDeliverySaveEntry(pair.Key.CompanyId, pair.Key.Resource, pair.Value)).ToList();
        set
        {
            // The setter replaces all totals rather than merging. A null list clears them. When
            // two entries share a company and resource, the later entry wins.
            _scenarioDeliveries.Clear();
            foreach (var entry in value ?? new()) _scenarioDeliveries[(entry.CompanyId, entry.Resource)] = entry.Quantity;
        }
    }

    public void EndGame(Player? winner, string reason)
    {
        // The open auction session is cancelled before the game-over flags are set. A null winner
        // leaves WinningPlayerId null, which records an ended game with no winner.
        ValteBex.Auctions.AuctionHouseService.CancelOpenSession(this);
        IsGameOver = true;
        WinningPlayerId = winner?.Id;
        GameOverReason = reason;
    }

    /// <summary>
    /// Clears the end-of-game result and any pending scenario victory decision together, so
    /// IsScenarioVictoryDecisionPending also becomes false.
    /// </summary>
    public void ResetGameOver()
    {
        IsGameOver = false;
        WinningPlayerId = null;
        GameOverReason = null;
        SecuredScenarioWinnerId = null;
        SecuredScenarioVictoryReason = null;
        ScenarioVictoryContinuationChosen = false;
    }

    public int ScenarioDifficultyRating { get; set; }
    public int AiDecisionSeed { get; set; }
    public ScenarioScriptDefinition? ScenarioScript { get; set; }
    public bool DynamicIndustryGrowthEnabled { get; set; }
    public decimal? ScenarioTunnelCostOverride { get; set; }
    public float? ScenarioTunnelBuildTimeOverride { get; set; }
    public bool ScenarioDisableAiDecisions { get; set; }
    public int ScenarioAiStartDelayAfterHumanTrackMonths { get; set; }
    public double? ScenarioAiStartDelayBeganAtElapsedSeconds { get; set; }
    public bool ScenarioDisableAuctions { get; set; }
    public bool ScenarioDisableRequests { get; set; }
    public bool ScenarioDisableAnnualAuctions { get; set; }
    public bool ScenarioDisableCompanyReceivership { get; set; }
    public bool ScenarioDisableTrainAging { get; set; }
    public int? ScenarioMaximumHumanCompanies { get; set; }
    public int? ScenarioMaximumMarketShareIssueUnits { get; set; }
    public bool IsRoguelikeCampaign { get; set; }
    public Guid? CampaignPlayerId { get; set; }
    public Guid? CampaignCompanyId { get; set; }
    public LegacyCompanyProfile? LegacyCompanyProfile { get; set; }

    public int CountPlayerPresidencies(Guid playerId) =>
        Companies.Count(company => company.PresidentId == playerId);

    /// <summary>
    /// Sums the units held by every owner of the company's equity, whatever the owner. Negative
    /// position units count as zero, so a short position cannot shrink the total.
    /// </summary>
    public int GetPlayerHeldUnits(Guid companyId) =>
        EquityPositions
            .Where(position => position.CompanyId == companyId)
            .Sum(position => Math.Max(0, position.Units));

    public int GetPlayerHeldUnits(Guid playerId, Guid companyId) =>
        EquityPositions
            .Where(position => position.OwnerId == playerId && position.CompanyId == companyId)
            .Sum(position => Math.Max(0, position.Units));

    // Treasury and company orders can move temporarily. Derive ownership
    // from the equity ledger instead of trusting a stale cached total.
    public int GetPublicMarketUnits(Company company) =>
        Math.Max(0, company.IssuedUnits - company.TreasuryUnits - GetPlayerHeldUnits(company.Id));

    /// <summary>
    /// A negative minimumTreasury is treated as zero, so a president's company with a negative
    /// treasury never qualifies.
    /// </summary>
    public int CountQualifiedPlayerCompanies(Guid playerId, decimal minimumTreasury) =>
        Companies.Count(company =>
            company.PresidentId == playerId &&
            company.Treasury >= Math.Max(0m, minimumTreasury));

    /// <summary>
    /// Counts distinct cities served by any enabled or running service of a company the player
    /// presides over. Routes are found through their services, and the cities through the stops of
    /// those routes.
    /// </summary>
    public int CountPlayerServicedCities(Guid playerId)
    {
        var companyIds = Companies
            .Where(company => company.PresidentId == playerId)
            .Select(company => company.Id)
            .ToHashSet();
        var activeRouteIds = TrainServices
            .Where(service => companyIds.Contains(service.CompanyId) && (service.IsEnabled || service.IsRunning))
            .Select(service => service.TrainRouteId)
            .ToHashSet();
        // Stops whose CityId is Guid.Empty are skipped. A city visited by several routes or
        // several stops is counted once.
        return TrainRoutes
            .Where(route => activeRouteIds.Contains(route.Id))
            .SelectMany(route => route.Stops)
            .Select(stop => stop.CityId)
            .Where(cityId => cityId != Guid.Empty)
            .Distinct()
            .Count();
    }

    public int CountPlayerCompletedContracts(Guid playerId) =>
        PublicContracts.Count(contract => contract.IsCompleted && contract.CompletedPlayerId == playerId);

    public void SetAiDecisionSeed(int seed)
    {
        // Zero and negative seeds become 1, so a stored seed is always positive.
        AiDecisionSeed = seed <= 0 ? 1 : seed;
    }

    public void ConfigureScenario(
        string scenarioId,
        string scenarioName,
        ScenarioVictoryCondition victoryCondition,
        int startingYear,
        int endYear,
        ScenarioPublicContractRules? publicContractRules = null,
        int difficultyRating = 0,
        ScenarioScriptDefinition? script = null,
        ScenarioRules? rules = null)
    {
        // Blank scenario ids and names fall back to the sandbox defaults, matching the property
        // initialisers below.
        ScenarioId = string.IsNullOrWhiteSpace(scenarioId) ? "sandbox" : scenarioId;
        ScenarioName = string.IsNullOrWhiteSpace(scenarioName) ? "Sandbox" : scenarioName;
        // Zero or negative ratings mean unrated (0). Positive ratings are clamped to 1 to 5, so 9
        // is stored as 5.
        ScenarioDifficultyRating = difficultyRating <= 0 ? 0 : Math.Clamp(difficultyRating, 1, 5);
        VictoryCondition = victoryCondition ?? new ScenarioVictoryCondition();
        // When the victory condition carries no description, the default net-worth text is used.
        VictoryDescription = string.IsNullOrWhiteSpace(VictoryCondition.Description)
            ? "Highest net worth at the end year wins."
            : VictoryCondition.Description;
        // The starting year cannot fall before EconomyRules.StartingYear. The end year is always
        // at least one year after the start, so a request for 1850 to 1840 becomes 1850 to 1851.
        StartingYear = Math.Max(EconomyRules.StartingYear, startingYear);
        EndYear = Math.Max(StartingYear + 1, endYear);
        PublicContractRules = publicContractRules ?? new ScenarioPublicContractRules();
        ScenarioScript = script;
        // A fresh progress record is created on every configuration. It is enabled only when a
        // script is supplied.
        ScenarioScriptProgress = new ScenarioScriptProgress { IsEnabled = script != null };
        ScenarioTrackCostMultiplier = rules?.TrackCostMultiplier ?? 1m;
        // Absent rules give 12 subsidised opening edges at a 20% discount. A supplied rate is
        // clamped to the range 0 to 0.75, so 0.9 becomes 0.75, and a negative edge count becomes
        // 0.
        ScenarioOpeningTrackSubsidyEdges = Math.Max(0, rules?.OpeningTrackSubsidyEdges ?? 12);
        ScenarioOpeningTrackSubsidyRate = Math.Clamp(rules?.OpeningTrackSubsidyRate ?? 0.20m, 0m, 0.75m);
        ScenarioTrackBuildTimeMultiplier = rules?.TrackBuildTimeMultiplier ?? 1f;
        ScenarioTunnelCostOverride = rules?.TunnelCostOverride;
        ScenarioTunnelBuildTimeOverride = rules?.TunnelBuildTimeOverride;
        ScenarioDisableAiDecisions = rules?.DisableAiDecisions ?? false;
        ScenarioAiStartDelayAfterHumanTrackMonths = Math.Max(0, rules?.AiStartDelayAfterHumanTrackMonths ?? 0);
        // The AI delay start time is cleared, so a delay can begin again under the new scenario.
        ScenarioAiStartDelayBeganAtElapsedSeconds = null;
        ScenarioDisableAuctions = rules?.DisableAuctions ?? false;
        ScenarioDisableRequests = rules?.DisableRequests ?? false;
        // Turning off all auctions also turns off annual auctions, whatever the annual flag says.
        ScenarioDisableAnnualAuctions = (rules?.DisableAnnualAuctions == true) || ScenarioDisableAuctions;
        ScenarioDisableCompanyReceivership = rules?.DisableCompanyReceivership ?? false;
        ScenarioDisableTrainAging = rules?.DisableTrainAging ?? false;
        ScenarioMaximumHumanCompanies = rules?.MaximumHumanCompanies;
        ScenarioMaximumMarketShareIssueUnits = rules?.MaximumMarketShareIssueUnits;
        // Scenario delivery totals from any earlier configuration are discarded.
        _scenarioDeliveries.Clear();
    }

    /// <summary>
    /// Resets campaign ownership and any pending legacy upgrade drafts. A profile exists only while
    /// campaign mode is enabled: a missing one is created, and disabling drops it.
    /// </summary>
    public void ConfigureCampaign(bool enabled, LegacyCompanyProfile? profile = null)
    {
        IsRoguelikeCampaign = enabled;
        CampaignPlayerId = null;
        CampaignCompanyId = null;
        LegacyCompanyProfile = enabled ? profile ?? new LegacyCompanyProfile() : null;
        PendingLegacyUpgradeDrafts.Clear();
    }

    /// <summary>
    /// Has no effect outside campaign mode. It binds the campaign to this player and company, which
    /// GetLegacyModifierPercent uses to decide which company receives profile modifiers, and copies
    /// the company's name and colour into the profile.
    /// </summary>
    public void RegisterCampaignCompany(Player player, Company company)
    {
        if (!IsRoguelikeCampaign) return;
        CampaignPlayerId = player.Id;
        CampaignCompanyId = company.Id;
        if (LegacyCompanyProfile != null)
        {
            LegacyCompanyProfile.CompanyName = company.Name;
            LegacyCompanyProfile.CompanyColor = company.Color;
        }
    }

    /// <summary>
    /// Adds the delivery to the company's scenario totals before any contract checks, so deliveries
    /// to the headquarters city still count there even though they never advance a contract.
    /// </summary>
    public void RecordContractDelivery(Company company, City destination, ResourceType resource, int quantity)
    {
        if (quantity <= 0) return;
        RecordScenarioDelivery(company.Id, resource, quantity);
        if (company.HeadquartersCityId == destination.Id) return;
        // The whole quantity is added to every matching contract, not split between them. Auction
        // haulage contracts are excluded because they are handled by RecordAuctionHaulageDelivery.
        // The matches are copied to a list before the loop, which completes contracts and pays
        // rewards.
        foreach (var contract in PublicContracts.Where(contract => !contract.IsAuctionHaulage &&
                     CanRecordDeliveryForContract(contract, company) &&
                     contract.DestinationCityId == destination.Id && contract.Resource == resource).ToList())
        {
            int before = contract.GetProgress(company.Id);
            contract.AddProgress(company.Id, quantity);
            int after = contract.GetProgress(company.Id);
            // If AddProgress did not raise the recorded progress, the delivery changed nothing for
            // this contract, so no completion is considered.
            if (after <= before) continue;
            // A contract completes only on the delivery that lifts progress to its target, and
            // only once. After completion it triggers a reward and, through
            // QueueContractUpgradeDraft, a company-scoped upgrade draft.
            if (after < contract.TargetQuantity || contract.IsCompleted) continue;
            contract.Complete(company.Id, company.PresidentId, CurrentYear);
            ApplyContractReward(company, contract);
            QueueContractUpgradeDraft(company, contract);
        }
    }

    /// <summary>
    /// Gives the largest remaining quantity across the matching contracts, or 0 when none match.
    /// For example, targets of 100 with 70 delivered and of 50 with none delivered give max(30, 50)
    /// = 50.
    /// </summary>
    public int GetContractAcceptableQuantity(Company company, City destination, ResourceType resource) =>
        PublicContracts.Where(contract => !contract.IsAuctionHaulage && CanRecordDeliveryForContract(contract, company) &&
                contract.DestinationCityId == destination.Id && contract.Resource == resource)
            .Select(contract => Math.Max(0, contract.TargetQuantity - contract.GetProgress(company.Id)))
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// Gives the largest cargo still waiting at the origin among the company's active haulage
    /// contracts for this resource. Passing requiredContractId limits the search to that one
    /// contract.
    /// </summary>
    public int GetAuctionHaulageSupply(Guid companyId, Guid originCityId, ResourceType resource, Guid? requiredContractId = null) =>
        PublicContracts.Where(contract => contract.IsAuctionHaulage && contract.SecuredCompanyId == companyId &&
                contract.OriginCityId == originCityId && contract.Resource == resource &&
                contract.IsActiveAt(CurrentYear, CurrentMonth) &&
                (requiredContractId == null || contract.Id == requiredContractId))
            .Select(contract => Math.Max(0, contract.HaulageCargoRemaining)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Like GetContractAcceptableQuantity, but only for auction haulage contracts the company has
    /// secured and that are active this month.
    /// </summary>
    public int GetAuctionHaulageAcceptableQuantity(Guid companyId, Guid destinationCityId, ResourceType resource) =>
        PublicContracts.Where(contract => contract.IsAuctionHaulage && contract.SecuredCompanyId == companyId &&
                contract.DestinationCityId == destinationCityId && contract.Resource == resource &&
                contract.IsActiveAt(CurrentYear, CurrentMonth))
            .Select(contract => Math.Max(0, contract.TargetQuantity - contract.GetProgress(companyId))).DefaultIfEmpty(0).Max();

    public HaulageCargoTransfer TakeAuctionHaulageCargo(
        Guid companyId,
        Guid originCityId,
        ResourceType resource,
        int quantity,
        Guid? requiredContractId = null)
    {
        // The default transfer is returned for a zero or negative request, and also when no
        // contract can supply cargo.
        if (quantity <= 0) return default;
        // Cargo is drawn from the contract that expires soonest, by year and then by month.
        // Contracts with no cargo left are skipped.
        var contract = PublicContracts.Where(contract => contract.IsAuctionHaulage && contract.SecuredCompanyId == companyId &&
                contract.OriginCityId == originCityId && contract.Resource == resource &&
                contract.IsActiveAt(CurrentYear, CurrentMonth) && contract.HaulageCargoRemaining > 0 &&
                (requiredContractId == null || contract.Id == requiredContractId))
            .OrderBy(contract => contract.ExpiresYear).ThenBy(contract => contract.ExpiresMonth).FirstOrDefault();
        if (contract == null) return default;
        // Takes no more than the contract holds. A request for 60 against 40 remaining takes 40
        // and leaves 0. The transfer records which contract supplied the cargo, so the later
        // delivery can be credited to the same contract.
        int taken = Math.Min(quantity, contract.HaulageCargoRemaining);
        contract.HaulageCargoRemaining -= taken;
        return new HaulageCargoTransfer(contract.Id, taken);
    }

    public int RecordAuctionHaulageDelivery(Company company, Guid contractId, City destination, int quantity)
    {
        // The contract must be the named auction haulage contract, secured by this company, bound
        // for this destination and active now. Otherwise nothing is credited and 0 is returned.
        var contract = PublicContracts.FirstOrDefault(contract => contract.Id == contractId && contract.IsAuctionHaulage &&
            contract.SecuredCompanyId == company.Id && contract.DestinationCityId == destination.Id &&
            contract.IsActiveAt(CurrentYear, CurrentMonth));
        if (contract == null || quantity <= 0) return 0;
        // The delivery is capped at what the contract still needs. With a target of 100, 90
        // already delivered and 25 offered, 10 are credited and returned, and the caller keeps the
        // other 15.
        int delivered = Math.Min(quantity, contract.TargetQuantity - contract.GetProgress(company.Id));
        if (delivered <= 0) return 0;
        contract.AddProgress(company.Id, delivered);
        RecordScenarioDelivery(company.Id, contract.Resource, delivered);
        // Completion pays the contract reward. Unlike RecordContractDelivery, this path queues no
        // upgrade draft.
        if (contract.GetProgress(company.Id) >= contract.TargetQuantity && !contract.IsCompleted)
        {
            contract.Complete(company.Id, company.PresidentId, CurrentYear);
            ApplyContractReward(company, contract);
        }
        return delivered;
    }

    /// <summary>
    /// Clears every carriage load on every company train that holds cargo for this contract, and
    /// returns the total quantity that was removed.
    /// </summary>
    public int RemoveContractCargo(Guid contractId)
    {
        int removed = 0;
        foreach (var load in CompanyTrains.SelectMany(train => train.LoadsByCarriageId.Values)
                     .Where(load => load.OwnershipType == CargoOwnershipType.Contract && load.ContractId == contractId))
        {
            removed += load.Quantity;
            load.Clear();
        }
        return removed;
    }

    /// <summary>
    /// Returns 0 for any company and resource pair with no deliveries recorded.
    /// </summary>
    public int GetScenarioDelivery(Guid companyId, ResourceType resource) =>
        _scenarioDeliveries.GetValueOrDefault((companyId, resource));

    public void RecordScenarioDelivery(Guid companyId, ResourceType resource, int quantity)
    {
        // Zero and negative quantities are ignored, so totals can only grow here.
        if (quantity <= 0) return;
        var key = (companyId, resource);
        _scenarioDeliveries[key] = GetScenarioDelivery(companyId, resource) + quantity;
    }

    /// <summary>
    /// Used when one company's results pass to another. The source company's export count and
    /// delivery totals are added to the destination's and then removed from the source. When both
    /// ids are the same, the call does nothing, so totals are not lost.
    /// </summary>
    public void MergeScenarioDeliveries(Guid sourceCompanyId, Guid destinationCompanyId)
    {
        if (sourceCompanyId == destinationCompanyId) return;
        if (ProductionRace.ExportsByCompany.Remove(sourceCompanyId, out int exports))
            ProductionRace.ExportsByCompany[destinationCompanyId] =
                ProductionRace.ExportsByCompany.GetValueOrDefault(destinationCompanyId) + exports;
        // The matching entries are copied to a list first, because the dictionary is written to
        // and removed from inside the loop.
        foreach (var entry in _scenarioDeliveries
                     .Where(entry => entry.Key.CompanyId == sourceCompanyId)
                     .ToList())
        {
            var destinationKey = (destinationCompanyId, entry.Key.Resource);
            _scenarioDeliveries[destinationKey] = _scenarioDeliveries.GetValueOrDefault(destinationKey) + entry.Value;
            _scenarioDeliveries.Remove(entry.Key);
        }
    }

    private void ApplyContractReward(Company company, PublicContract contract)
    {
        // The president is looked up only when there is a president bonus to pay. A company with
        // no president, or a president missing from Players, gets no bonus line.
        var player = contract.Reward.PresidentBonus > 0 && company.PresidentId.HasValue
            ? Players.FirstOrDefault(player => player.Id == company.PresidentId.Value) : null;
        var reward = contract.Reward;
        var parts = new List<string>();
        if (reward.CompanyRevenue > 0m)
        {
            // Company revenue is scaled by the ContractReward legacy multiplier and rounded to
            // whole units, with halves rounded away from zero. For example, 1000 with a +15%
            // modifier pays 1150.
            decimal revenue = Math.Round(reward.CompanyRevenue * GetLegacyMultiplier(
                company, LegacyModifierKind.ContractReward), 0, MidpointRounding.AwayFromZero);
            company.ReceiveOperatingRevenue(revenue);
            parts.Add($"{revenue:C0} revenue");
        }
        if (reward.SharePricePercent > 0m)
        {
            // The unit price is multiplied by one plus the percentage, so a 10% reward scales the
            // price by 1.10.
            company.AdjustUnitPrice(1m + reward.SharePricePercent / 100m);
            parts.Add($"+{reward.SharePricePercent:0.#}% share price");
        }
        if (player != null)
        {
            player.Cash += reward.PresidentBonus;
            parts.Add($"{reward.PresidentBonus:C0} president bonus");
        }
        // The completion message lists each reward that was granted. When there were none, it
        // reads "prestige only.".
        PendingContractMessages.Add($"{company.Name} completed {(contract.IsPrivate ? "private" : "public")} contract {contract.Name}: " +
                                    $"{(parts.Count == 0 ? "prestige only." : string.Join(", ", parts) + ".")}");
    }

    /// <summary>
    /// Deliveries count only for contracts active in the current year and month. A private contract
    /// also accepts only the company that secured it.
    /// </summary>
    private bool CanRecordDeliveryForContract(PublicContract contract, Company company)
    {
        if (!contract.IsActiveAt(CurrentYear, CurrentMonth)) return false;
        return !contract.IsPrivate || contract.SecuredCompanyId == company.Id;
    }

    public LegacyUpgradeDraft? QueueLegacyUpgradeDraft(
        LegacyUpgradeDraftReason reason,
        int year,
        string source,
        string seed,
        Guid? companyId = null)
    {
        // Company-scoped drafts are always queued. Drafts without a company need campaign mode and
        // a legacy profile; otherwise null is returned and nothing is queued.
        if (companyId == null && (!IsRoguelikeCampaign || LegacyCompanyProfile == null)) return null;
        var draft = LegacyUpgradeCatalogue.CreateDraft(reason, year, source, seed, companyId);
        PendingLegacyUpgradeDrafts.Add(draft);
        return draft;
    }

    public LegacyUpgradeChoice SelectLegacyUpgrade(Guid draftId, string choiceId)
    {
        // Throws when the draft or the choice is not found, so an unknown id never applies a
        // modifier.
        var draft = PendingLegacyUpgradeDrafts.FirstOrDefault(draft => draft.Id == draftId)
                    ?? throw new InvalidOperationException("Upgrade draft was not found.");
        var choice = draft.Choices.FirstOrDefault(choice => choice.Id == choiceId)
                     ?? throw new InvalidOperationException("Upgrade choice was not found.");
        // A draft tied to a company applies the choice to that company. Any other draft applies it
        // to the campaign profile, which must exist in campaign mode.
        if (draft.CompanyId is { } companyId)
        {
            var company = Companies.SingleOrDefault(company => company.Id == companyId)
                      ?? throw new InvalidOperationException("Upgrade company was not found.");
            company.AddModifier(choice);
        }
        else
        {
            if (!IsRoguelikeCampaign || LegacyCompanyProfile == null) throw new InvalidOperationException("Legacy upgrades are only available in roguelike campaign mode.");
            LegacyCompanyProfile.AddModifier(choice);
        }
        // The draft is marked resolved and removed from the pending list, so the same draft cannot
        // be chosen twice.
        draft.IsResolved = true;
        PendingLegacyUpgradeDrafts.Remove(draft);
        // A draft raised as a railway request bonus also settles its request, but only if the
        // request is still waiting in CampaignBonusReady. The request becomes Claimed and its
        // marker turns off, and the company's next offer is pushed six month indices past the
        // current month.
        if (draft.Reason == LegacyUpgradeDraftReason.RequestCampaign)
        {
            var request = Requests.Items.FirstOrDefault(request => request.CompletionBonusDraftId == draft.Id &&
                request.Status == RailwayRequestStatus.CampaignBonusReady);
            if (request != null)
            {
                request.Status = RailwayRequestStatus.Claimed;
                request.MarkerColour = RailwayRequestMarkerColour.Off;
                // The per-company offer table is created on first use if it is null.
                Requests.NextOfferMonthByCompany ??= new();
                Requests.NextOfferMonthByCompany[request.CompanyId] = RailwayRequestService.CurrentMonthIndex(this) + 6;
            }
        }
        return choice;
    }

    public LegacyUpgradeDraft RerollLegacyUpgradeDraft(Guid draftId, string seed)
    {
        var draft = PendingLegacyUpgradeDrafts.FirstOrDefault(draft => draft.Id == draftId)
                    ?? throw new InvalidOperationException("Upgrade draft was not found.");
        // The current choice ids are saved so the loop can tell whether a reroll produced a
        // different set.
        var previous = draft.Choices.Select(choice => choice.Id).ToList();
        LegacyUpgradeDraft? reroll = null;
        // Up to eight seeds are tried, each derived from the caller's seed and the attempt number.
        // The loop stops at the first draft whose ordered choice ids differ from the previous
        // ones. If all eight match, the last draft is used anyway.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            reroll = LegacyUpgradeCatalogue.CreateDraft(
                draft.Reason, draft.Year, draft.Source, $"{seed}:reroll:{attempt}", draft.CompanyId);
            if (!reroll.Choices.Select(choice => choice.Id).SequenceEqual(previous)) break;
        }
        // The choices are replaced in place, so the draft keeps its Id and any reference held by
        // the caller stays valid.
        draft.Choices.Clear();
        draft.Choices.AddRange(reroll!.Choices);
        return draft;
    }

    /// <summary>
    /// The seed joins scenario, company, contract and year, so the same completion always produces
    /// the same draft. The draft is company-scoped, so it is queued even outside campaign mode.
    /// </summary>
    private void QueueContractUpgradeDraft(Company company, PublicContract contract) =>
        QueueLegacyUpgradeDraft(contract.IsPrivate
                ? LegacyUpgradeDraftReason.PrivateContract
                : LegacyUpgradeDraftReason.PublicContract,
            CurrentYear,
            contract.Name,
            $"{ScenarioId}:{company.Id}:{contract.Id}:{CurrentYear}",
            company.Id);

    public void QueueContractMessage(string message)
    {
        // Blank messages are dropped, and others are stored trimmed.
        if (!string.IsNullOrWhiteSpace(message)) PendingContractMessages.Add(message.Trim());
    }

    public void InitializePassengerPools()
    {
        // Must run before UpdatePassengerPools so every city has its resource pools.
        foreach (var city in World.Cities)
            city.EnsureResourcePoolsInitialized();
    }

    public void UpdatePassengerPools(double deltaSeconds)
    {
        // A zero or negative time step leaves all pools unchanged.
        if (deltaSeconds <= 0) return;

        // The elapsed seconds are divided by 60 to scale regeneration, so a 30-second step
        // regenerates half as much as a 60-second step.
        decimal monthsDelta = (decimal)(deltaSeconds / 60.0);
        foreach (var city in World.Cities)
        {
            var station = GetStationAt(city.Location);
            // A station of level 3 or higher at the settlement raises regeneration by 25%.
            decimal bonus = station != null && station.Level >= 3 ? 1.25m : 1m;
            city.RegenerateResourcePools(monthsDelta, bonus);
        }

        // Only producer factories that FactoryInvestmentService reports open this year regenerate
        // supply.
        foreach (var factory in World.Factories.Where(factory =>
                     factory.Kind == FactoryKind.Producer &&
                     FactoryInvestmentService.IsOpen(this, factory, CurrentYear)))
        {
            var station = GetStationAt(factory.Location);
            decimal bonus = station != null && station.Level >= 3 ? 1.25m : 1m;
            // A factory served per company keeps a separate supply for each company not in
            // receivership, each at its own rate. Any other factory regenerates one shared supply.
            if (FactoryInvestmentService.UsesCompanyService(this, factory))
            {
                foreach (var operator_ in Companies.Where(company => !company.IsInReceivership))
                    factory.RegenerateCompanyProducerSupply(
                        operator_.Id,
                        FactoryInvestmentService.GetCompanyProducerSupplyRate(this, factory, operator_.Id),
                        monthsDelta,
                        bonus);
            }
            else factory.RegenerateProducerSupply(monthsDelta, bonus);
        }
    }

    /// <summary>
    /// Returns the first station at the location. Each location has at most one station, because
    /// station creation goes through AddFreeStation, which reuses an existing one.
    /// </summary>
    public Station? GetStationAt(HexCoordinate location) =>
        Stations.FirstOrDefault(station => station.Location == location);

    /// <summary>
    /// Only completed track owned by the company counts. Edges that are being built or are queued
    /// do not connect the company to a location.
    /// </summary>
    public bool IsCompanyConnectedTo(Guid companyId, HexCoordinate location) =>
        World.Edges.Any(edge => edge.OwnerCompanyId == companyId && (edge.A == location || edge.B == location));

    /// <summary>
    /// Checks run in a fixed order, and the first failure is reported: company, playable hex, free
    /// location, city or factory site, connected track, then treasury against the legacy-adjusted
    /// station cost.
    /// </summary>
    public bool CanBuildStation(Guid companyId, HexCoordinate location, out string failureReason)
    {
        failureReason = "";

        var company = Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        if (company == null)
        {
            failureReason = "Company not found.";
            return false;
        }

        if (!World.Hexes.TryGetValue(location, out var hex) || !hex.IsPlayable)
        {
            failureReason = "Stations must be built inside the playable territory.";
            return false;
        }

        if (GetStationAt(location) != null)
        {
            failureReason = "This location already has a station.";
            return false;
        }

        bool isSettlement = World.Cities.Any(city => city.Location == location) ||
                            World.Factories.Any(factory => factory.Location == location);
        if (!isSettlement)
        {
            failureReason = "Stations may only be built at a city or factory.";
            return false;
        }

        if (!IsCompanyConnectedTo(companyId, location))
        {
            failureReason = "The company must first connect completed track to this location.";
            return false;
        }

        decimal cost = GetStationBuildCost(company);
        if (company.Treasury < cost)
        {
            failureReason = $"{company.Name} needs {cost:C0} to build a station.";
            return false;
        }

        return true;
    }

    public bool TryBuildStation(Guid companyId, HexCoordinate location, out Station? station, out string failureReason)
    {
        station = null;
        if (!CanBuildStation(companyId, location, out failureReason)) return false;

        // CanBuildStation has already found the company. The cost is worked out again from the
        // same legacy multiplier, so it matches the amount that was checked.
        var company = Companies.Single(candidate => candidate.Id == companyId);
        company.SpendTreasury(GetStationBuildCost(company));
        station = AddFreeStation(companyId, location);
        return true;
    }

    public Station AddFreeStation(Guid companyId, HexCoordinate location, int level = 1)
    {
        // Returns the existing station unchanged when the location already has one, whatever its
        // owner or level. This makes repeated calls harmless.
        var existing = GetStationAt(location);
        if (existing != null) return existing;

        var city = World.Cities.FirstOrDefault(city => city.Location == location);
        // The station is named after the city, factory or warehouse at the location, in that order
        // of preference. If none is there, it falls back to "Railway", giving "Railway Station".
        var name = city?.Name ?? World.Factories.FirstOrDefault(factory => factory.Location == location)?.Name ??
                   Warehouses.FirstOrDefault(warehouse => warehouse.Location == location)?.Name ?? "Railway";
        var station = new Station
        {
            OwnerCompanyId = companyId,
            Location = location,
            Name = $"{name} Station",
            Level = Math.Clamp(level, 1, 3)
        };
        Stations.Add(station);
        OrientStationFromExistingTrack(station);
        return station;
    }

    public void OrientStationFromExistingTrack(Station station)
    {
        // A station that already has a corridor keeps it. Only unset corridors are derived from
        // track.
        if (station.CorridorDirection.HasValue) return;
        // Each touching edge gives a direction, and each direction is grouped with its opposite
        // under the smaller of the two indexes, forming one axis. The axis with the most edges
        // wins, and ties go to the smaller key. The corridor becomes the direction of the first
        // edge in that axis. With no valid touching edges, it stays null.
        var connected = World.Edges
            .Where(edge => edge.A == station.Location || edge.B == station.Location)
            .Select(edge => StationRules.GetDirectionIndex(station.Location, edge.A == station.Location ? edge.B : edge.A))
            .Where(candidate => candidate >= 0)
            .GroupBy(candidate => Math.Min(candidate, StationRules.GetOppositeDirection(candidate)))
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Select(group => (int?)group.First())
            .FirstOrDefault();
        station.CorridorDirection = connected;
    }

    public void EnsureAutomaticStations()
    {
        // Gives each company a free station at its headquarters city and at each of its
        // warehouses. Locations that already have a station keep it, because AddFreeStation
        // returns existing stations.
        foreach (var company in Companies.Where(company => company.HeadquartersCityId.HasValue))
        {
            var city = World.Cities.FirstOrDefault(candidate =>
                candidate.Id == company.HeadquartersCityId!.Value);
            if (city != null) AddFreeStation(company.Id, city.Location);
        }
        foreach (var warehouse in Warehouses)
            AddFreeStation(warehouse.CompanyId, warehouse.Location);
    }

    /// <summary>
    /// Only the owner can upgrade, and only below the maximum level and with enough treasury. The
    /// cost is read from the station before Upgrade runs, so the price paid is the one for the
    /// current level.
    /// </summary>
    public bool TryUpgradeStation(Guid companyId, Guid stationId, out string failureReason)
    {
        failureReason = "";
        var company = Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        var station = Stations.FirstOrDefault(candidate => candidate.Id == stationId);
        if (company == null || station == null)
        {
            failureReason = "Company or station not found.";
            return false;
        }
        if (station.OwnerCompanyId != companyId)
        {
            failureReason = "Only the station owner may upgrade it.";
            return false;
        }
        if (!station.CanUpgrade)
        {
            failureReason = "Station is already at maximum level.";
            return false;
        }
        if (company.Treasury < station.UpgradeCost)
        {
            failureReason = $"{company.Name} needs {station.UpgradeCost:C0} to upgrade this station.";
            return false;
        }

        company.SpendTreasury(station.UpgradeCost);
        station.Upgrade();
        return true;
    }

    public decimal CalculatePlayerNetWorth(Player player)
    {
        // Each of the player's positions is valued at units times the company's current unit
        // price. Positions in companies that no longer exist drop out of the join.
        decimal equityValue = EquityPositions
            .Where(position => position.OwnerId == player.Id)
            .Join(Companies, position => position.CompanyId, company => company.Id, (position, company) => position.Units * company.UnitPrice)
            .Sum();

        // While a factory is still being funded, the player's committed cash counts at face value.
        // A publicly listed factory adds the player's shares at the share price. An investment in
        // neither state adds nothing. EnsureShareLedger runs on every investment first, so this
        // valuation may also set up share ledgers.
        decimal factoryValue = FactoryInvestments.Investments.Values
            .Sum(investment =>
            {
                FactoryInvestmentService.EnsureShareLedger(investment);
                decimal preOpeningCommitment = investment.Status == FactoryFundingStatus.Funding
                    ? investment.PlayerCommitments.GetValueOrDefault(player.Id)
                    : 0m;
                decimal openingShares = investment.IsPublicListing
                    ? investment.PlayerShares.GetValueOrDefault(player.Id) * investment.SharePrice
                    : 0m;
                return preOpeningCommitment + openingShares;
            });

        decimal portValue = PortInvestments.Values.Sum(port => port.PlayerShares.GetValueOrDefault(player.Id) * port.SharePrice);

        // Net worth is cash plus all holdings minus outstanding loans. For example, 500 cash, 2000
        // equity, 300 factory, 0 port and 400 owed give 2400.
        return player.Cash + equityValue + factoryValue + portValue - player.OutstandingLoanBalance;
    }

    public int CountActiveServices(Guid companyId)
    {
        // A service counts as active when it is enabled or already running, which matches the
        // check CountPlayerServicedCities uses.
        return TrainServices.Count(service => service.CompanyId == companyId && (service.IsEnabled || service.IsRunning));
    }

    public bool CanStartService(Company company)
    {
        // A company can start another service only while its active services are below its
        // Operations capacity.
        return CountActiveServices(company.Id) < company.Operations;
    }

    public decimal CalculateCompanyAdministrationCost(Company company) =>
        CalculateCompanyAdministrationCost(company, CountActiveServices(company.Id));

    public decimal CalculateCompanyAdministrationCost(Company company, int activeServiceCount)
    {
        // The service count is clamped between 0 and the company's Operations, so services beyond
        // capacity add no further cost. With no active services, the cost is zero.
        int activeServices = Math.Min(Math.Max(0, activeServiceCount), company.Operations);
        if (activeServices <= 0) return 0m;

        // A company uses its headquarters' transport profile as an admin rate
        // card. Duplicate services add progressively more management cost, so
        // spare operations are not free while offices, clerks and dispatchers
        // must be shared between the services they run.
        var headquarters = company.HeadquartersCityId.HasValue
            ? World.Cities.FirstOrDefault(city => city.Id == company.HeadquartersCityId.Value)
            : null;
        // Without a headquarters the reference fee is 100. Otherwise the city's stored charter fee
        // is used, or a calculated one when it is not positive.
        decimal referenceCharterFee = headquarters == null
            ? 100m
            : headquarters.CharterFee > 0 ? headquarters.CharterFee : World.CalculateCharterFee(headquarters);
        // The load factor starts at 0.25 and grows by 0.5 for each further service. With a fee of
        // 200 and 3 services, the factor is 1.25 and the cost is ceil(250) = 250, before the
        // legacy multiplier and a second rounding up.
        decimal serviceLoadFactor = 0.25m + (activeServices - 1) * 0.5m;
        decimal adminCost = Math.Ceiling(referenceCharterFee * serviceLoadFactor);
        return Math.Ceiling(adminCost * GetLegacyMultiplier(
            company, LegacyModifierKind.AdministrationCost));
    }

    public decimal CalculateCompanyWarehouseMaintenanceCost(Company company)
    {
        // Warehouses cost more than stations (£1000 vs £150) and need
        // active management: one level of staff is needed for each operation. They are independent of service count.
        decimal maintenance = Warehouses
            .Where(warehouse => warehouse.CompanyId == company.Id)
            .Sum(warehouse => warehouse.MaintenancePerYear);
        // The summed maintenance of the company's warehouses is scaled by the legacy modifier and
        // rounded up to a whole unit.
        return Math.Ceiling(maintenance * GetLegacyMultiplier(company, LegacyModifierKind.WarehouseMaintenance));
    }

    public decimal GetLegacyRevenueMultiplier(Company company, ResourceType resource, City? destination = null)
    {
        // Passenger revenue uses only the passenger modifier. Cargo modifiers do not apply to it.
        if (resource == ResourceType.Passengers)
            return GetLegacyMultiplier(company, LegacyModifierKind.PassengerRevenue);
        // Cargo percentages add up: the general cargo modifier, any modifier for this resource,
        // and a port bonus when the destination is a port. For coal delivered to a port with 10%,
        // 5% and 5%, the multiplier is 1.20.
        decimal percent = GetLegacyModifierPercent(company, LegacyModifierKind.CargoRevenue) + resource switch
            {
                ResourceType.Goods => GetLegacyModifierPercent(company, LegacyModifierKind.GoodsRevenue),
                ResourceType.Coal => GetLegacyModifierPercent(company, LegacyModifierKind.CoalRevenue),
                ResourceType.Oil => GetLegacyModifierPercent(company, LegacyModifierKind.OilRevenue),
                ResourceType.Steel => GetLegacyModifierPercent(company, LegacyModifierKind.SteelRevenue),
                _ => 0m
            };
        if (destination?.Role == EconomicRole.Port)
            percent += GetLegacyModifierPercent(company, LegacyModifierKind.PortCargoRevenue);
        // The multiplier is floored at zero, so large negative modifiers cannot make revenue
        // negative.
        return Math.Max(0m, 1m + percent / 100m);
    }

    /// <summary>
    /// Turns a summed percentage into a factor of 1 + percent / 100, floored at zero. For example,
    /// -30 gives 0.7 and -150 gives 0.
    /// </summary>
    public decimal GetLegacyMultiplier(Company company, LegacyModifierKind kind)
    {
        decimal percent = GetLegacyModifierPercent(company, kind);
        return Math.Max(0m, 1m + percent / 100m);
    }

    public decimal GetLegacyModifierPercent(Company company, LegacyModifierKind kind)
    {
        // Company modifiers always apply. Campaign profile modifiers are added only for the
        // registered campaign company, only in campaign mode, and only when a profile exists.
        decimal companyModifiers = company.Modifiers
            .Where(modifier => modifier.Kind == kind)
            .Sum(modifier => modifier.Percent);
        if (!IsRoguelikeCampaign || CampaignCompanyId != company.Id || LegacyCompanyProfile == null)
            return companyModifiers;

        decimal campaignModifiers = LegacyCompanyProfile.Modifiers
            .Where(modifier => modifier.Kind == kind)
            .Sum(modifier => modifier.Percent);
        return companyModifiers + campaignModifiers;
    }

    /// <summary>
    /// The operations upgrade has a base price of 500, scaled by the legacy modifier and rounded
    /// up.
    /// </summary>
    public decimal GetOperationsUpgradeCost(Company company) =>
        Math.Ceiling(500m * GetLegacyMultiplier(company, LegacyModifierKind.OperationsUpgradeCost));

    /// <summary>
    /// The catalogue price, with any scenario override, is scaled by the company's purchase
    /// modifier and rounded up.
    /// </summary>
    public decimal GetTrainPurchaseCost(Company company, TrainType trainType) =>
        Math.Ceiling(GetTrainCatalogueCost(trainType) * GetLegacyMultiplier(company, LegacyModifierKind.TrainPurchaseCost));

    /// <summary>
    /// A station has a base price of 150, scaled by the legacy modifier and rounded up.
    /// CanBuildStation and TryBuildStation both use this value.
    /// </summary>
    public decimal GetStationBuildCost(Company company) =>
        Math.Ceiling(150m * GetLegacyMultiplier(company, LegacyModifierKind.StationBuildCost));

    /// <summary>
    /// A scenario cost override takes precedence. Otherwise the train type's own purchase cost is
    /// used.
    /// </summary>
    public decimal GetTrainCatalogueCost(TrainType trainType) =>
        TrainCatalogueCosts.GetValueOrDefault(trainType.Id, trainType.PurchaseCost);

    /// <summary>
    /// Rebuilds every catalogue table from the train types, then applies the scenario overrides.
    /// Overrides are checked one at a time, so an invalid one throws after the defaults and any
    /// earlier overrides have already been written. All tables use case-insensitive train type ids.
    /// </summary>
    public void ConfigureTrainCatalogue(
        int playerCount,
        IEnumerable<ScenarioTrainCatalogueOverride>? overrides = null)
    {
        // Legacy presets have three competing companies (human + two AI).
        // Keep one full match's capacity fresh while subtracting the human's
        // opening train: (3 - 1) * 2 = 4.
        int defaultQuantity = Math.Max((Math.Max(1, playerCount) - 1) * 2, 2);
        TrainCatalogueQuantities = TrainTypes.Values.ToDictionary(
            type => type.Id, _ => defaultQuantity, StringComparer.OrdinalIgnoreCase);
        TrainAvailableFromYears = TrainTypes.Values.ToDictionary(
            type => type.Id, type => type.AvailableFromYear, StringComparer.OrdinalIgnoreCase);
        TrainCatalogueCosts = new(StringComparer.OrdinalIgnoreCase);
        TrainEarlyUnlockCostsPerYear = new(StringComparer.OrdinalIgnoreCase);
        // Company design unlocks and lifecycle triggers are cleared, so they do not carry over
        // into the newly configured catalogue.
        CompanyTrainDesignUnlocks.Clear();
        TrainLifecycleTriggers.Clear();

        foreach (var catalogue in overrides ?? [])
        {
            // An override for an unknown train type throws instead of being ignored.
            if (!TrainTypes.ContainsKey(catalogue.TrainTypeId))
                throw new InvalidOperationException(
                    $"Unknown train type in scenario catalogue: {catalogue.TrainTypeId}.");

            if (catalogue.AvailableFromYear is { } availableFromYear)
            {
                if (availableFromYear < 0)
                    throw new InvalidOperationException("Train availability year must not be negative.");
                TrainAvailableFromYears[catalogue.TrainTypeId] = availableFromYear;
            }
            if (catalogue.AvailableQuantity is { } availableQuantity)
            {
                // A quantity of -1 marks the type as unlimited. Any other negative value is
                // rejected.
                if (availableQuantity < -1)
                    throw new InvalidOperationException("Train catalogue quantity must be -1 (unlimited) or non-negative.");
                TrainCatalogueQuantities[catalogue.TrainTypeId] = availableQuantity;
            }
            if (catalogue.PurchaseCost is { } purchaseCost)
            {
                if (purchaseCost <= 0)
                    throw new InvalidOperationException("Train catalogue purchase cost must be positive.");
                TrainCatalogueCosts[catalogue.TrainTypeId] = purchaseCost;
            }
            if (catalogue.EarlyUnlockCostPerYear is { } earlyUnlockCost)
            {
                if (earlyUnlockCost < 0)
                    throw new InvalidOperationException("Train early unlock cost must not be negative.");
                TrainEarlyUnlockCostsPerYear[catalogue.TrainTypeId] = earlyUnlockCost;
            }
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure is reported. A rival's station at the location
    /// blocks the warehouse, while a station owned by this company is allowed.
    /// </summary>
    public bool CanPlaceWarehouse(Guid companyId, HexCoordinate location, out string failureReason)
    {
        failureReason = "";

        var company = Companies.FirstOrDefault(c => c.Id == companyId);
        if (company == null)
        {
            failureReason = "Company not found.";
            return false;
        }

        if (!World.Hexes.TryGetValue(location, out var hex))
        {
            failureReason = "Invalid warehouse location.";
            return false;
        }

        if (!hex.IsPlayable)
        {
            failureReason = "Warehouses cannot be built outside the playable territory.";
            return false;
        }

        if (Warehouses.Any(warehouse => warehouse.CompanyId == companyId && warehouse.Location == location))
        {
            failureReason = "This company already has a warehouse here.";
            return false;
        }

        var station = GetStationAt(location);
        if (station != null && station.OwnerCompanyId != companyId)
        {
            failureReason = "A rival company already owns the station at this location.";
            return false;
        }

        // The company needs completed track of its own touching the hex. Track that is only being
        // built or is queued does not count.
        bool hasPlayerTrack = World.Edges.Any(edge =>
            edge.OwnerCompanyId == companyId && (edge.A == location || edge.B == location));
        if (!hasPlayerTrack)
        {
            // When the hex has no track of the company's own but a rival owns track there, the
            // message names that rival if the company is found. Otherwise it uses a general
            // wording.
            var rivalOwnerId = World.Edges
                .Where(edge => edge.A == location || edge.B == location)
                .Select(edge => edge.OwnerCompanyId)
                .FirstOrDefault(ownerId => ownerId.HasValue && ownerId.Value != companyId);
            if (rivalOwnerId is { } rivalCompanyId)
            {
                string? rivalName = Companies
                    .FirstOrDefault(candidate => candidate.Id == rivalCompanyId)?.Name;
                failureReason = string.IsNullOrWhiteSpace(rivalName)
                    ? "The completed track here belongs to another railway."
                    : $"The completed track here belongs to {rivalName}.";
                return false;
            }
            failureReason = "Warehouses must be placed on one of your completed track hexes.";
            return false;
        }

        // Warehouses have a fixed price of 1000 with no legacy modifier, and TryBuildWarehouse
        // charges the same amount.
        decimal cost = 1000m;
        if (company.Treasury < cost)
        {
            failureReason = $"Company cannot afford a warehouse. Cost: £{cost:0}";
            return false;
        }

        return true;
    }

    public bool TryBuildWarehouse(
        Guid companyId,
        HexCoordinate location,
        out Warehouse? warehouse,
        out string failureReason)
    {
        warehouse = null;

        // Every placement rule is checked before any money is spent, so a failed attempt leaves
        // the treasury unchanged.
        if (!CanPlaceWarehouse(companyId, location, out failureReason))
            return false;

        var company = Companies.First(c => c.Id == companyId);
        decimal cost = 1000m;

        company.SpendTreasury(cost);

        warehouse = new Warehouse
        {
            CompanyId = companyId,
            Name = $"{company.Name} Warehouse",
            Location = location,
            Level = Math.Max(1, company.Operations) // warehouse management must fit the current servicing capacity
        };

        Warehouses.Add(warehouse);
        // Adds a station at the warehouse unless one exists. CanPlaceWarehouse has already ruled
        // out a rival's station, so any existing station here belongs to this company.
        AddFreeStation(companyId, location);

        return true;
    }

    /// Finds a legal track route starting from the company's network.
    public TrackRoutePreview FindTrackRoute(Guid companyId, HexCoordinate start, HexCoordinate target, bool useShortestRoute = false,
        TrackConstructionMode constructionMode = TrackConstructionMode.LayTrack,
        bool allowStructureEndpointPreview = false) =>
        FindTrackRoute(companyId, start, target, useShortestRoute, constructionMode,
            allowStructureEndpointPreview, []);

    /// <summary>
    /// Performs a lowest-cost search from start to target over the map edges, then validates and
    /// prices the path. On a city connection failure it retries while avoiding that city, adding
    /// one city per retry. Each retry adds a city not yet in the set, so the recursion ends once no
    /// new city is found.
    /// </summary>
    private TrackRoutePreview FindTrackRoute(Guid companyId, HexCoordinate start,
        HexCoordinate target, bool useShortestRoute,
        TrackConstructionMode constructionMode,
        bool allowStructureEndpointPreview,
        HashSet<HexCoordinate> avoidedConnectionCities)
    {
        // Times the route search for diagnostics. The scope is disposed when the method returns.
        using var performanceScope =
            ValteBex.Diagnostics.PerformanceDiagnostics.Measure(
                "Track.FindRoute");
        var structureMode = constructionMode.StructureMode();
        // Only a shortest-route request in plain track mode places tunnels and bridges
        // automatically, edge by edge, through ResolveConstructionMode.
        bool automaticallyPlaceStructures = useShortestRoute &&
                                            structureMode == TrackConstructionMode.LayTrack;
        var preview = new TrackRoutePreview();
        // An empty preview is invalid. It is returned when the start is not on the company's
        // network or plan, or when the target hex is not on the map.
        if (!IsCompanyNetworkHex(companyId, start)) return preview;
        if (!World.Hexes.TryGetValue(target, out var targetNetworkHex)) return preview;
        bool structurePreview = allowStructureEndpointPreview || automaticallyPlaceStructures;
        // Mountain and water targets are refused unless structure previews are allowed and the
        // mode can cross them: a tunnel for mountains, a bridge for water, or automatic placement
        // for either. Marsh and unplayable targets are always refused.
        bool navigableEndpoint = structurePreview &&
            ((targetNetworkHex.Terrain == TerrainType.Mountains &&
              structureMode == TrackConstructionMode.BuildTunnel) ||
             (targetNetworkHex.Terrain == TerrainType.Water &&
              structureMode == TrackConstructionMode.BuildBridge) ||
             (automaticallyPlaceStructures &&
              (targetNetworkHex.Terrain is TerrainType.Mountains or TerrainType.Water)));
        if ((!targetNetworkHex.IsPlayable ||
             targetNetworkHex.Terrain is TerrainType.Mountains or TerrainType.Water or TerrainType.Marsh) &&
            !navigableEndpoint) return preview;

        var queue = new PriorityQueue<HexCoordinate, decimal>();
        var costSoFar = new Dictionary<HexCoordinate, decimal>();
        var parents = new Dictionary<HexCoordinate, HexCoordinate>();
        var parentEdges = new Dictionary<HexCoordinate, MapEdge>();
        // Builds a map from each hex to the edges touching it once per search, so neighbours are
        // found without scanning every edge at each step.
        var edgeIndexByLocation = World.Edges
            .SelectMany(edge => new[] { (Location: edge.A, Edge: edge), (Location: edge.B, Edge: edge) })
            .GroupBy(item => item.Location)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Edge).ToList());

        queue.Enqueue(start, 0m);
        costSoFar[start] = 0m;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The search stops as soon as the target is dequeued, which is when its lowest cost is
            // settled.
            if (current == target) break;
            if (!edgeIndexByLocation.TryGetValue(current, out var edges)) continue;

            foreach (var edge in edges)
            {
                var next = edge.A == current ? edge.B : edge.A;
                var edgeMode = ResolveConstructionMode(edge, constructionMode, automaticallyPlaceStructures);
                if (!CanTraverseForConstruction(edge, next, edgeMode.StructureMode())) continue;
                // Edges owned, being built or queued by a rival are impassable. Edges held by this
                // company can be reused.
                if (edge.OwnerCompanyId is { } existingOwner && existingOwner != companyId) continue;
                if (edge.BuildingCompanyId is { } busyBuilder && busyBuilder != companyId) continue;
                if (edge.QueuedCompanyId is { } queuedBuilder && queuedBuilder != companyId) continue;
                // Cities in the avoided set may only be passed through on edges the company
                // already holds, so a retry adds no new connection at them.
                if ((avoidedConnectionCities.Contains(edge.A) ||
                     avoidedConnectionCities.Contains(edge.B)) &&
                    AddsCompanyConnection(edge, companyId)) continue;

                decimal constructionCost = GetConstructionCost(edge, companyId, edgeMode);
                // A shortest-route search and a structure build count each edge as 1, which gives
                // the fewest edges. A plain track build weighs each edge by its construction cost,
                // which gives the cheapest route.
                decimal pathCost = useShortestRoute || structureMode != TrackConstructionMode.LayTrack
                    ? 1m : constructionCost;
                decimal newCost = costSoFar[current] + pathCost;
                // Records a hex only when this is a new hex or a cheaper path to it. Stale queue
                // entries stay in the queue and are expanded again.
                if (!costSoFar.TryGetValue(next, out decimal existingCost) || newCost < existingCost)
                {
                    costSoFar[next] = newCost;
                    parents[next] = current;
                    parentEdges[next] = edge;
                    queue.Enqueue(next, newCost);
                }
            }
        }

        // If the target was never reached, the empty preview is returned.
        if (!costSoFar.ContainsKey(target)) return preview;

        var path = new List<MapEdge>();
        var cursor = target;
        // Walks the parent links back from the target to the start, then reverses them, so the
        // edges run from start to target.
        while (cursor != start)
        {
            var parent = parents[cursor];
            if (!parentEdges.TryGetValue(cursor, out var edge)) return new TrackRoutePreview();
            path.Add(edge);
            cursor = parent;
        }
        path.Reverse();

        int structureCount = path.Count(edge => RequiresStructure(edge, structureMode));
        // Manual structure modes have extra rules. The path must need at least one structure, a
        // tunnel route must need a structure on every edge, and a bridge route may need at most
        // four.
        if (!automaticallyPlaceStructures && structureMode != TrackConstructionMode.LayTrack &&
            structureCount == 0) return new TrackRoutePreview();
        if (!automaticallyPlaceStructures &&
            structureMode == TrackConstructionMode.BuildTunnel &&
            structureCount != path.Count) return new TrackRoutePreview();
        if (!automaticallyPlaceStructures &&
            structureMode == TrackConstructionMode.BuildBridge &&
            structureCount > 4) return new TrackRoutePreview();

        preview.Edges.AddRange(path);
        // The preview cost includes the opening subsidy, and edges the company already holds are
        // priced at zero or the upgrade rate.
        preview.SetTotalCost(CalculateConstructionRouteCost(path, companyId,
            constructionMode, automaticallyPlaceStructures));
        // Edges the company already owns, is building or has queued at the wanted capacity are
        // left out, so only new work is counted against the city connection limit.
        var buildEdges = path.Where(edge =>
            NeedsConstruction(edge, companyId,
                ResolveConstructionMode(edge, constructionMode, automaticallyPlaceStructures))).ToList();
        if (!CanCompanyBuildCityConnections(
                companyId,
                buildEdges,
                out string connectionFailure,
                out string? cityName,
                out var cityLocation,
                out int cityConnections))
        {
            // The failure is recorded on this preview first, so when no alternative exists the
            // caller still sees which city hit the limit and its current connection count.
            preview.SetCityConnectionFailure(
                connectionFailure,
                cityName!,
                cityLocation!.Value,
                cityConnections);
            if (avoidedConnectionCities.Add(cityLocation!.Value))
            {
                var alternateRoute = FindTrackRoute(companyId, start, target,
                    useShortestRoute, constructionMode, allowStructureEndpointPreview,
                    avoidedConnectionCities);
                if (alternateRoute.IsValid) return alternateRoute;
            }
        }
        return preview;
    }

    /// <summary>
    /// The company's network includes its headquarters hex and every hex touched by track it owns,
    /// is building or has queued. New routes may therefore start from planned track.
    /// </summary>
    public bool IsCompanyNetworkHex(Guid companyId, HexCoordinate hex)
    {
        var company = Companies.FirstOrDefault(c => c.Id == companyId);
        if (company?.HeadquartersCityId is { } hqCityId)
        {
            var hqCity = World.Cities.FirstOrDefault(c => c.Id == hqCityId);
            if (hqCity != null && hqCity.Location == hex) return true;
        }
        return World.Edges.Any(e => IsCompanyTrackEdge(e, companyId) && (e.A == hex || e.B == hex));
    }

    /// <summary>
    /// Like IsCompanyNetworkHex, but only completed, owned track counts besides the headquarters.
    /// </summary>
    public bool IsCompanyCompletedNetworkHex(Guid companyId, HexCoordinate hex)
    {
        if (Companies.FirstOrDefault(candidate => candidate.Id == companyId)?.HeadquartersCityId
            is { } headquartersCityId)
        {
            var headquarters = World.Cities.FirstOrDefault(city => city.Id == headquartersCityId);
            if (headquarters?.Location == hex) return true;
        }
        return World.Edges.Any(edge => edge.OwnerCompanyId == companyId &&
                                       (edge.A == hex || edge.B == hex));
    }

    public bool TryBuildTrackRoute(Guid companyId, HexCoordinate start, HexCoordinate target, bool shortestRoute,
        out string failureReason)
    {
        // Builds plain single track, with structures only as placed by a shortest-route search.
        return TryBuildTrackRoute(companyId, start, target, shortestRoute,
            TrackConstructionMode.LayTrack, out failureReason);
    }

    public bool TryBuildTrackRoute(Guid companyId, HexCoordinate start, HexCoordinate target, bool shortestRoute,
        TrackConstructionMode constructionMode,
        out string failureReason)
    {
        failureReason = "";
        if (!IsCompanyNetworkHex(companyId, start))
        {
            failureReason = "New track must connect to the company's HQ or existing railway plan.";
            return false;
        }

        var route = FindTrackRoute(companyId, start, target, shortestRoute, constructionMode);
        bool automaticallyPlaceStructures = shortestRoute && constructionMode.StructureMode() == TrackConstructionMode.LayTrack;
        if (!route.IsValid)
        {
            failureReason = string.IsNullOrWhiteSpace(route.FailureReason)
                ? "No legal route found."
                : route.FailureReason;
            return false;
        }

        var company = Companies.FirstOrDefault(c => c.Id == companyId);
        if (company == null)
        {
            failureReason = "Company not found.";
            return false;
        }

        // Only edges that need new work are queued. Edges the company already holds are skipped
        // unless this build doubles them.
        var buildEdges = route.Edges
            .Where(edge => NeedsConstruction(edge, companyId,
                ResolveConstructionMode(edge, constructionMode, automaticallyPlaceStructures)))
            .ToList();
        // The connection limit is checked again with this method's own edge list before any money
        // moves.
        if (!CanCompanyBuildCityConnections(companyId, buildEdges, out failureReason)) return false;

        decimal totalCost = route.TotalCost;
        if (company.Treasury < totalCost)
        {
            failureReason = $"Company cannot afford this route. Cost: £{totalCost}";
            return false;
        }

        // Payment happens once for the whole route, at the cost shown in the preview. Station
        // corridors touching the route are then fixed before construction begins.
        if (totalCost > 0) company.SpendTreasury(totalCost);
        CommitStationCorridors(route.Edges);
        // New edges are queued after the company's existing queue. Orders 0 to 2 already in use
        // start the new edges at 3, and an empty queue starts them at 0.
        int nextQueueOrder = World.Edges
            .Where(e => e.QueuedCompanyId == companyId)
            .Select(e => e.QueueOrder.GetValueOrDefault())
            .DefaultIfEmpty(-1)
            .Max() + 1;
        foreach (var edge in buildEdges)
        {
            var mode = ResolveConstructionMode(edge, constructionMode,
                                               automaticallyPlaceStructures);
            var structureMode = mode.StructureMode();
            bool existingEdgeOwnedBySameCompany = edge.OwnerCompanyId == companyId;
            // A tunnel or bridge edge gets its structure type. Extra build time is added only when
            // the company does not already own the edge: the tunnel override or 18 for a tunnel,
            // 12 for a bridge.
            if (RequiresStructure(edge, structureMode))
            {
                edge.TrackStructure = structureMode == TrackConstructionMode.BuildTunnel
                    ? TrackStructureType.Tunnel
                    : TrackStructureType.MajorBridge;
                if (!existingEdgeOwnedBySameCompany)
                    edge.BuildTimeSeconds += structureMode == TrackConstructionMode.BuildTunnel
                    ? ScenarioTunnelBuildTimeOverride ?? 18f
                    : 12f;
            }
            edge.TargetTrackCapacity = mode.BuildsDoubleTrack()
                ? TrackCapacity.Double : TrackCapacity.Single;
            float legacyBuildSpeed = (float)GetLegacyMultiplier(
                company, LegacyModifierKind.TrackBuildSpeed);
            // The build time combines the base time, the scenario multiplier and a work factor.
            // The factor is 0.75 when doubling owned track, 1.5 for new double track and 1 for new
            // single track. The result is divided by the legacy speed, which is floored at 0.01.
            // For example, 10 seconds of new double track at +25% speed gives 10 × 1.5 / 1.25 =
            // 12.
            edge.ActiveBuildTimeSeconds = edge.BuildTimeSeconds * ScenarioTrackBuildTimeMultiplier *
                                          (existingEdgeOwnedBySameCompany
                                              ? 0.75f
                                              : mode.BuildsDoubleTrack() ? 1.5f : 1f) /
                                          Math.Max(0.01f, legacyBuildSpeed);
            edge.QueuedCompanyId = companyId;
            edge.QueueOrder = nextQueueOrder++;
        }

        // Starts building the first queued edge if the company has no edge under construction,
        // then asks the map to redraw.
        StartNextQueuedTrack(companyId);
        World.TouchVisuals();
        return true;
    }

    private bool StationCorridorAllowsEdge(HexCoordinate a, HexCoordinate b)
    {
        var stationA = GetStationAt(a);
        var stationB = GetStationAt(b);
        return (stationA == null || stationA.AllowsTrackFrom(b)) &&
               (stationB == null || stationB.AllowsTrackFrom(a));
    }

    private bool ValidateStationCorridors(IReadOnlyCollection<MapEdge> edges, out string failureReason)
    {
        failureReason = "";
        foreach (var station in Stations)
        {
            var directions = edges
                .Where(edge => edge.A == station.Location || edge.B == station.Location)
                .Select(edge => StationRules.GetDirectionIndex(
                    station.Location, edge.A == station.Location ? edge.B : edge.A))
                .Where(direction => direction >= 0)
                .ToList();
            if (directions.Count == 0) continue;
            int corridor = station.CorridorDirection ?? directions[0];
            if (directions.Any(direction => direction != corridor &&
                   direction != StationRules.GetOppositeDirection(corridor)))
            {
                failureReason = $"Track at {station.Name} must use either end of its platform corridor.";
                return false;
            }
        }
        return true;
    }

    private void CommitStationCorridors(IEnumerable<MapEdge> edges)
    {
        // Only stations without a corridor are set. Each takes its corridor from the first route
        // edge touching it.
        foreach (var station in Stations.Where(station => !station.CorridorDirection.HasValue))
        {
            var edge = edges.FirstOrDefault(candidate =>
                candidate.A == station.Location || candidate.B == station.Location);
            if (edge == null) continue;
            station.TrySetCorridorFrom(edge.A == station.Location ? edge.B : edge.A);
        }
    }

    /// <summary>
    /// Upgrading to double track costs 75% of the replacement cost of each selected single-track
    /// edge the company owns. Other edges add nothing.
    /// </summary>
    public decimal CalculateTrackUpgradeCost(Guid companyId, IEnumerable<Guid> edgeIds) =>
        World.Edges.Where(edge => edgeIds.Contains(edge.Id) &&
                         edge.OwnerCompanyId == companyId &&
                         edge.TrackCapacity == TrackCapacity.Single)
            .Sum(edge => GetTrackReplacementCost(edge) * 75m / 100m);

    /// <summary>
    /// Removing track returns 15% of the replacement cost of each selected edge the company owns.
    /// </summary>
    public decimal CalculateTrackRemovalSalvage(
        Guid companyId, IEnumerable<Guid> edgeIds) =>
        World.Edges.Where(edge => edgeIds.Contains(edge.Id) &&
                                  edge.OwnerCompanyId == companyId)
            .Sum(edge => GetTrackReplacementCost(edge) * 15m / 100m);

    public bool TryModifyTrack(Guid companyId,
        IReadOnlyCollection<Guid> edgeIds, bool remove, out string failureReason)
    {
        failureReason = "";
        var company = Companies.FirstOrDefault(candidate => candidate.Id == companyId);
        if (company == null)
        {
            failureReason = "Company not found.";
            return false;
        }
        // Every selected edge must be owned by the company, and none may be being built or queued.
        // Otherwise nothing changes.
        var edges = World.Edges.Where(edge => edgeIds.Contains(edge.Id)).ToList();
        if (edges.Count == 0 || edges.Any(edge => edge.OwnerCompanyId != companyId))
        {
            failureReason = "Select completed track owned by this company.";
            return false;
        }
        if (edges.Any(edge => edge.IsUnderConstruction || edge.IsQueued))
        {
            failureReason = "Track under construction cannot be modified.";
            return false;
        }
        if (!remove)
        {
            // Only single-track edges are upgraded. Edges that are already double are left out of
            // both the cost and the queue.
            var doubleEdges = edges.Where(edge => edge.TrackCapacity == TrackCapacity.Single).ToList();
            if (doubleEdges.Count == 0)
            {
                failureReason = "All selected track is already double track.";
                return false;
            }
            decimal cost = doubleEdges.Sum(edge => GetTrackReplacementCost(edge) * 75m / 100m);
            if (company.Treasury < cost)
            {
                failureReason = $"Company cannot afford this upgrade. Cost: £{cost:N0}.";
                return false;
            }
            company.SpendTreasury(cost);
            int nextQueueOrder = World.Edges
                .Where(edge => edge.QueuedCompanyId == companyId)
                .Select(edge => edge.QueueOrder.GetValueOrDefault())
                .DefaultIfEmpty(-1)
                .Max() + 1;
            foreach (var edge in doubleEdges)
            {
                edge.TargetTrackCapacity = TrackCapacity.Double;
                // An upgrade takes 75% of the edge's base build time, with no scenario or legacy
                // speed factor. It joins the end of the company's build queue.
                edge.ActiveBuildTimeSeconds = edge.BuildTimeSeconds * 0.75f;
                edge.QueuedCompanyId = companyId;
                edge.QueueOrder = nextQueueOrder++;
            }
            StartNextQueuedTrack(companyId);
            World.TouchVisuals();
            return true;
        }
        // The services running over these edges are collected before the edges are cleared, so
        // their paths are found on the network as it stood. Those services are then stopped.
        var affectedServices = GetActiveServicesUsingEdges(
            companyId, edges.Select(edge => edge.Id).ToHashSet());
        decimal salvage = edges.Sum(edge =>
            GetTrackReplacementCost(edge) * 15m / 100m);
        // Services are stopped before the track is cleared. The removed edges then lose their
        // owner, capacity, structure and any train reservation.
        StopServicesForTrackRemoval(affectedServices);
        foreach (var edge in edges)
        {
            edge.OwnerCompanyId = null;
            edge.TrackCapacity = TrackCapacity.Single;
            edge.TargetTrackCapacity = TrackCapacity.Single;
            edge.TrackStructure = TrackStructureType.None;
            edge.ReservedByTrainId = null;
        }
        // The salvage is credited straight to the treasury rather than through an operating
        // revenue call.
        company.Treasury += salvage;
        World.TouchVisuals();
        return true;
    }

    private decimal GetTrackReplacementCost(MapEdge edge)
    {
        // The replacement cost is the edge's build cost plus a fixed structure cost: 1000 for a
        // tunnel and 750 for a major bridge. An edge costing 200 with a tunnel is therefore worth
        // 1200, giving 900 to upgrade or 180 in salvage.
        decimal structureCost = edge.TrackStructure switch
        {
            TrackStructureType.Tunnel => 1000m,
            TrackStructureType.MajorBridge => 750m,
            _ => 0m
        };
        return edge.BuildCost + structureCost;
    }

    private List<TrainService> GetActiveServicesUsingEdges(
        Guid companyId, IReadOnlySet<Guid> edgeIds)
    {
        var result = new List<TrainService>();
        foreach (var service in TrainServices.Where(service =>
                     service.CompanyId == companyId &&
                     (service.IsEnabled || service.IsRunning)))
        {
            var route = TrainRoutes.FirstOrDefault(candidate =>
                candidate.Id == service.TrainRouteId);
            if (route == null) continue;
            // Each leg is pathed from its from-stop to its to-stop. The service is added once, at
            // the first leg whose path uses a selected edge. Legs with no path are skipped.
            foreach (var leg in route.Legs)
            {
                var from = route.Stops[leg.FromStopIndex].Location;
                var to = route.Stops[leg.ToStopIndex].Location;
                var path = TrackRouteFinder.FindPath(this, companyId, from, to);
                if (path?.Any(edge => edgeIds.Contains(edge.Id)) == true)
                {
                    result.Add(service);
                    break;
                }
            }
        }
        return result;
    }

    private void StopServicesForTrackRemoval(
        IEnumerable<TrainService> services)
    {
        foreach (var service in services)
        {
            var route = TrainRoutes.FirstOrDefault(candidate =>
                candidate.Id == service.TrainRouteId);
            var train = CompanyTrains.FirstOrDefault(candidate => candidate.Id == service.CompanyTrainId);
            if (route != null && train != null && route.Legs.Count > 0)
            {
                // The train is moved to the nearer end of its current leg. Once it has covered
                // half the travel time or more it goes to the destination stop, and otherwise it
                // goes back. With 20 seconds of travel and 12 elapsed, it goes to the destination.
                int legIndex = Math.Clamp(train.CurrentLegIndex, 0,
                    route.Legs.Count - 1);
                var leg = route.Legs[legIndex];
                double travelSeconds = Math.Max(0.001,
                    TrainStateMachine.GetLegTravelSeconds(this, train, route));
                train.CurrentStopIndex = train.StateElapsedSeconds >= travelSeconds * 0.5
                    ? leg.ToStopIndex : leg.FromStopIndex;
                // The leg index follows the chosen stop index, clamped to the valid leg range.
                train.CurrentLegIndex = Math.Clamp(train.CurrentStopIndex,
                    0, Math.Max(0, route.Legs.Count - 1));
                train.RunState = TrainRunState.Idle;
                train.StateElapsedSeconds = 0;
                train.IsLoadingOrUnloading = false;
                train.HasProcessedCurrentStop = false;
                train.TrafficMessage = "Service stopped for track removal";
            }
            service.IsEnabled = false;
            service.IsRunning = false;
            // The route itself stops running only when no other enabled or running service still
            // uses it.
            if (route != null && !TrainServices.Any(candidate =>
                    candidate.TrainRouteId == route.Id && candidate.Id != service.Id &&
                    (candidate.IsEnabled || candidate.IsRunning)))
                route.IsRunning = false;
        }
    }

    private bool CanTraverseForConstruction(MapEdge edge, HexCoordinate next,
        TrackConstructionMode constructionMode)
    {
        // Blocked edges, edges outside playable territory and marsh hexes are closed to every
        // construction mode.
        if (edge.Type == EdgeType.Blocked) return false;
        if (!World.IsPlayableEdge(edge)) return false;

        var terrain = World.Hexes[next].Terrain;
        if (terrain == TerrainType.Marsh) return false;
        // Plain track follows the world's track rules. A tunnel cannot go onto an existing bridge
        // or into water, and a bridge cannot cross a mountain edge or enter mountains.
        return constructionMode switch
        {
            TrackConstructionMode.LayTrack => World.CanBuildTrackAcross(edge) &&
                                              World.CanBuildTrackThrough(World.Hexes[next]),
            TrackConstructionMode.BuildTunnel => edge.Type != EdgeType.ExistingBridge &&
                                                 terrain != TerrainType.Water,
            TrackConstructionMode.BuildBridge => edge.Type != EdgeType.Mountain &&
                                                 terrain != TerrainType.Mountains,
            _ => false
        };
    }

    private decimal GetConstructionCost(MapEdge edge, Guid companyId,
        TrackConstructionMode constructionMode)
    {
        bool buildingDoubleTrack = constructionMode.BuildsDoubleTrack();
        var structureMode = constructionMode.StructureMode();
        // Track the company already owns is free unless this build doubles single track.
        if (edge.OwnerCompanyId == companyId &&
            (!buildingDoubleTrack || edge.TrackCapacity == TrackCapacity.Double))
            return 0m;
        // An edge this company is already building or has queued at the wanted capacity or more
        // costs nothing, so overlapping plans are not charged twice.
        if ((edge.BuildingCompanyId == companyId || edge.QueuedCompanyId == companyId) &&
            (!buildingDoubleTrack || edge.TargetTrackCapacity == TrackCapacity.Double))
            return 0m;
        // A structure cost is added only when the edge really needs that structure: the tunnel
        // override or 1000 for a tunnel, and 750 for a bridge.
        decimal structureCost = structureMode switch
        {
            TrackConstructionMode.BuildTunnel when RequiresStructure(edge, structureMode) => ScenarioTunnelCostOverride ?? 1000m,
            TrackConstructionMode.BuildBridge when RequiresStructure(edge, structureMode) => 750m,
            _ => 0m
        };
        var company = Companies.First(candidate => candidate.Id == companyId);
        // The base cost is the edge cost times the scenario multiplier and the track legacy
        // modifier, plus the structure cost. Edges needing a structure are then scaled by the
        // crossing modifier as well.
        decimal baseCost = edge.BuildCost * ScenarioTrackCostMultiplier *
            GetLegacyMultiplier(company, LegacyModifierKind.TrackBuildCost) + structureCost;
        if (RequiresStructure(edge, structureMode))
            baseCost *= GetLegacyMultiplier(company, LegacyModifierKind.CrossingBuildCost);
        // Doubling owned single track costs 75% of the base cost, and new double track costs 150%.
        // For example, a base of 100 gives 75 for an upgrade, 150 for new double track and 100 for
        // new single track.
        return edge.OwnerCompanyId == companyId
            ? (buildingDoubleTrack && edge.TrackCapacity == TrackCapacity.Single
                ? baseCost * 0.75m : 0m)
            : baseCost * (buildingDoubleTrack ? 1.5m : 1m);
    }

    private decimal CalculateConstructionRouteCost(IReadOnlyCollection<MapEdge> path,
        Guid companyId, TrackConstructionMode constructionMode,
        bool automaticallyPlaceStructures = false)
    {
        // The subsidy covers the scenario's opening edge count minus the ordinary edges the
        // company already owns, builds or has queued. With 12 subsidy edges and 10 committed, two
        // remain.
        int remainingOpeningEdges = Math.Max(
            0, ScenarioOpeningTrackSubsidyEdges - CountCommittedOrdinaryTrackEdges(companyId));
        decimal total = 0m;
        foreach (var edge in path)
        {
            var resolvedMode = ResolveConstructionMode(
                edge, constructionMode, automaticallyPlaceStructures);
            decimal edgeCost = GetConstructionCost(edge, companyId, resolvedMode);
            // The discount goes to the first eligible edges along the path, in order, until the
            // remaining count is used up. At a rate of 0.20, each of those edges costs 80%. Edges
            // that cost nothing use up no subsidy.
            if (edgeCost > 0m &&
                remainingOpeningEdges > 0 &&
                IsOpeningSubsidyEligible(edge, companyId, resolvedMode))
            {
                edgeCost *= 1m - ScenarioOpeningTrackSubsidyRate;
                remainingOpeningEdges--;
            }
            total += edgeCost;
        }
        // The route total is rounded to a whole amount once, after every edge has been summed,
        // with halves rounded away from zero.
        return decimal.Round(total, 0, MidpointRounding.AwayFromZero);
    }

    private TrackConstructionMode ResolveConstructionMode(
        MapEdge edge, TrackConstructionMode requestedMode, bool automaticallyPlaceStructures)
    {
        // Without automatic placement, every edge uses the requested mode.
        if (!automaticallyPlaceStructures) return requestedMode;
        bool doubleTrack = requestedMode.BuildsDoubleTrack();
        // A tunnel is tried before a bridge. The requested double or single capacity is kept on
        // the structure chosen.
        if (RequiresStructure(edge, TrackConstructionMode.BuildTunnel))
            return doubleTrack
                ? TrackConstructionMode.BuildDoubleTunnel
                : TrackConstructionMode.BuildTunnel;
        if (RequiresStructure(edge, TrackConstructionMode.BuildBridge))
            return doubleTrack
                ? TrackConstructionMode.BuildDoubleBridge
                : TrackConstructionMode.BuildBridge;
        return requestedMode;
    }

    /// <summary>
    /// Counts the company's owned, building and queued edges that carry no tunnel or bridge. These
    /// are the edges that use up the opening subsidy.
    /// </summary>
    private int CountCommittedOrdinaryTrackEdges(Guid companyId) =>
        World.Edges.Count(edge =>
            edge.TrackStructure == TrackStructureType.None &&
            (edge.OwnerCompanyId == companyId ||
             edge.BuildingCompanyId == companyId ||
             edge.QueuedCompanyId == companyId));

    /// <summary>
    /// Only new plain-track edges, not yet held by the company in any way and with no structure,
    /// get the opening subsidy.
    /// </summary>
    private bool IsOpeningSubsidyEligible(
        MapEdge edge, Guid companyId, TrackConstructionMode constructionMode) =>
        edge.OwnerCompanyId != companyId && edge.BuildingCompanyId != companyId && edge.QueuedCompanyId != companyId &&
        constructionMode.StructureMode() == TrackConstructionMode.LayTrack &&
        edge.TrackStructure == TrackStructureType.None;

    /// <summary>
    /// An edge needs work when the company holds no claim to it at all, or when double track is
    /// requested and the edge is neither double already nor targeted for double.
    /// </summary>
    private static bool NeedsConstruction(MapEdge edge, Guid companyId,
        TrackConstructionMode constructionMode) =>
        (edge.OwnerCompanyId != companyId && edge.BuildingCompanyId != companyId &&
         edge.QueuedCompanyId != companyId) ||
        (constructionMode.BuildsDoubleTrack() &&
         edge.TrackCapacity != TrackCapacity.Double &&
         edge.TargetTrackCapacity != TrackCapacity.Double);

    /// <summary>
    /// A tunnel is needed for a mountain edge or when either end is a mountain hex. A bridge is
    /// needed when either end is a water hex. Other modes need neither.
    /// </summary>
    private bool RequiresStructure(MapEdge edge, TrackConstructionMode constructionMode) =>
        constructionMode switch
        {
            TrackConstructionMode.BuildTunnel => edge.Type == EdgeType.Mountain ||
                                                  World.Hexes[edge.A].Terrain == TerrainType.Mountains ||
                                                  World.Hexes[edge.B].Terrain == TerrainType.Mountains,
            TrackConstructionMode.BuildBridge => World.Hexes[edge.A].Terrain == TerrainType.Water ||
                                                  World.Hexes[edge.B].Terrain == TerrainType.Water,
            _ => false
        };

    private bool CanCompanyBuildCityConnections(Guid companyId,
        IReadOnlyCollection<MapEdge> buildEdges, out string failureReason)
    {
        return CanCompanyBuildCityConnections(companyId, buildEdges, out failureReason,
            out _, out _, out _);
    }

    private bool CanCompanyBuildCityConnections(Guid companyId,
        IReadOnlyCollection<MapEdge> buildEdges, out string failureReason,
        out string? failureCityName, out HexCoordinate? failureCityLocation,
        out int existingCityConnections)
    {
        failureReason = "";
        failureCityName = null;
        failureCityLocation = null;
        existingCityConnections = 0;
        // A company may have at most two lines in or out of a city, counting
        // its existing track and the new track of this route.
        const int maximumCityConnections = 2;
        // Cities are checked in world order, and only the first city over the limit is reported. A
        // city with one connection already, where the route adds two new touching edges, reaches 3
        // and fails.
        foreach (var city in World.Cities)
        {
            int existing = World.Edges.Count(edge =>
                EdgeTouches(edge, city.Location) &&
                (edge.OwnerCompanyId == companyId ||
                 edge.BuildingCompanyId == companyId ||
                 edge.QueuedCompanyId == companyId));
            // Only route edges the company holds in no way count as new connections, so reusing
            // its own track never counts twice.
            int candidate = buildEdges.Count(edge =>
                EdgeTouches(edge, city.Location) &&
                edge.OwnerCompanyId != companyId &&
                edge.BuildingCompanyId != companyId &&
                edge.QueuedCompanyId != companyId);
            int total = existing + candidate;
            if (total <= maximumCityConnections) continue;
            failureReason = $"{city.Name} already has {existing} connection(s) for this company. " +
                            $"A company may have at most {maximumCityConnections} lines in or out of a city.";
            failureCityName = city.Name;
            failureCityLocation = city.Location;
            existingCityConnections = existing;
            return false;
        }
        return true;
    }

    private static bool EdgeTouches(MapEdge edge, HexCoordinate location) =>
        edge.A == location || edge.B == location;

    private static bool AddsCompanyConnection(MapEdge edge, Guid companyId) =>
        edge.OwnerCompanyId != companyId && edge.BuildingCompanyId != companyId &&
        edge.QueuedCompanyId != companyId;

    private static bool IsCompanyTrackEdge(MapEdge edge, Guid companyId) =>
        edge.OwnerCompanyId == companyId || edge.BuildingCompanyId == companyId ||
        edge.QueuedCompanyId == companyId;

    /// <summary>
    /// Each company builds one edge at a time. While any of its edges is being built, the queue
    /// waits.
    /// </summary>
    private void StartNextQueuedTrack(Guid companyId)
    {
        bool alreadyBuilding = World.Edges.Any(e => e.BuildingCompanyId == companyId);
        if (alreadyBuilding) return;

        // The edge with the lowest queue order starts next. It leaves the queue and becomes the
        // edge under construction, with its progress reset.
        var next = World.Edges
            .Where(e => e.QueuedCompanyId == companyId)
            .OrderBy(e => e.QueueOrder)
            .FirstOrDefault();

        if (next == null) return;

        next.BuildingCompanyId = companyId;
        next.BuildProgressSeconds = 0;
        next.QueuedCompanyId = null;
        next.QueueOrder = null;
    }

    public bool UpdateConstruction(float deltaSeconds)
    {
        bool changed = false;
        // Construction progress advances on every edge under construction. The list is taken
        // first, so an edge started during this pass waits for the next call.
        var completed = World.Edges.Where(e => e.IsUnderConstruction).ToList();
        foreach (var edge in completed)
        {
            edge.BuildProgressSeconds += deltaSeconds;
            if (edge.BuildProgressSeconds < edge.CurrentBuildTimeSeconds) continue;

            var companyId = edge.BuildingCompanyId!.Value;
            // Endpoints the company is not yet connected to are found before ownership is
            // transferred. Otherwise the new edge would already count as a connection.
            var unconnectedCityLocations = new[] { edge.A, edge.B }
                .Where(location => !IsCompanyConnectedTo(companyId, location))
                .ToList();

            edge.OwnerCompanyId = companyId;
            // A finished edge becomes owned at its target capacity, and its construction state is
            // cleared.
            edge.TrackCapacity = edge.TargetTrackCapacity;
            edge.BuildingCompanyId = null;
            edge.BuildProgressSeconds = 0;
            edge.ActiveBuildTimeSeconds = 0;

            changed = true;
            // For each city or factory endpoint that is newly reached and has no station, a
            // message invites the company to build one.
            foreach (var location in unconnectedCityLocations.Where(location =>
                         GetStationAt(location) == null &&
                         (World.Cities.Any(city => city.Location == location) ||
                          World.Factories.Any(factory => factory.Location == location))))
            {
                var company = Companies.FirstOrDefault(candidate => candidate.Id == companyId);
                string settlement = World.Cities
                    .FirstOrDefault(city => city.Location == location)?.Name ??
                    World.Factories.FirstOrDefault(factory => factory.Location == location)?.Name ??
                    "the new connection";
                if (company != null)
                    PendingStationMessages.Add(
                        $"{company.Name} connected to {settlement}. Select the location to build a {150m:C0} station, or leave it stationless.");
            }
            // Starting the company's next queued edge right away keeps its build queue moving.
            StartNextQueuedTrack(companyId);
        }

        // Returns true when any edge was finished, and redraws the map only in that case.
        if (changed) World.TouchVisuals();
        return changed;
    }

    private bool CanBuildFrom(Guid companyId, HexCoordinate hex)
    {
        var company = Companies.FirstOrDefault(c => c.Id == companyId);
        if (company?.HeadquartersCityId == null) return false;

        var hqCity = World.Cities.FirstOrDefault(c => c.Id == company.HeadquartersCityId);
        if (hqCity != null && hqCity.Location == hex) return true;

        return World.Edges.Any(e =>
            e.OwnerCompanyId == companyId && (e.A == hex || e.B == hex));
    }

    public ValteBex.World.World World { get; set; } = new();
    public List<Player> Players { get; set; } = new();
    public SimulationClock Clock { get; set; } = new();
    public List<Company> Companies { get; set; } = new();
    /// <summary>
    /// Built from the default train catalogue and not saved, because it is rebuilt rather than read
    /// from a save.
    /// </summary>
    [JsonIgnore] public IReadOnlyDictionary<string, TrainType> TrainTypes { get; init; } =
        TrainCatalogue.CreateDefaultLookup();
    public List<TrainRoute> TrainRoutes { get; set; } = new();
    public List<TrainService> TrainServices { get; set; } = new();
    public List<CompanyTrain> CompanyTrains { get; set; } = new();
    public List<CompanyTrain> UsedTrainsForSale { get; set; } = new();
    /// <summary>
    /// The available quantity of each train type, keyed by type id regardless of case. A value of
    /// -1 means unlimited.
    /// </summary>
    public Dictionary<string, int> TrainCatalogueQuantities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> TrainAvailableFromYears { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> TrainCatalogueCosts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> TrainEarlyUnlockCostsPerYear { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CompanyTrainDesignUnlock> CompanyTrainDesignUnlocks { get; set; } = new();
    public List<TrainLifecycleTrigger> TrainLifecycleTriggers { get; set; } = new();
    public List<Warehouse> Warehouses { get; set; } = new();
    public List<Station> Stations { get; set; } = new();
    public List<PersonalDividendPayment> PersonalDividendPayments { get; set; } = new();
    public Dictionary<Guid, PortInvestment> PortInvestments { get; set; } = new();
    public List<StockDividend> StockDividends { get; set; } = new();
    public List<StockTrade> StockTradingHistory { get; set; } = new();
    public List<FinancialHistorySample> FinancialHistory { get; set; } = new();
    public List<CompanyAnnualReport> CompanyAnnualReports { get; set; } = new();
    public List<ValteBex.News.NewsIssue> NewsIssues { get; set; } = new();
    public List<PublicContract> PublicContracts { get; set; } = new();
    /// <summary>
    /// Filled by contract rewards and QueueContractMessage.
    /// </summary>
    public List<string> PendingContractMessages { get; set; } = new();
    /// <summary>
    /// Filled by UpdateConstruction when a settlement without a station is reached.
    /// </summary>
    public List<string> PendingStationMessages { get; set; } = new();
    public List<StationFeePayment> PendingStationFeeNotifications { get; set; } = new();
    public List<MoneyMarker> PendingMoneyMarkers { get; set; } = new();
    /// <summary>
    /// Drafts leave this list only through SelectLegacyUpgrade. Rerolls keep the same draft.
    /// </summary>
    public List<LegacyUpgradeDraft> PendingLegacyUpgradeDrafts { get; set; } = new();
    public CargoMarket CargoMarket { get; set; } = new();
    public FactoryInvestmentState FactoryInvestments { get; set; } = new();
    public RailwayRequestState Requests { get; set; } = new();
    public ValteBex.Auctions.AuctionHouseState AuctionHouse { get; set; } = new();
    public CompanyMergerState CompanyMerger { get; set; } = new();
    public ValteBex.Auctions.OpeningCompanyAuctionState OpeningCompanyAuction { get; set; } = new();
    public TerritoryExpansionState TerritoryExpansion { get; set; } = new();
    public ScenarioRegionalMapState ScenarioRegionalMap { get; set; } = new();
    public ScenarioPublicContractRules PublicContractRules { get; set; } = new();
    public string ScenarioId { get; set; } = "sandbox";
    public string ScenarioName { get; set; } = "Sandbox";
    public int StartingYear { get; set; } = 1820;
    public int EndYear { get; set; } = 1900;
    public string VictoryDescription { get; set; } = "Highest net worth at the end year wins.";
    public ScenarioVictoryCondition VictoryCondition { get; set; } = new();
    public ScenarioProductionRaceState ProductionRace { get; set; } = new();
    public ScenarioScriptProgress ScenarioScriptProgress { get; set; } = new();
    public decimal ScenarioTrackCostMultiplier { get; set; } = 1m;
    public int ScenarioOpeningTrackSubsidyEdges { get; set; } = 12;
    public decimal ScenarioOpeningTrackSubsidyRate { get; set; } = 0.20m;
    public float ScenarioTrackBuildTimeMultiplier { get; set; } = 1f;

    // Internal so saved game files have one stable representation.
    private readonly Dictionary<(Guid CompanyId, ResourceType Resource), int> _scenarioDeliveries = new();
    /// <summary>
    /// The equity ledger read by net worth and the unit-count methods. Each position links an
    /// owner, a company and a number of units.
    /// </summary>
    public List<EquityPosition> EquityPositions { get; set; } = new();

    /// Preview of a proposed track route before any resources are spent.
    public sealed class TrackRoutePreview
    {
        /// <summary>
        /// The route's edges in order from start to target. The list is empty when no route was
        /// found.
        /// </summary>
        public List<MapEdge> Edges { get; } = new();
        public decimal TotalCost { get; private set; }
        public string FailureReason { get; private set; } = "";
        public string? ConnectionLimitCityName { get; private set; }
        public HexCoordinate? ConnectionLimitCityLocation { get; private set; }
        public int ExistingCityConnections { get; private set; }
        /// <summary>
        /// A preview is valid only when it has edges and no failure. A connection failure makes it
        /// invalid, but it still holds the route's edges and cost.
        /// </summary>
        public bool IsValid => Edges.Count > 0 && string.IsNullOrWhiteSpace(FailureReason);
        public void SetTotalCost(decimal totalCost) => TotalCost = totalCost;
        public void SetCityConnectionFailure(
            string failureReason, string cityName, HexCoordinate cityLocation,
            int existingConnections)
        {
            FailureReason = failureReason;
            ConnectionLimitCityName = cityName;
            ConnectionLimitCityLocation = cityLocation;
            ExistingCityConnections = existingConnections;
        }
    }
}
