/*
 * Picks the player who wins when a scenario deadline passes, with the ranking chosen by the
 * victory type. Company goals rank companies and award the win to the president of the first
 * ranked company that has a non-bankrupt president. Player goals rank non-bankrupt players and
 * break ties by net worth. Any other type falls back to net worth, then name. Export-race and
 * tutorial goals return no winner.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using ValteBex.Ai;
using ValteBex.Economy;
using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Core;

public partial class Simulation
{
    private Player? SelectDeadlineWinner()
    {
        var victory = State.VictoryCondition;
        if (victory.Type == ScenarioVictoryConditionType.ProductionExportRace)
        {
            return null;
        }

        if (victory.Type == ScenarioVictoryConditionType.TutorialCompletion)
        {
            return null;
        }

        if (victory.Type == ScenarioVictoryConditionType.DeliverCargoByYear && victory.Resource is { } resource)
        {
            // A company with no president, or a bankrupt one, is skipped and the next-ranked
            // company is tried. For example, if A delivered 50 with no president and B delivered
            // 40, B's president wins.
            return State.Companies
                .OrderByDescending(company => State.GetScenarioDelivery(company.Id, resource))
                .ThenByDescending(company => company.OperatingRevenue)
                .Select(GetCompanyPresident)
                .FirstOrDefault(player => player is not null);
        }

        if (victory.Type == ScenarioVictoryConditionType.ReachCompanySharePrice)
        {
            return State.Companies
                .OrderByDescending(company => company.UnitPrice)
                .ThenByDescending(company => company.OperatingRevenue)
                .Select(GetCompanyPresident)
                .FirstOrDefault(player => player is not null);
        }

        if (victory.Type == ScenarioVictoryConditionType.ServiceCities)
        {
            return State.Players
                .Where(player => !player.IsBankrupt)
                .OrderByDescending(player => State.CountPlayerServicedCities(player.Id))
                .ThenByDescending(State.CalculatePlayerNetWorth)
                .FirstOrDefault();
        }

        if (victory.Type == ScenarioVictoryConditionType.CompleteContracts)
        {
            return State.Players
                .Where(player => !player.IsBankrupt)
                .OrderByDescending(player => State.CountPlayerCompletedContracts(player.Id))
                .ThenByDescending(State.CalculatePlayerNetWorth)
                .FirstOrDefault();
        }

        if (victory.Type == ScenarioVictoryConditionType.OwnCompanies)
        {
            return State.Players
                .Where(player => !player.IsBankrupt)
                .OrderByDescending(player => State.CountQualifiedPlayerCompanies(player.Id, victory.MinimumCompanyTreasury ?? 0))
                .ThenByDescending(State.CalculatePlayerNetWorth)
                .FirstOrDefault();
        }

        return State.Players
            .Where(player => !player.IsBankrupt)
            .OrderByDescending(State.CalculatePlayerNetWorth)
            .ThenBy(player => player.Name)
            .FirstOrDefault();
    }

    private Player? GetCompanyPresident(Company company)
    {
        if (company.PresidentId is not { } presidentId)
        {
            return null;
        }

        // A bankrupt president also yields null, so the deadline rankings treat that company as
        // having no president.
        return State.Players.FirstOrDefault(player => player.Id == presidentId && !player.IsBankrupt);
    }
}
