/*
 * Validates and performs two company actions, buying a new train and unlocking a train design
 * early, each returning success plus a player-facing message through an out parameter. Both
 * methods resolve the train type from state.TrainTypes and then run checks that return early with
 * a message. State changes only after every check passes. A purchase spends the treasury, builds a
 * CompanyTrain with its carriages, adds it to state.CompanyTrains and then registers the
 * acquisition. An unlock spends the cost and records a CompanyTrainDesignUnlock.
 */
using System.Linq;
using ValteBex.Core;
using ValteBex.World;
using ValteBex.Economy;
using ValteBex.Campaign;

namespace ValteBex.Trains
{
    public static class TrainPurchaseService
    {
        /// <summary>
        /// Checks run in order, and the treasury is spent only after every check passes. With
        /// allowSoldOutReplacement a sold-out model can still be bought, and the message calls it a
        /// replacement.
        /// </summary>
        public static bool TryBuyTrain(GameState state, Company company, string trainTypeId, out string message, bool allowSoldOutReplacement = false)
        {
            if (!state.TrainTypes.TryGetValue(trainTypeId, out TrainType? trainType))
            {
                message = "Unknown train type: " + trainTypeId;
                return false;
            }

            if (!TrainCatalogue.IsReleasedForCompany(state, company, trainType))
            {
                int availableFromYear = TrainCatalogue.GetAvailableFromYear(state, trainType);
                message = $"{trainType.Name} is not available until {availableFromYear}.";
                return false;
            }

            // The status is read once here, used to reject rusted models, and stored on the new
            // train.
            TrainStatus status = TrainCatalogue.GetMarketStatus(state, trainType, company);
            if (status == TrainStatus.Rusted)
            {
                message = trainType.Name + " is a rusted model and is no longer available new.";
                return false;
            }

            decimal purchaseCost = state.GetTrainPurchaseCost(company, trainType);
            // A treasury exactly equal to the cost passes and leaves the company at zero.
            if (company.Treasury < purchaseCost)
            {
                message = company.Name + " cannot afford " + trainType.Name + ".";
                return false;
            }

            // The fleet check also counts a train this company is leading at auction. It runs
            // after the affordability check, so a buyer short of funds is told that first.
            if (!TrainFleetRules.CanAcquireTrain(state, company, includeAuctionReservation: true))
            {
                message = $"{company.Name} has reached its fleet limit of {TrainFleetRules.GetFleetLimit(company)} trains.";
                return false;
            }

            // This count also chooses the success wording later, so a sold-out model bought with
            // allowSoldOutReplacement is reported as a replacement even though the purchase itself
            // is the same.
            int remainingQuantity = TrainCatalogue.GetRemainingQuantity(state, trainType);
            if (remainingQuantity <= 0 && !allowSoldOutReplacement)
            {
                message = trainType.Name + " is sold out.";
                return false;
            }

            // Nothing after this point returns false, so the checks above are the only gate before
            // money leaves the treasury.
            company.SpendTreasury(purchaseCost);

            var train = new CompanyTrain
            {
                CompanyId = company.Id,
                TrainTypeId = trainType.Id,
                Name = RailAssetNamingService.CreateSequentialNumberedName(
                    trainType.Name,
                    state.CompanyTrains.Where(train => train.CompanyId == company.Id).Select(train => train.Name)),
                Status = status
            };
            // Each default carriage is copied with its capacity scaled by the company's legacy
            // multiplier and rounded up. Example: base capacity 25 with multiplier 1.1 gives 27.5,
            // stored as 28. Passenger carriages use the passenger multiplier; every other kind
            // uses the freight one. Maintenance is copied unscaled.
            train.Carriages.AddRange(TrainCatalogue.CreateDefaultCarriages(trainType).Select(carriage =>
            {
                LegacyModifierKind modifierKind = carriage.Kind == CarriageKind.Passenger
                    ? LegacyModifierKind.PassengerCapacity
                    : LegacyModifierKind.FreightCapacity;
                return new TrainCarriage
                {
                    Kind = carriage.Kind,
                    Capacity = (int)Math.Ceiling(carriage.Capacity * state.GetLegacyMultiplier(company, modifierKind)),
                    MaintenancePerYear = carriage.MaintenancePerYear
                };
            }));
            state.CompanyTrains.Add(train);
            // Registered after the train is added to the state; any lifecycle events returned are
            // appended to the message.
            var replacementEvents = TrainLifecycleService.RegisterAcquisition(state, trainType, company.Id);
            // Example: with a remaining quantity of 0 the message reads "commissioned a
            // replacement"; with 3 it reads "bought".
            string verb = remainingQuantity <= 0 ? "commissioned a replacement" : "bought";
            message = replacementEvents.Count == 0
                ? $"{company.Name} {verb} {trainType.Name}."
                : $"{company.Name} {verb} {trainType.Name}. {string.Join(" ", replacementEvents)}";
            return true;
        }

        public static bool TryUnlockDesignEarly(GameState state, Company company, string trainTypeId, out string message)
        {
            if (!state.TrainTypes.TryGetValue(trainTypeId, out TrainType? trainType))
            {
                message = "Unknown train type: " + trainTypeId;
                return false;
            }

            // Eligibility is checked before cost, so a company that could never unlock the design
            // is told so rather than that it cannot afford it.
            if (!TrainCatalogue.CanUnlockEarly(state, company, trainType))
            {
                message = trainType.Name + " cannot be unlocked early.";
                return false;
            }

            decimal unlockCost = TrainCatalogue.GetEarlyUnlockCost(state, trainType);
            if (company.Treasury < unlockCost)
            {
                message = company.Name + " cannot afford to unlock " + trainType.Name + ".";
                return false;
            }

            // A zero-cost unlock skips the spend but still records the unlock.
            if (unlockCost > 0) company.SpendTreasury(unlockCost);
            state.CompanyTrainDesignUnlocks.Add(new CompanyTrainDesignUnlock(company.Id, trainType.Id));
            // The years figure is read after the unlock has been recorded, from the type's release
            // timing.
            message = $"{company.Name} unlocked the {trainType.Name} design {TrainCatalogue.GetYearsUntilRelease(state, trainType)} years early.";
            return true;
        }
    }
}
