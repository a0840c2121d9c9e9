/*
 * Creates each player's starting company at a fixed headquarters city. In player-index order, each
 * start's player, city, terrain and station slot are checked. Then the company is built and
 * funded, a free station is placed on the headquarters hex, and the founder's holding is recorded.
 * Any failed check throws InvalidOperationException.
 */
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class ScenarioFixedStartService
{
    public static void Apply(GameState state, IReadOnlyList<ScenarioFixedPlayerStart> starts)
    {
        // An empty list leaves the state untouched; otherwise there must be exactly one start per
        // player.
        if (starts.Count == 0) return;
        if (starts.Count != state.Players.Count)
            throw new InvalidOperationException(
                $"Fixed starts define {starts.Count} corners for {state.Players.Count} players.");
        foreach (var start in starts.OrderBy(start => start.PlayerIndex))
        {
            if (start.PlayerIndex < 0 || start.PlayerIndex >= state.Players.Count)
                throw new InvalidOperationException(
                    $"Fixed start player index {start.PlayerIndex} is outside the player roster.");
            var player = state.Players[start.PlayerIndex];
            // This also rejects two starts with the same PlayerIndex, because the first has
            // already added a company presided over by that player.
            if (state.Companies.Any(company => company.PresidentId == player.Id))
                throw new InvalidOperationException(
                    player.Name + " already has a company before fixed starts are applied.");
            // Names match regardless of case, and SingleOrDefault throws if more than one city has
            // the name.
            var city = state.World.Cities.SingleOrDefault(city =>
                string.Equals(city.Name, start.HeadquartersCity, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(
                    "Fixed headquarters '" + start.HeadquartersCity + "' is not available at game start.");
            if (!state.World.Hexes.TryGetValue(city.Location, out var terrain) || !terrain.IsPlayable)
                throw new InvalidOperationException(
                    "Fixed headquarters '" + start.HeadquartersCity + "' is not in revealed territory.");
            if (state.GetStationAt(city.Location) is not null)
                throw new InvalidOperationException(
                    "Fixed headquarters '" + start.HeadquartersCity + "' is already occupied.");
            var company = new Company(start.CompanyName.Trim(), start.SharePrice, 100)
            {
                Color = start.CompanyColor,
                HeadquartersCityId = city.Id,
                PresidentId = player.Id,
                PresidentSinceYear = state.CurrentYear
            };
            // The founder units are issued and then sold from the treasury, matching the units
            // credited to the founder's position below.
            company.IssueUnitsToTreasury(start.FounderUnits);
            company.SellTreasuryUnits(start.FounderUnits);
            company.ReceiveInvestment(start.CompanyTreasury);
            state.Companies.Add(company);
            state.AddFreeStation(company.Id, city.Location, 1);
            state.EquityPositions.Add(new EquityPosition(player.Id, company.Id));
            state.EquityPositions[^1].AddUnits(start.FounderUnits);
            player.HasFoundedCompany = true;
        }
    }
}
