/*
 * Declares the kinds of cargo market site, and where a portfolio's cargo sits and at what stage.
 */
namespace ValteBex.Economy;

public enum CargoMarketSiteKind
{
    City,
    Factory
}

public enum CargoPortfolioLocationType
{
    Factory,
    Warehouse,
    Headquarters,
    Train
}

public enum CargoPortfolioStage
{
    AwaitingProcessing,
    AwaitingPickup,
    Stored,
    OnTrain
}
