/*
 * Tests private contracts: securing and abandoning them, the cases that refuse them, delivery by a
 * train service, and how the strategic advisor reads a secured contract. The first two tests wait
 * for a contract the game offers by itself. The last two put a contract straight into the state,
 * which fixes its cargo, destination and holder.
 */
using ValteBex.Advisors;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class ContractTests
{
    private static PublicContract FirstOffer(Simulation sim)
    {
        // Advances up to 180 seconds in 2.5-second steps until a private contract is open in the
        // current year, then returns the first such contract.
        RunUntil(sim, () => sim.State.PublicContracts.Any(contract => contract.IsAvailablePrivate(sim.State.CurrentYear)), 180, 2.5);
        return sim.State.PublicContracts.First(contract => contract.IsAvailablePrivate(sim.State.CurrentYear));
    }

    [Fact]
    public void PrivateContract_IsOfferedSecuredForItsCostAndAbandoned()
    {
        var (sim, _, company) = WithCompany();
        var contract = FirstOffer(sim);
        // Setting the treasury to the cost plus 100 makes 100 the exact remainder if securing
        // charges the cost and nothing more.
        company.Treasury = contract.SecuringCost + 100m;

        sim.Apply(new SecurePrivateContractCommand(company.Id, contract.Id));
        Assert.Equal(100m, company.Treasury);
        Assert.Equal(company.Id, contract.SecuredCompanyId);
        Assert.True(contract.IsSecuredPrivate);

        sim.Apply(new AbandonPrivateContractCommand(company.Id, contract.Id));
        Assert.True(contract.IsAbandoned);
        Assert.False(contract.IsSecuredPrivate);
        Assert.False(contract.IsAvailablePrivate(sim.State.CurrentYear));
        // Abandoning closes the contract to everyone and refunds nothing: the treasury stays at
        // 100.
        Assert.Equal(100m, company.Treasury);
    }

    [Fact]
    public void PrivateContract_IsRefusedWithoutOperationsCapacityOrTreasuryOrOnceTaken()
    {
        var (sim, _, company) = WithCompany();
        var alice = sim.State.Players[1];
        sim.Apply(new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Madison").Id, "#00aa00", 75m, 10));
        var rival = sim.State.Companies.Single(candidate => candidate.Id != company.Id);
        var contract = FirstOffer(sim);
        // Both companies start with exactly the securing cost, so the one-pound cut below is what
        // decides the treasury refusal.
        company.Treasury = rival.Treasury = contract.SecuringCost;

        // Zero operations refuses the contract. With operations restored, one pound short of the
        // cost refuses it for cash, and an unknown contract id is refused too.
        company.Operations = 0;
        AssertRefused(sim, new SecurePrivateContractCommand(company.Id, contract.Id));
        company.Operations = 1;
        company.Treasury -= 1m;
        AssertRefused(sim, new SecurePrivateContractCommand(company.Id, contract.Id));
        AssertRefused(sim, new SecurePrivateContractCommand(company.Id, Guid.NewGuid()));

        sim.Apply(new SecurePrivateContractCommand(rival.Id, contract.Id));
        // After the rival secures the contract, restoring the treasury no longer helps: a taken
        // contract is refused, and only its holder may abandon it.
        company.Treasury += 1m;
        AssertRefused(sim, new SecurePrivateContractCommand(company.Id, contract.Id));
        AssertRefused(sim, new AbandonPrivateContractCommand(company.Id, contract.Id));
    }

    [Fact]
    public void SecuredContract_ToATownThatDoesNotBuyItsCargo_IsDeliveredByAServiceThere()
    {
        var (sim, company) = TrainMovementTests.NewGame("Rockford", "Milwaukee");
        // Goods to Milwaukee, already secured by this company, so no offer or securing command is
        // needed.
        var contract = new PublicContract
        {
            Resource = ResourceType.Goods, DestinationCityId = City(sim, "Milwaukee").Id, TargetQuantity = 10,
            ExpiresYear = sim.State.CurrentYear + 1, IsPrivate = true, SecuredCompanyId = company.Id
        };
        sim.State.PublicContracts.Add(contract);
        var (train, _, service) = StartService(sim, company, "2T", "Rockford", "Milwaukee");
        var carriage = train.Carriages.Single().Id;
        // Leg 0 loads goods at Rockford and leg 1 unloads them at Milwaukee. Progress above zero
        // shows the unload counted toward the contract.
        service.OrdersByLegIndex[0][carriage] = new CarriageLegOrder { Order = CarriageOrder.Load, LoadType = CarriageLoadType.Goods };
        service.OrdersByLegIndex[1][carriage].Order = CarriageOrder.Unload;

        RunUntil(sim, () => contract.GetProgress(company.Id) > 0, 60);
    }

    [Fact]
    public void Advisor_SecuredPrivateContractOfTheSecondCompany_UsesThatCompanysRoute()
    {
        var (sim, me, _, _, second) = TwoPresidencies();
        Assert.Equal(me.Id, second.PresidentId);
        // The route goes straight into the state's list instead of through SaveTrainRouteCommand,
        // so the second company has a route but no train.
        var route = TrainRouteBuilderService.CreateRoute(second, City(sim, "Madison"), sim.State.TrainRoutes);
        TrainRouteBuilderService.AddStop(route, City(sim, "Rockford"), sim.State.TrainRoutes);
        sim.State.TrainRoutes.Add(route);
        sim.State.PublicContracts.Add(new PublicContract
        {
            Name = "Rockford Coal", Resource = ResourceType.Coal, DestinationCityId = City(sim, "Rockford").Id,
            TargetQuantity = 10, CreatedYear = sim.State.CurrentYear, ExpiresYear = sim.State.CurrentYear + 5,
            IsPrivate = true, SecuredCompanyId = second.Id, SecuredYear = sim.State.CurrentYear,
        });

        // Asks the contracts advisor on behalf of the human and picks the advice titled after the
        // contract.
        var advice = StrategicAdvisor.Build(sim.State, me.Id, AdvisorTopic.Contracts).Recommendations
            .Single(item => item.Title == "Finish Rockford Coal");

        Assert.StartsWith("The destination is on your network", advice.Detail);
    }
}
