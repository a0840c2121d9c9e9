/*
 * Passenger count and distance travelled for one origin's group.
 */
namespace ValteBex.Trains;

public sealed class PassengerOriginLoad
{
    public int Quantity { get; set; }
    public double DistanceTravelled { get; set; }
}
