/*
 * Buys a single unit for a player, creating the player's equity position in the company on the
 * first purchase.
 */
using System.Linq;
using ValteBex.Core;

namespace ValteBex.Economy;
public class ShareMarket
{
    public void BuyShare(GameState state, Player player, Company company)
    {
        EquityPosition position = state.EquityPositions.FirstOrDefault(item => item.OwnerId == player.Id && item.CompanyId == company.Id);
        if (position == null)
        {
            position = new EquityPosition(player.Id, company.Id);
            state.EquityPositions.Add(position);
        }
        position.AddUnits(1);
    }
}
