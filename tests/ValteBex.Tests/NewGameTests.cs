/*
 * Tests StartNewGame: who is seated and with what, and that starting again resets everything from
 * the previous game.
 */
using ValteBex.Commands;
using ValteBex.Scenarios;
using Xunit;

namespace ValteBex.Tests;

public class NewGameTests
{
    [Fact]
    public void StartNewGame_SeatsTheHumanFirstBesideThreeAiRivalsWithStartingCash()
    {
        var state = CommandTestGame.Start().State;

        Assert.Equal(["Tester", "Alice", "Bob", "Charlie"], state.Players.Select(player => player.Name));
        Assert.True(state.Players[0].IsHuman);
        Assert.All(state.Players.Skip(1), player => Assert.False(player.IsHuman));
        // Every player starts with the StartingPlayerCash of default ScenarioRules. No companies
        // exist, and every city market is open.
        Assert.All(state.Players, player => Assert.Equal(new ScenarioRules().StartingPlayerCash, player.Cash));
        Assert.Empty(state.Companies);
        Assert.Equal(state.StartingYear, state.CurrentYear);
        Assert.False(state.OpeningCompanyAuction.IsActive);
        Assert.All(state.World.Cities, city => Assert.True(city.IsMarketOpen));
    }

    [Fact]
    public void StartNewGame_AgainLeavesNothingOfThePreviousGame()
    {
        var (sim, _, company) = CommandTestGame.WithCompany();
        sim.Apply(new TakePlayerLoanCommand(sim.State.Players[0].Id, 250m));
        sim.Update(30);

        // A null world and a name padded with spaces. The name must come back trimmed.
        sim.StartNewGame(null, "  Second  ");

        Assert.Equal("Second", sim.State.Players[0].Name);
        Assert.Empty(sim.State.Players[0].Loans);
        Assert.Empty(sim.State.Companies);
        Assert.Empty(sim.State.EquityPositions);
        Assert.Empty(sim.State.Stations);
        // No edge may still belong to the old company's id.
        Assert.DoesNotContain(sim.State.World.Edges, edge => edge.OwnerCompanyId == company.Id);
        Assert.Equal(0d, sim.State.Clock.ElapsedSeconds);
    }
}
