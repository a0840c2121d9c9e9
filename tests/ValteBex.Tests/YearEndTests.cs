/*
 * Checks year-end processing through the simulation: revenue settled into annual reports, loan
 * collection, growth of served towns, cargo price changes, a loss year, and arrears after a missed
 * repayment. Each test runs until CurrentYear passes StartingYear, reusing Run and NewGame from
 * the train movement tests. StartInArrears is shared setup that ends with the first repayment
 * unpaid.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;
using static ValteBex.Tests.TrainMovementTests;

namespace ValteBex.Tests;

public class YearEndTests
{
    [Fact]
    public void YearEndSettlesRevenueCollectsLoansGrowsServedCitiesAndMovesCargoPrices()
    {
        var sim = new Simulation();
        sim.StartNewGame(WorldGenerator.GenerateSmall(), "Dave", new GameScenario { Id = "year-end", Name = "Year End", Rules = new ScenarioRules { StartingPlayerCash = 6000m } });
        var dave = sim.State.Players[0];
        var (chicago, madison) = (City(sim, "Chicago"), City(sim, "Madison"));
        sim.Apply(new FoundCompanyCommand(dave.Id, "Lake Line", chicago.Id, "#aa3322", 95m, 60));
        var company = sim.State.Companies.Single();
        sim.Apply(new BuildTrackRouteCommand(company.Id, chicago.Location, madison.Location, true, TrackConstructionMode.LayTrack));
        Run(sim, 30, () => !sim.State.World.Edges.Any(edge => edge.BuildingCompanyId == company.Id));
        sim.Apply(new BuildStationCommand(company.Id, madison.Location));
        for (int upgrade = 0; upgrade < 4; upgrade++)
            sim.Apply(new ImproveOperationsCommand(company.Id));
        for (int service = 0; service < 5; service++)
            StartService(sim, company, "1T", "Chicago", "Madison");
        sim.Apply(new TakePlayerLoanCommand(dave.Id, 250m));
        var loan = dave.Loans.Single();
        (decimal balance, int years, int population, decimal treasury) = (loan.RemainingBalance, loan.YearsRemaining, chicago.Population, company.Treasury);
        var prices = sim.State.CargoMarket.TradedResources.Select(sim.State.CargoMarket.GetUnitPrice).ToList();
        decimal revenue = 0m;
        // The handler reads the in-year revenue when YearEnded fires. A value of zero shows the
        // figure has already been reset by then, while the report and
        // PreviousYearGrossOperatingRevenue keep it.
        sim.YearEnded += _ => revenue = company.GrossOperatingRevenue;
        Run(sim, 60, () => sim.State.CurrentYear > sim.State.StartingYear);
        var report = sim.State.CompanyAnnualReports.Single(candidate => candidate.CompanyId == company.Id);

        Assert.True(report.GrossOperatingRevenue > 0m);
        Assert.Equal(0m, revenue);
        Assert.Equal(report.GrossOperatingRevenue, company.PreviousYearGrossOperatingRevenue);
        // Retained profit is added to the treasury.
        Assert.Equal(treasury + report.RetainedProfit, company.Treasury);
        Assert.True(loan.RemainingBalance < balance);
        Assert.Equal(years - 1, loan.YearsRemaining);
        // The served headquarters town grows by exactly one.
        Assert.Equal(population + 1, chicago.Population);
        Assert.NotEqual(prices, sim.State.CargoMarket.TradedResources.Select(sim.State.CargoMarket.GetUnitPrice).ToList());
    }

    [Fact]
    public void LossYearComesOutOfTheTreasuryAndPaysNoDividend()
    {
        var (sim, company) = NewGame("Chicago");
        // A train with no service earns nothing but still costs money, so the year ends in a loss.
        sim.Apply(new BuyTrainCommand(company.Id, "1T"));
        var dave = sim.State.Players[0];
        (decimal treasury, decimal cash) = (company.Treasury, dave.Cash);

        Run(sim, 60, () => sim.State.CurrentYear > sim.State.StartingYear);
        var report = sim.State.CompanyAnnualReports.Single();

        Assert.True(report.OperatingCosts > 0m);
        // The loss comes straight out of the treasury; no dividend is declared and the owner's
        // cash is unchanged.
        Assert.Equal(treasury - report.OperatingCosts, company.Treasury);
        Assert.Equal(0m, report.DividendDeclared);
        Assert.Equal(cash, dave.Cash);
        Assert.DoesNotContain(sim.State.StockDividends, dividend => dividend.StockId == company.Id);
    }

    [Fact]
    public void MissedRepaymentAddsAPenaltyAndBlocksNewLoans()
    {
        var (sim, dave) = StartInArrears();
        var loan = dave.Loans.Single();

        Assert.True(loan.HasArrears);
        // A remaining balance above 1250 on a loan of 1000 shows that a penalty was added.
        Assert.True(loan.RemainingBalance > 1300m - 50m);
        Assert.Equal(0m, dave.Cash);
        // A new loan is refused while in arrears, and no cash or loan is added.
        Assert.Throws<InvalidOperationException>(() => sim.Apply(new TakePlayerLoanCommand(dave.Id, 250m)));
        Assert.Equal(0m, dave.Cash);
        Assert.Single(dave.Loans);
    }

    /// <summary>Borrows 1000, puts all but 50 into a company and lets the first repayment fall due.</summary>
    internal static (Simulation Sim, Player Dave) StartInArrears()
    {
        var sim = new Simulation();
        sim.StartNewGame(WorldGenerator.GenerateSmall(), "Dave", null);
        var dave = sim.State.Players[0];
        sim.Apply(new TakePlayerLoanCommand(dave.Id, 1000m));
        sim.Apply(new FoundCompanyCommand(dave.Id, "Lake Line", City(sim, "Chicago").Id, "#aa3322", 100m, 22));
        Run(sim, 60, () => sim.State.CurrentYear > sim.State.StartingYear);
        return (sim, dave);
    }
}
