/*
 * Immutable value record holding one city's identity, population and passenger supply and demand.
 */
namespace ValteBex.News;

public sealed record NewsCitySnapshot(Guid Id, string Name, int Population, int PassengerSupply, int PassengerDemand);
