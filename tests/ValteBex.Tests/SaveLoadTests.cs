/*
 * Checks that a game saved to JSON reads back to the same state and goes on evolving exactly like
 * the game it was saved from, and that saving or loading is refused in the cases the format
 * rejects. MidPlay builds a game with a service and a player loan, then advances it, and
 * Fingerprint turns a state into one string of the values compared before and after loading. Each
 * test writes to a uniquely named temp file and deletes it in a finally block.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Saving;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class SaveLoadTests
{
    /// <summary>
    /// Takes a loan of 250 so the loan balance is non-zero, then advances 17.5 seconds so that the
    /// clock, cash and train state all differ from a fresh game.
    /// </summary>
    private static Simulation MidPlay()
    {
        var (sim, me, _, _) = WithService();
        sim.Apply(new TakePlayerLoanCommand(me.Id, 250m));
        sim.Update(17.5);
        return sim;
    }

    /// <summary>
    /// Joins the year, the elapsed time, cash and loan per player, treasury, price and units per
    /// company, run state, leg, timers, costs and carried quantity per train, and counts of owned
    /// edges, stations and news issues. It follows list order, so the strings match only if loading
    /// also keeps the lists in the same order.
    /// </summary>
    private static string Fingerprint(GameState state) => string.Join(";",
        state.CurrentYear, state.Clock.ElapsedSeconds,
        string.Join(",", state.Players.Select(player => $"{player.Cash}/{player.OutstandingLoanBalance}")),
        string.Join(",", state.Companies.Select(company => $"{company.Treasury}/{company.UnitPrice}/{company.IssuedUnits}")),
        string.Join(",", state.CompanyTrains.Select(train => $"{train.RunState}/{train.CurrentLegIndex}/{train.StateElapsedSeconds}/{train.LifetimeOperatingCosts}/{train.LoadsByCarriageId.Values.Sum(load => load.Quantity)}")),
        state.World.Edges.Count(edge => edge.OwnerCompanyId is not null), state.Stations.Count, state.NewsIssues.Count);

    [Fact]
    public void SavedGame_LoadsBackAndRunsOnLikeTheGameItWasSavedFrom()
    {
        var original = MidPlay();
        var path = Path.Combine(Path.GetTempPath(), $"valtebex-save-{Guid.NewGuid():N}.json");
        try
        {
            GameSaveJson.Save(original.State, path, "Sandbox", "Mid play");
            var document = GameSaveJson.Load(path);
            Assert.Equal("Mid play", document.Name);
            Assert.Equal(original.State.CurrentYear, document.Year);
            // Comparing the serialized states checks the round trip for every saved field, not
            // just the ones Fingerprint covers.
            Assert.Equal(GameSaveJson.SerializeState(original.State), GameSaveJson.SerializeState(document.State));

            var loaded = new Simulation();
            loaded.LoadGame(document.State);
            Assert.Equal(Fingerprint(original.State), Fingerprint(loaded.State));

            // 120 steps of 0.5 seconds run both games for 60 more seconds. If the fingerprints
            // still match, loading restored whatever drives later updates, not just the visible
            // values.
            for (var step = 0; step < 120; step++)
            {
                original.Update(0.5);
                loaded.Update(0.5);
            }
            Assert.Equal(Fingerprint(original.State), Fingerprint(loaded.State));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Save_IsRefusedForACampaignRunAndAnEmptySaveIsRejected()
    {
        var sim = new Simulation();
        sim.StartNewGame(null, "Tester", null, roguelikeCampaign: true);
        var path = Path.Combine(Path.GetTempPath(), $"valtebex-save-{Guid.NewGuid():N}.json");
        try
        {
            // The campaign run is refused before any file is written, as the next assertion
            // confirms.
            Assert.Throws<InvalidOperationException>(() => GameSaveJson.Save(sim.State, path, "Iron Road", "Run"));
            Assert.False(File.Exists(path));

            // A file holding the JSON literal null yields no document, and Load must throw rather
            // than return null.
            File.WriteAllText(path, "null");
            Assert.Throws<InvalidOperationException>(() => GameSaveJson.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
