namespace ValteBex.Rendering;

/// <summary>
/// What is drawn around the hex board. The settings store it as its number.
/// </summary>
public enum MapSurroundingsMode
{
    /// <summary>The game's default; applied and stored as WoodenTable.</summary>
    Default = 0,
    /// <summary>The retired plain backdrop; loaded as WoodenTable.</summary>
    Simple = 1,
    /// <summary>The board lies on a wooden table.</summary>
    WoodenTable = 2,
    /// <summary>Rolling landscape, sky and fog reach past the board edge.</summary>
    ExtendedLandscape = 3
}
