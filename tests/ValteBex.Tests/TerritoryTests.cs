/*
 * Tests buying map territory beyond the starting area with SurveyTerritoryCommand. Frontier builds
 * a seeded random map and attaches a TerritoryExpansionService created from the same seed, and the
 * slot (-1, 0) is the one these tests treat as surveyable. A survey charges SurveyCost, records
 * the slot, adds hexes and drops the slot from the previews. A repeat survey, slots out of reach,
 * too little cash, and games or worlds without expansion are all refused.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Requests;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class TerritoryTests
{
    /// <summary>A seeded random map with territory expansion, as Main sets it up for randomized grid maps.</summary>
    private static Simulation Frontier()
    {
        // The fixed seed keeps the layout the same, so the slots accepted or refused below do not
        // change between runs.
        var world = WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions { Seed = 11, Width = 40, Height = 30, CityCount = 10 });
        var sim = new Simulation();
        sim.StartNewGame(world, "Tester");
        // Expansion is set only after StartNewGame. A simulation from Start() never gets it, and
        // the refusal test relies on that.
        sim.State.TerritoryExpansion = TerritoryExpansionService.Create(world, 11, CityNameStyle.English);
        return sim;
    }

    [Fact]
    public void Survey_OpensTheAdjoiningTerritoryOnceForItsCostAndCompletesASurveyRequest()
    {
        var sim = Frontier();
        var me = sim.State.Players[0];
        // The company gives the request an owner. Choosing the first city by name makes that
        // choice deterministic.
        sim.Apply(new FoundCompanyCommand(me.Id, "Lakeshore", sim.State.World.Cities.OrderBy(city => city.Name).First().Id, "#aa0000", 75m, 10));
        var company = sim.State.Companies.Single();
        var request = new RailwayRequest { CompanyId = company.Id, Kind = RailwayRequestKind.SurveyTerritory, TerritoryX = -1, TerritoryY = 0, OfferExpiresAtMonth = 24,
            RewardChoices = [new RequestReward { Kind = RequestRewardKind.CompanyCash, Amount = 300m }] };
        sim.State.Requests.Items.Add(request);
        sim.Apply(new AcceptRailwayRequestCommand(me.Id, company.Id, request.Id));
        // Cash and hex count are captured after the request is accepted, so the later asserts
        // measure only the survey.
        var (cash, hexes) = (me.Cash, sim.State.World.Hexes.Count);

        sim.Apply(new SurveyTerritoryCommand(me.Id, -1, 0));

        Assert.Equal(cash - TerritoryExpansionService.SurveyCost, me.Cash);
        Assert.Contains(new TerritorySlot(-1, 0), sim.State.TerritoryExpansion.PurchasedSlots);
        Assert.True(sim.State.World.Hexes.Count > hexes);
        Assert.DoesNotContain(TerritoryExpansionService.GetPreviews(sim.State), preview => preview.Slot == new TerritorySlot(-1, 0));
        // A slot already bought cannot be surveyed again.
        AssertRefused(sim, new SurveyTerritoryCommand(me.Id, -1, 0));
        // The request becomes RewardReady only on the next update, not at the moment the survey
        // command is applied.
        sim.Update(1);
        Assert.Equal(RailwayRequestStatus.RewardReady, request.Status);
    }

    [Fact]
    public void Survey_IsRefusedBeyondTheFrontierAcrossTheCoastWithoutCashOrWithoutExpansion()
    {
        var sim = Frontier();
        var me = sim.State.Players[0];

        // (-2, 0), (0, 0) and (1, 0) are refused outright. With 99 cash, even the otherwise open
        // (-1, 0) is refused.
        AssertRefused(sim, new SurveyTerritoryCommand(me.Id, -2, 0));
        AssertRefused(sim, new SurveyTerritoryCommand(me.Id, 0, 0));
        AssertRefused(sim, new SurveyTerritoryCommand(me.Id, 1, 0));
        me.Cash = 99m;
        AssertRefused(sim, new SurveyTerritoryCommand(me.Id, -1, 0));

        // The default test game has no territory expansion, so every survey is refused.
        var small = Start();
        AssertRefused(small, new SurveyTerritoryCommand(small.State.Players[0].Id, -1, 0));
    }

    [Fact]
    public void WorldWithoutPlayableHexesGetsNoTerritoryExpansion()
    {
        var world = new ValteBex.World.World();
        var coordinate = new HexCoordinate(0, 0);
        // The only hex is marked as context, leaving no playable hex, so Create returns a service
        // with Enabled false.
        world.Hexes[coordinate] = new Hex(coordinate, TerrainType.Plains, isContext: true);

        var expansion = TerritoryExpansionService.Create(world, 11, CityNameStyle.English);

        Assert.False(expansion.Enabled);
    }
}
