/*
 * Records where cargo is held. A portfolio line's value is quantity times unit price, so 10 × 2.5
 * = 25. A commission line counts an integer quantity of one carriage load type on one train.
 */
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Economy;

public sealed record CargoPortfolioLocationLine(ResourceType Resource, CargoPortfolioStage Stage, CargoPortfolioLocationType LocationType, Guid? EntityId, string LocationName, decimal Quantity, decimal UnitMarketValue)
{
    public decimal EstimatedMarketValue => Quantity * UnitMarketValue;
}

public sealed record CommissionCargoLocationLine(CarriageLoadType LoadType, Guid TrainId, string TrainName, int Quantity);
