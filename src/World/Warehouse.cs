/*
 * Keeps a company's per-resource stock at one hex location, plus a count of units held back for
 * auction. Reserved units stay in Stock but are left out of available stock, so Take removes only
 * unreserved whole units and TakeReservedForAuction removes reserved ones. Callers reserve first,
 * then take or release. Capacity is checked for each resource separately, and passengers are never
 * stored.
 */
using ValteBex.Economy;

namespace ValteBex.World;

public sealed class Warehouse
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid CompanyId { get; set; }
    public required HexCoordinate Location { get; init; }
    public string Name { get; set; } = "Warehouse";
    public int Level { get; init; } = 1;
    public Dictionary<ResourceType, decimal> Stock { get; set; } = new();
    public Dictionary<ResourceType, int> ReservedForAuction { get; set; } = new();
    /// <summary>
    /// A level below 1 counts as 1, so capacity and upkeep never drop to zero.
    /// </summary>
    public decimal CapacityPerCargo => Math.Max(1, Level) * EconomyRules.WarehouseCapacityPerLevel;
    public decimal MaintenancePerYear => Math.Max(1, Level) * 100m;
    public decimal GetStock(ResourceType resource) => Stock.GetValueOrDefault(resource);
    public int GetReservedForAuction(ResourceType resource) => Math.Max(0, ReservedForAuction.GetValueOrDefault(resource));
    public decimal GetAvailableStock(ResourceType resource) => Math.Max(0m, GetStock(resource) - GetReservedForAuction(resource));

    public bool ReserveForAuction(ResourceType resource, int quantity)
    {
        if (!CanStore(resource) || quantity <= 0 || GetAvailableStock(resource) < quantity)
            return false;

        // Reserving leaves Stock unchanged and only lowers what GetAvailableStock reports.
        ReservedForAuction[resource] = GetReservedForAuction(resource) + quantity;
        return true;
    }

    public void ReleaseAuctionReservation(ResourceType resource, int quantity)
    {
        if (quantity <= 0) return;
        var remaining = Math.Max(0, GetReservedForAuction(resource) - quantity);
        // The key is removed when the count reaches zero, so no empty entries remain.
        if (remaining == 0) ReservedForAuction.Remove(resource);
        else ReservedForAuction[resource] = remaining;
    }

    public int TakeReservedForAuction(ResourceType resource, int requested)
    {
        if (!CanStore(resource) || requested <= 0)
            return 0;

        // The amount is bounded by both the reservation and the whole stock units: reserved 5 with
        // stock 3.6 yields at most 3.
        var amount = Math.Min(requested, Math.Min(GetReservedForAuction(resource), (int)Math.Floor(GetStock(resource))));
        if (amount <= 0)
            return 0;

        ReleaseAuctionReservation(resource, amount);
        Stock[resource] = Math.Max(0m, GetStock(resource) - amount);
        return amount;
    }

    public int Take(ResourceType resource, int requested)
    {
        if (!CanStore(resource) || requested <= 0)
            return 0;

        // Fractions are floored: stock 7.5 with 3 reserved leaves 4.5 available, so at most 4
        // units leave.
        var available = (int)Math.Floor(GetAvailableStock(resource));
        var amount = Math.Min(requested, available);
        if (amount <= 0)
            return 0;

        Stock[resource] = Math.Max(0m, GetStock(resource) - amount);
        return amount;
    }

    public int Store(ResourceType resource, int requested)
    {
        if (!CanStore(resource) || requested <= 0)
            return 0;

        // Free room is floored and clamped at zero, so a resource at or over capacity accepts
        // nothing.
        var free = (int)Math.Floor(CapacityPerCargo - GetStock(resource));
        var amount = Math.Min(requested, Math.Max(0, free));
        if (amount <= 0)
            return 0;

        Stock[resource] = GetStock(resource) + amount;
        return amount;
    }

    public static bool CanStore(ResourceType resource) => resource != ResourceType.Passengers;
}
