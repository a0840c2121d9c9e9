namespace ValteBex.UI;

/// <summary>
/// The three locomotive shapes the depot and map draw. Eras before diesel traction all use the
/// steam shape.
/// </summary>
public enum TrainLocomotiveProfile
{
    Steam,
    Diesel,
    Electric
}
