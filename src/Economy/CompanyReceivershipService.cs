/*
 * Decides each month whether a company is in financial distress, escalating from a warning to
 * receivership over consecutive distressed months, and then resolves receivership by sale or
 * removal. Solvency counts treasury plus accrued revenue plus a discounted share of cargo value. A
 * sale to another company pays the target's creditors first, then its shareholders pro rata. The
 * buyer then absorbs the operating estate. Liquidation strips every reference to the company from
 * the game state before removing it.
 */
using System;
using System.Linq;
using ValteBex.Core;
using ValteBex.Map;

namespace ValteBex.Economy
{
    public static class CompanyReceivershipService
    {
        /// <summary>
        /// Both thresholds count consecutive distressed months; a warning can only fire while
        /// WarningMonth is below ReceivershipMonth.
        /// </summary>
        public const int WarningMonth = 6;
        public const int ReceivershipMonth = 12;
        public const decimal CargoSolvencyValueRatio = 0.75m;

        public static decimal GetRecognisedCargoValue(GameState state, Company company)
        {
            var cargo = CargoPortfolioService.BuildForCompany(state, company.Id);
            // Example: market value 1,002 × 0.75 = 751.5, which rounds away from zero to 752.
            return decimal.Round(cargo.EstimatedMarketValue * CargoSolvencyValueRatio, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal GetSolvencyPosition(GameState state, Company company)
            => company.TreasuryIncludingAccruedRevenue + GetRecognisedCargoValue(state, company);

        /// <summary>
        /// Strictly below zero; a position of exactly zero is not distress.
        /// </summary>
        public static bool IsInFinancialDistress(GameState state, Company company)
            => GetSolvencyPosition(state, company) < 0;

        public static CompanyInsolvencyNotice AdvanceMonth(GameState state, Company company)
            => AdvanceMonth(company, IsInFinancialDistress(state, company));

        /// <summary>
        /// Uses the company's own IsInsolvent flag instead of the cargo-adjusted solvency position.
        /// </summary>
        public static CompanyInsolvencyNotice AdvanceMonth(Company company)
            => AdvanceMonth(company, company.IsInsolvent);

        /// <summary>
        /// Trace of distressed months: 1–5 return null, 6 issues one warning, 7–11 return null, 12
        /// enters receivership. Any solvent month resets both the counter and the warning flag.
        /// </summary>
        private static CompanyInsolvencyNotice AdvanceMonth(Company company, bool isInFinancialDistress)
        {
            // Companies already in receivership are frozen: the counter and flag are left
            // untouched.
            if (company.IsInReceivership) return null;
            if (!isInFinancialDistress)
            {
                company.ConsecutiveInsolventMonths = 0;
                company.InsolvencyWarningIssued = false;
                return null;
            }

            company.ConsecutiveInsolventMonths++;
            // Checked before the warning, so month 12 yields the receivership notice even if no
            // warning was ever issued.
            if (company.ConsecutiveInsolventMonths >= ReceivershipMonth)
            {
                company.IsInReceivership = true;
                return CreateNotice(company, true);
            }
            if (company.ConsecutiveInsolventMonths >= WarningMonth && !company.InsolvencyWarningIssued)
            {
                company.InsolvencyWarningIssued = true;
                return CreateNotice(company, false);
            }
            return null;
        }

        /// <summary>
        /// Track counts at build cost, trains at half their purchase cost, plus 100 per station and
        /// 500 per warehouse. The total is multiplied by 0.6, rounded, and given a floor of 50.
        /// Example: 1,000 track + one 2,000 train (1,000) + 2 stations (200) = 2,200 × 0.6 = 1,320.
        /// </summary>
        public static decimal EstimateEstateValue(GameState state, Company company)
        {
            var track = state.World.Edges.Where(edge => edge.OwnerCompanyId == company.Id)
                .Sum(edge => Math.Max(0m, edge.BuildCost));
            var rollingStock = state.CompanyTrains.Where(train => train.CompanyId == company.Id)
                .Sum(train => state.TrainTypes.TryGetValue(train.TrainTypeId, out var type)
                    ? Math.Max(0m, type.PurchaseCost * 0.5m)
                    : 0m);
            var franchises = state.Stations.Count(station => station.OwnerCompanyId == company.Id) * 100m
                + state.Warehouses.Count(warehouse => warehouse.CompanyId == company.Id) * 500m;
            return Math.Max(50m, decimal.Round((track + rollingStock + franchises) * 0.6m, 0, MidpointRounding.AwayFromZero));
        }

        public static string Acquire(GameState state, Company buyer, Company target, decimal bid)
        {
            if (!state.Companies.Contains(target))
                return $"{target.Name} is no longer available for company auction.";

            // The debt is the negative treasury, and the bid covers it first. Example: treasury
            // −300, bid 1,000 → creditors 300, shareholders 700, and a holder of 30 of 100 units
            // gets 210.
            var equityPayment = Math.Max(0m, -target.Treasury);
            var sellerPayment = Math.Max(0m, bid - equityPayment);
            // The IssuedUnits check keeps the per-position division below from dividing by zero.
            if (sellerPayment > 0m && target.IssuedUnits > 0)
            {
                foreach (var position in state.EquityPositions
                    .Where(position => position.CompanyId == target.Id && position.Units > 0)
                    .ToList())
                {
                    // Each payout is rounded on its own, so the payouts can sum to slightly more
                    // or less than sellerPayment.
                    var amount = decimal.Round(sellerPayment * position.Units / target.IssuedUnits,
                        0, MidpointRounding.AwayFromZero);
                    var player = state.Players.FirstOrDefault(player => player.Id == position.OwnerId);
                    // Positions whose owner matches no player receive nothing.
                    if (player != null) player.Cash += amount;
                }
            }
            // Every position in the target is dropped, including zero-unit ones that were not
            // paid.
            state.EquityPositions.RemoveAll(position => position.CompanyId == target.Id);

            // The target's treasury is excluded from what the buyer takes over.
            CompanyMergerService.AbsorbOperatingEstate(state, buyer, target, includeTreasury: false);
            return $"{buyer.Name} bought {target.Name} at company auction for {bid:C0}. "
                + $"Creditors received {Math.Min(bid, equityPayment):C0}"
                + (sellerPayment > 0m ? $" and shareholders shared {sellerPayment:C0}." : ".");
        }

        public static string Liquidate(GameState state, Company target)
        {
            var targetId = target.Id;
            // Matches edges the target owns, is building or has queued, and resets each to
            // unowned, unreserved single track with no structure or build progress.
            foreach (var edge in state.World.Edges.Where(edge => edge.OwnerCompanyId == targetId || edge.BuildingCompanyId == targetId || edge.QueuedCompanyId == targetId))
            {
                edge.OwnerCompanyId = null;
                edge.BuildingCompanyId = null;
                edge.QueuedCompanyId = null;
                edge.QueueOrder = null;
                edge.ReservedByTrainId = null;
                edge.BuildProgressSeconds = 0;
                edge.ActiveBuildTimeSeconds = 0;
                edge.TrackStructure = TrackStructureType.None;
                edge.TrackCapacity = TrackCapacity.Single;
                edge.TargetTrackCapacity = TrackCapacity.Single;
            }

            state.TrainServices.RemoveAll(service => service.CompanyId == targetId);
            state.TrainRoutes.RemoveAll(route => route.CompanyId == targetId);
            state.CompanyTrains.RemoveAll(train => train.CompanyId == targetId);
            state.UsedTrainsForSale.RemoveAll(train => train.CompanyId == targetId);
            state.Stations.RemoveAll(station => station.OwnerCompanyId == targetId);
            state.Warehouses.RemoveAll(warehouse => warehouse.CompanyId == targetId);
            state.EquityPositions.RemoveAll(position => position.CompanyId == targetId);
            // Drops the target's per-factory stock and contract progress, and abandons public
            // contracts it had secured privately.
            foreach (var factory in state.World.Factories) factory.CompanyInventories.Remove(targetId);
            foreach (var contract in state.PublicContracts)
            {
                contract.ProgressByCompanyId.Remove(targetId);
                if (contract.SecuredCompanyId == targetId && contract.IsSecuredPrivate) contract.Abandon(targetId, state.CurrentYear);
            }
            state.AuctionHouse.HeadquartersFreightByCompanyId.Remove(targetId);
            state.AuctionHouse.HeadquartersFreightReservedForAuctionByCompanyId.Remove(targetId);
            state.AuctionHouse.Blueprints.RemoveAll(blueprint => blueprint.CompanyId == targetId);
            state.AuctionHouse.PendingConsignments.RemoveAll(consignment => consignment.SellerCompanyId == targetId);
            state.AuctionHouse.PendingCargoConsignments.RemoveAll(consignment => consignment.SellerCompanyId == targetId);
            state.PendingLegacyUpgradeDrafts.RemoveAll(draft => draft.CompanyId == targetId);
            foreach (var investment in state.FactoryInvestments.Investments.Values)
            {
                // Runs before the share ledgers are read. The target's commitment, allocated
                // capital and shares move into the public pools, so each investment's totals are
                // kept.
                FactoryInvestmentService.EnsureShareLedger(investment);
                if (investment.CompanyCommitments.Remove(targetId, out var commitment))
                    investment.PublicCommitment += commitment;
                if (investment.CompanyAllocatedCapital.Remove(targetId, out var allocation))
                    investment.PublicAllocatedCapital += allocation;
                if (investment.CompanyShares.Remove(targetId, out var shares))
                    investment.PublicShares += shares;
            }
            // Removed last, after every other reference to its id has been cleared; TouchVisuals
            // then marks the map for redraw.
            state.Companies.Remove(target);
            state.World.TouchVisuals();
            return $"{target.Name} attracted no buyer and was removed from the game. Its shares, trains, stations and track have been removed.";
        }

        /// <summary>
        /// Reports the month count, the plain treasury (without accrued revenue) and whether this
        /// is receivership rather than a warning.
        /// </summary>
        private static CompanyInsolvencyNotice CreateNotice(Company company, bool enteredReceivership)
            => new(
                company.Id,
                company.Name,
                company.ConsecutiveInsolventMonths,
                company.Treasury,
                enteredReceivership);
    }
}
