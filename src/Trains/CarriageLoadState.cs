/*
 * Tracks one carriage's current load: type, amount, ownership and contract links, origin, cost,
 * distance and a per-origin passenger breakdown.
 */
using System.Text.Json.Serialization;

namespace ValteBex.Trains;

public sealed class CarriageLoadState
{
    public Guid CarriageId { get; init; }
    public CarriageLoadType? LoadType { get; set; }
    public int Quantity { get; set; }
    public CargoOwnershipType OwnershipType { get; set; } = CargoOwnershipType.CompanyOwned;
    public Guid? OwnerCompanyId { get; set; }
    public Guid? ContractId { get; set; }
    public Guid? OriginSiteId { get; set; }
    public decimal AcquisitionCost { get; set; }
    public double AverageDistanceTravelled { get; set; }
    public Dictionary<Guid, PassengerOriginLoad> PassengerOrigins { get; set; } = new();
    /// <summary>
    /// Empty when no type is set or the quantity is zero or less, so a typed record holding zero
    /// still counts as empty.
    /// </summary>
    public bool IsEmpty => !LoadType.HasValue || Quantity <= 0;

    /// <summary>
    /// Resets every field except CarriageId, emptying the passenger dictionary in place.
    /// </summary>
    public void Clear()
    {
        LoadType = null;
        Quantity = 0;
        AverageDistanceTravelled = 0;
        OwnershipType = CargoOwnershipType.CompanyOwned;
        OwnerCompanyId = null;
        ContractId = null;
        OriginSiteId = null;
        AcquisitionCost = 0m;
        PassengerOrigins.Clear();
    }
}
