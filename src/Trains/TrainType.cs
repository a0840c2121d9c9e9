
/*
 * Describes a train model's fixed stats, cost and availability, plus lists of other train type ids
 * that this one degrades or rusts. The singular DegradesTrainTypeId and RustsTrainTypeId
 * properties are init-only shortcuts that replace the matching list with a one-element array.
 */
namespace ValteBex.Trains;

public sealed class TrainType
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public TrainRole Role { get; init; }

    public TrainEra Era { get; init; }

    public int RangeStops { get; init; }

    public float SpeedKph { get; init; }

    public int PassengerCapacity { get; init; }

    public int CargoCapacity { get; init; }

    public decimal PurchaseCost { get; init; }

    public decimal MaintenancePerYear { get; init; }

    public int Generation { get; init; }

    public int AvailableQuantity { get; init; } = -1;

    public int AvailableFromYear { get; init; } = 1820;

    public IReadOnlyList<string> DegradesTrainTypeIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RustsTrainTypeIds { get; init; } = Array.Empty<string>();

    public string DegradesTrainTypeId
    {
        init
        {
            // A null, empty or whitespace value is ignored and leaves the list as it was. When
            // both the list and this property are set in one initializer, the one assigned later
            // wins.
            if (!string.IsNullOrWhiteSpace(value))
            {
                DegradesTrainTypeIds = new[] { value };
            }
        }
    }

    public string RustsTrainTypeId
    {
        init
        {
            // Behaves like DegradesTrainTypeId: a blank value keeps the current RustsTrainTypeIds
            // list.
            if (!string.IsNullOrWhiteSpace(value))
            {
                RustsTrainTypeIds = new[] { value };
            }
        }
    }
}
