/*
 * Exercises the railway share and personal-loan commands end to end on the shared small test game.
 * Each test builds its game through CommandTestGame and applies commands through Simulation.Apply.
 * It then reads results back from the players, the company and the state's holding queries.
 * Refusals go through AssertRefused, which also checks that the saved form of the game is
 * unchanged.
 */
using ValteBex.Commands;
using ValteBex.Economy;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class CompanyAndShareTests
{
    [Fact]
    public void FoundCompany_ChargesFeeAndSharesAndMakesTheFounderPresidentWithAnHqStation()
    {
        var sim = Start();
        var me = sim.State.Players[0];
        var chicago = City(sim, "Chicago");

        // Ten founder shares at 75 move 750 from the founder's cash to the treasury, on top of the
        // city's charter fee. All ten stay with the founder, so none reach the public market.
        sim.Apply(new FoundCompanyCommand(me.Id, "Lakeshore", chicago.Id, "#aa0000", 75m, 10));

        var company = Assert.Single(sim.State.Companies);
        Assert.Equal(1500m - chicago.CharterFee - 750m, me.Cash);
        Assert.Equal(750m, company.Treasury);
        Assert.Equal(me.Id, company.PresidentId);
        Assert.Equal(10, sim.State.GetPlayerHeldUnits(me.Id, company.Id));
        Assert.Equal(0, sim.State.GetPublicMarketUnits(company));
        Assert.Equal(company.Id, sim.State.GetStationAt(chicago.Location)!.OwnerCompanyId);
        Assert.True(me.HasFoundedCompany);
    }

    [Fact]
    public void FloatCompany_RivalSubscribes_ThenPresidentIssuesSharesToTheMarket()
    {
        var (sim, me, company) = WithCompany();
        var alice = sim.State.Players[1];

        // Floating 10 doubles the issued units to 20, and the company holds the new ten. Alice
        // takes 4 at 75, which adds 300 to the treasury and leaves 6 treasury shares.
        sim.Apply(new FloatCompanyCommand(company.Id, 10));
        sim.Apply(new AcquireUnitsCommand(alice.Id, company.Id, 4));

        Assert.Equal(20, company.IssuedUnits);
        Assert.Equal(6, company.TreasuryUnits);
        Assert.Equal(1500m - 300m, alice.Cash);
        Assert.Equal(750m + 300m, company.Treasury);

        // Shares issued to the market sell at 90% of the current price, rounded to a whole amount:
        // at a price of 75 that is 67.5, rounded away from zero to 68.
        var issuePrice = Math.Round(company.UnitPrice * 0.9m, 0, MidpointRounding.AwayFromZero);
        sim.Apply(new IssueCompanySharesCommand(me.Id, company.Id, 5));

        Assert.Equal(5, sim.State.GetPublicMarketUnits(company));
        Assert.Equal(1, company.TreasuryUnits);
        Assert.Equal(1050m + 5 * issuePrice, company.Treasury);
        // Issuing to the market pushes the unit price below the 75 the company was founded at.
        Assert.True(company.UnitPrice < 75m);
    }

    [Fact]
    public void PublicShares_AreBoughtAndSoldByPlayersAndBoughtBackByThePresident()
    {
        var (sim, me, company) = WithCompany();
        var alice = sim.State.Players[1];
        sim.Apply(new IssueCompanySharesCommand(me.Id, company.Id, 3));

        var price = company.UnitPrice;
        sim.Apply(new BuyPublicUnitsCommand(alice.Id, company.Id, 2));
        Assert.Equal(1500m - 2 * price, alice.Cash);
        Assert.Equal(2, sim.State.GetPlayerHeldUnits(alice.Id, company.Id));
        // Buying from the market raises the price, so each later step reads the price again before
        // it acts.
        Assert.True(company.UnitPrice > price);

        var cash = alice.Cash;
        price = company.UnitPrice;
        sim.Apply(new SellUnitsCommand(alice.Id, company.Id, 1));
        Assert.Equal(cash + price, alice.Cash);
        Assert.Equal(2, sim.State.GetPublicMarketUnits(company));

        var treasury = company.Treasury;
        price = company.UnitPrice;
        // The buy-back takes the 2 shares left on the market into the treasury at the current
        // price: the 1 Alice did not buy and the 1 she sold back.
        sim.Apply(new BuyBackPublicUnitsCommand(me.Id, company.Id, 2));
        Assert.Equal(treasury - 2 * price, company.Treasury);
        Assert.Equal(2, company.TreasuryUnits);
        Assert.Equal(0, sim.State.GetPublicMarketUnits(company));
    }

    [Fact]
    public void PersonalLoan_IsTakenWithThirtyPercentInterestAndRepaidInFull()
    {
        var (sim, me, _) = WithCompany();

        // A 500 loan is owed as 650, with the 30% interest added at once. The asserted 1000 means
        // 500 was on hand before the loan.
        sim.Apply(new TakePlayerLoanCommand(me.Id, 500m));
        Assert.Equal(1000m, me.Cash);
        Assert.Equal(650m, me.OutstandingLoanBalance);

        // Offering 800 against 650 owed takes only the balance: 1000 - 650 leaves 350 and no loan.
        sim.Apply(new RepayPlayerLoanCommand(me.Id, 800m));
        Assert.Empty(me.Loans);
        Assert.Equal(350m, me.Cash);
    }

    [Fact]
    public void Presidency_PassesOnlyToAStrictlyLargerHolding()
    {
        var (sim, me, company) = WithCompany();
        var alice = sim.State.Players[1];
        sim.Apply(new FloatCompanyCommand(company.Id, 20));

        // The float of 20 puts 30 shares in issue. Alice's 10 only ties the founder's 10, and a
        // tie leaves the presidency where it is.
        sim.Apply(new AcquireUnitsCommand(alice.Id, company.Id, 10));
        Assert.Equal(me.Id, company.PresidentId);

        // An 11th share makes her holding strictly larger, so she becomes president and the old
        // president can no longer issue shares.
        sim.Apply(new AcquireUnitsCommand(alice.Id, company.Id, 1));
        Assert.Equal(alice.Id, company.PresidentId);
        AssertRefused(sim, new IssueCompanySharesCommand(me.Id, company.Id, 1));
    }

    [Fact]
    public void FoundCompany_IsRefusedForASecondCompanyATakenHqOrNameAndShortCash()
    {
        var (sim, me, _) = WithCompany();
        var alice = sim.State.Players[1];

        // Refused in turn: a founder's second company, Chicago as an HQ already taken, a name that
        // differs from Lakeshore only in case, and 20 founder shares. The same charter with 10
        // shares then succeeds.
        AssertRefused(sim, new FoundCompanyCommand(me.Id, "Second", City(sim, "Madison").Id, "#00aa00", 75m, 1));
        AssertRefused(sim, new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Chicago").Id, "#00aa00", 75m, 1));
        AssertRefused(sim, new FoundCompanyCommand(alice.Id, "LAKESHORE", City(sim, "Madison").Id, "#00aa00", 75m, 1));
        AssertRefused(sim, new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Madison").Id, "#00aa00", 75m, 20));

        sim.Apply(new FoundCompanyCommand(alice.Id, "Alice Line", City(sim, "Madison").Id, "#00aa00", 75m, 10));
        Assert.Equal(2, sim.State.Companies.Count);
    }

    [Fact]
    public void IssueShares_IsLimitedToAQuarterOfIssuedSharesEachYear()
    {
        var (sim, me, company) = WithCompany();

        // With 10 shares in issue, 4 is over the yearly limit while 3 is allowed. Once those 3 are
        // issued, even 1 more is refused.
        AssertRefused(sim, new IssueCompanySharesCommand(me.Id, company.Id, 4));
        sim.Apply(new IssueCompanySharesCommand(me.Id, company.Id, 3));
        AssertRefused(sim, new IssueCompanySharesCommand(me.Id, company.Id, 1));

        // Sixty seconds of simulation are expected to open a new allowance, after which one more
        // share issues, for 4 on the market in all.
        sim.Update(60);
        sim.Apply(new IssueCompanySharesCommand(me.Id, company.Id, 1));
        Assert.Equal(4, sim.State.GetPublicMarketUnits(company));
    }

    [Fact]
    public void ShareTrades_AreRefusedBeyondTheFloatHoldingsCashOrPresidency()
    {
        var (sim, me, company) = WithCompany();
        var alice = sim.State.Players[1];
        sim.Apply(new IssueCompanySharesCommand(me.Id, company.Id, 3));
        // Cash of 100 is too little for two shares at the market price.
        alice.Cash = 100m;

        // Refused in turn: buying more than the 3 on the market, 2 that Alice cannot pay for,
        // selling 11 of the 10 held, a buy-back by a non-president, and acquiring from an
        // unfloated company.
        AssertRefused(sim, new BuyPublicUnitsCommand(alice.Id, company.Id, 4));
        AssertRefused(sim, new BuyPublicUnitsCommand(alice.Id, company.Id, 2));
        AssertRefused(sim, new SellUnitsCommand(me.Id, company.Id, 11));
        AssertRefused(sim, new BuyBackPublicUnitsCommand(alice.Id, company.Id, 1));
        AssertRefused(sim, new AcquireUnitsCommand(alice.Id, company.Id, 1));
    }

    [Fact]
    public void PersonalLoans_AreRefusedOutsideQuarterChunksAboveTheCapOrWithoutDebt()
    {
        var (sim, me, _) = WithCompany();

        // Refused in turn: repaying with no debt, borrowing 300 (not a whole chunk), borrowing
        // 1250 (above the cap), borrowing 250 more once 1000 is taken, and repaying 2000.
        AssertRefused(sim, new RepayPlayerLoanCommand(me.Id, 100m));
        AssertRefused(sim, new TakePlayerLoanCommand(me.Id, 300m));
        AssertRefused(sim, new TakePlayerLoanCommand(me.Id, 1250m));
        sim.Apply(new TakePlayerLoanCommand(me.Id, 1000m));
        AssertRefused(sim, new TakePlayerLoanCommand(me.Id, 250m));
        AssertRefused(sim, new RepayPlayerLoanCommand(me.Id, 2000m));
    }
}
