/*
 * Tests trading in port and factory shares and subscribing to a factory's funding. Each listing
 * holds 100 shares split among players, companies and the public. Buying raises the share price, a
 * negative count sells, and a null company means the player trades on their own account. Refusals
 * go through AssertRefused, which also checks the game is left unchanged.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class InvestmentTests
{
    [Fact]
    public void PortShares_AreBoughtAndSoldAtTheListedPrice()
    {
        var (sim, me, _) = WithCompany();
        var port = City(sim, "Milwaukee");
        var listing = sim.State.PortInvestments[port.Id];
        var (cash, price) = (me.Cash, listing.SharePrice);

        // Buying 5 of the port's 100 shares at the listed price leaves 95 with the public and
        // lifts the price.
        sim.Apply(new TradePortSharesCommand(me.Id, port.Id, 5));
        Assert.Equal(cash - 5 * price, me.Cash);
        Assert.Equal(5, listing.PlayerShares[me.Id]);
        Assert.Equal(95, listing.PublicShares);
        Assert.True(listing.SharePrice > price);

        (cash, price) = (me.Cash, listing.SharePrice);
        // The negative count sells at the price reached after the purchase and returns all 5
        // shares to the public.
        sim.Apply(new TradePortSharesCommand(me.Id, port.Id, -5));
        Assert.Equal(cash + 5 * price, me.Cash);
        Assert.Equal(0, listing.PlayerShares[me.Id]);
        Assert.Equal(100, listing.PublicShares);
    }

    [Fact]
    public void FactoryShares_AreTradedPersonallyAndForTheRailwayByItsPresident()
    {
        var (sim, me, company) = WithCompany();
        var factory = sim.State.World.Factories.First();
        var investment = FactoryInvestmentService.Get(sim.State, factory.Id)!;
        var (cash, price) = (me.Cash, investment.SharePrice);

        // A null company trades on the player's own account.
        sim.Apply(new TradeFactorySharesCommand(me.Id, factory.Id, null, 4));
        Assert.Equal(cash - 4 * price, me.Cash);
        Assert.Equal(4, investment.PlayerShares[me.Id]);

        var treasury = company.Treasury;
        price = investment.SharePrice;
        // Passing the company trades from its treasury instead. The 4 personal and 6 company
        // shares leave 90 of the 100 with the public.
        sim.Apply(new TradeFactorySharesCommand(me.Id, factory.Id, company.Id, 6));
        Assert.Equal(treasury - 6 * price, company.Treasury);
        Assert.Equal(6, investment.CompanyShares[company.Id]);
        Assert.Equal(90, investment.PublicShares);

        treasury = company.Treasury;
        price = investment.SharePrice;
        sim.Apply(new TradeFactorySharesCommand(me.Id, factory.Id, company.Id, -6));
        Assert.Equal(treasury + 6 * price, company.Treasury);
        // Once the company holds no shares its entry may be absent, so the test reads a default of
        // 0.
        Assert.Equal(0, investment.CompanyShares.GetValueOrDefault(company.Id));
    }

    [Fact]
    public void FactorySubscription_IsTakenFromTheTreasuryAndAllottedSharesAtTheDeadline()
    {
        // A seeded random world is used, with the first city by name as HQ, so each run plays the
        // same.
        var world = WorldRandomGenerator.Generate(new WorldRandomGeneratorOptions { Seed = 11, Width = 40, Height = 30, CityCount = 10 });
        var sim = new Simulation();
        sim.StartNewGame(world, "Tester");
        var me = sim.State.Players[0];
        sim.Apply(new FoundCompanyCommand(me.Id, "Lakeshore", world.Cities.OrderBy(city => city.Name).First().Id, "#aa0000", 75m, 10));
        var company = sim.State.Companies.Single();
        company.Treasury = 20000m;
        Factory? works = null;
        // Waits up to 600 seconds, in 2.5-second steps, for any factory to open a subscription.
        RunUntil(sim, () => (works = world.Factories.FirstOrDefault(factory =>
            FactoryInvestmentService.Get(sim.State, factory.Id)?.Status == FactoryFundingStatus.Funding)) is not null, 600, 2.5);
        var investment = FactoryInvestmentService.Get(sim.State, works!.Id)!;

        // Committing the company cap makes this railway the lead and takes the cap from the
        // treasury at once. The 200 personal commitment is recorded separately.
        sim.Apply(new CommitFactoryInvestmentCommand(company.Id, works.Id, investment.CompanyCap));
        sim.Apply(new CommitPersonalFactoryInvestmentCommand(me.Id, works.Id, 200m));
        Assert.Equal(20000m - investment.CompanyCap, company.Treasury);
        Assert.Equal(company.Id, investment.LeadCompanyId);
        Assert.Equal(200m, investment.PlayerCommitments[me.Id]);

        // At the deadline the factory moves to construction and its shares are allotted, still 100
        // in all.
        RunUntil(sim, () => investment.Status != FactoryFundingStatus.Funding, 200, 2.5);
        Assert.Equal(FactoryFundingStatus.Construction, investment.Status);
        Assert.True(investment.CompanyShares[company.Id] > 0);
        Assert.Equal(100, investment.CompanyShares.Values.Sum() + investment.PlayerShares.Values.Sum() + investment.PublicShares);
        // The final treasury may lie anywhere from fully charged for the commitment to untouched
        // by it.
        Assert.InRange(company.Treasury, 20000m - investment.CompanyCap, 20000m);
    }

    [Fact]
    public void ShareTradesAndSubscriptions_AreRefusedBeyondCashHoldingsPresidencyOrAnOpenProspectus()
    {
        var (sim, me, company) = WithCompany();
        var alice = sim.State.Players[1];
        var port = City(sim, "Milwaukee");
        var factory = sim.State.World.Factories.First();

        // Refused in turn: trading 0 port shares, selling port shares not held, buying all 100,
        // and trading at Chicago instead of the port.
        AssertRefused(sim, new TradePortSharesCommand(me.Id, port.Id, 0));
        AssertRefused(sim, new TradePortSharesCommand(me.Id, port.Id, -1));
        AssertRefused(sim, new TradePortSharesCommand(me.Id, port.Id, 100));
        AssertRefused(sim, new TradePortSharesCommand(me.Id, City(sim, "Chicago").Id, 1));
        // Alice is not president, so she cannot trade for the company. Selling unheld factory
        // shares or buying 101 is refused, and so is committing to a factory without an open
        // subscription.
        AssertRefused(sim, new TradeFactorySharesCommand(alice.Id, factory.Id, company.Id, 1));
        AssertRefused(sim, new TradeFactorySharesCommand(me.Id, factory.Id, null, -1));
        AssertRefused(sim, new TradeFactorySharesCommand(me.Id, factory.Id, null, 101));
        AssertRefused(sim, new CommitFactoryInvestmentCommand(company.Id, factory.Id, 500m));
        AssertRefused(sim, new CommitPersonalFactoryInvestmentCommand(me.Id, factory.Id, 500m));
    }
}
