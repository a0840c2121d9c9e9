/*
 * Plain settings for one leg's carriage handling; LoadType may stay null, and both flags start
 * true.
 */
using System.Text.Json.Serialization;

namespace ValteBex.Trains;
public sealed class CarriageLegOrder
{
    public CarriageOrder Order { get; set; } = CarriageOrder.UnloadAndLoad;
    public CarriageLoadType? LoadType { get; set; }
    public bool KeepExcessCargo { get; set; } = true;
    public bool LimitPurchasesToNextStopCapacity { get; set; } = true;

}
