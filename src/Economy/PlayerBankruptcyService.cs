/*
 * Tracks a player's consecutive months of loan arrears and turns them into a warning notice or a
 * bankruptcy. AdvanceMonth resets the counter whenever no loan is in arrears and otherwise
 * increments it, warning once at WarningMonth and calling DeclareBankruptcy at BankruptcyMonth.
 * Bankruptcy strips the player's equity positions, reselects presidents of the companies where
 * they held units, wipes their cash, loans and watch lists, and reports any presidencies lost.
 */
using ValteBex.Core;

namespace ValteBex.Economy;

/// <summary>
/// Applies a player's loan arrears and insolvency consequences.
/// </summary>
public static class PlayerBankruptcyService
{
    public const int WarningMonth = 6;
    public const int BankruptcyMonth = 12;

    /// <summary>
    /// Returns null when nothing notable happens this month. For example, moving from 5 to 6
    /// arrears months gives a warning (if none was issued), and moving from 11 to 12 declares
    /// bankruptcy.
    /// </summary>
    public static PlayerInsolvencyNotice? AdvanceMonth(GameState state, Player player)
    {
        // Bankrupt players are skipped, so their counter stays pinned at BankruptcyMonth.
        if (player.IsBankrupt)
            return null;
        if (!player.HasLoanArrears)
        {
            // Clearing arrears resets the warning flag as well, so a later run of arrears can warn
            // again.
            player.ConsecutiveArrearsMonths = 0;
            player.BankruptcyWarningIssued = false;
            return null;
        }

        player.ConsecutiveArrearsMonths++;
        if (player.ConsecutiveArrearsMonths >= BankruptcyMonth)
            return DeclareBankruptcy(state, player);
        if (player.ConsecutiveArrearsMonths >= WarningMonth && !player.BankruptcyWarningIssued)
        {
            player.BankruptcyWarningIssued = true;
            return CreateNotice(player, declaredBankrupt: false, [], outstandingDebt: null);
        }

        return null;
    }

    public static PlayerInsolvencyNotice DeclareBankruptcy(GameState state, Player player)
    {
        // Read before Loans.Clear below, so the notice reports the debt owed at the moment of
        // bankruptcy.
        var outstandingDebt = player.OutstandingLoanBalance;
        var affectedCompanyIds = state.EquityPositions
            .Where(position => position.OwnerId == player.Id && position.Units > 0)
            .Select(position => position.CompanyId)
            .Distinct()
            .ToHashSet();
        var lostPresidencies = state.Companies
            .Where(company => affectedCompanyIds.Contains(company.Id) && company.PresidentId == player.Id)
            .Select(company => company.Name)
            .OrderBy(name => name)
            .ToList();

        // All of the player's positions are removed before presidents are recalculated, so the
        // bankrupt player can never be reselected.
        state.EquityPositions.RemoveAll(position => position.OwnerId == player.Id);
        foreach (var company in state.Companies.Where(company => affectedCompanyIds.Contains(company.Id)))
            RecalculatePresident(state, company);

        player.Cash = 0m;
        player.Loans.Clear();
        player.WatchedPublicContractIds.Clear();
        player.IsBankrupt = true;
        player.BankruptcyWarningIssued = true;
        player.ConsecutiveArrearsMonths = BankruptcyMonth;
        state.AuctionHouse.WatchingPlayerIds.Remove(player.Id);
        state.AuctionHouse.IgnoredPlayerIds.Remove(player.Id);
        state.AuctionHouse.PopupWhenLivePlayerIds.Remove(player.Id);

        var notice = CreateNotice(player, declaredBankrupt: true, lostPresidencies, outstandingDebt);
        return notice;
    }

    private static void RecalculatePresident(GameState state, Company company)
    {
        var previousPresident = company.PresidentId;
        var holders = state.EquityPositions
            .Where(position => position.CompanyId == company.Id && position.Units > 0)
            .ToList();
        var largestHolding = holders.Count == 0 ? 0 : holders.Max(position => position.Units);
        if (largestHolding == 0)
        {
            company.PresidentId = null;
        }
        else
        {
            // The incumbent keeps the seat on a tie for the top holding. Otherwise the tied top
            // holder with the lowest OwnerId wins; for example, with A at 40, B at 40 and the
            // incumbent gone, the lower Guid of A and B takes over.
            var stillLeading = holders.FirstOrDefault(position =>
                position.OwnerId == previousPresident && position.Units == largestHolding);
            company.PresidentId = stillLeading?.OwnerId ??
                                   holders.Where(position => position.Units == largestHolding)
                                       .OrderBy(position => position.OwnerId)
                                       .First()
                                       .OwnerId;
        }

        // The year is updated only when the president changes, including a change to no president.
        if (company.PresidentId != previousPresident)
            company.PresidentSinceYear = state.CurrentYear;
    }

    private static PlayerInsolvencyNotice CreateNotice(
        Player player,
        bool declaredBankrupt,
        IReadOnlyList<string> lostPresidencies,
        decimal? outstandingDebt = null)
    {
        return new PlayerInsolvencyNotice(
            player.Id,
            player.Name,
            player.ConsecutiveArrearsMonths,
            outstandingDebt ?? player.OutstandingLoanBalance,
            declaredBankrupt,
            lostPresidencies);
    }
}
