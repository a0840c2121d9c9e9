using System.Collections.Generic;

namespace ValteBex.World;

public readonly record struct HexCoordinate(int Q, int R)
{
    /// <summary>
    /// The six neighbours of this cell, as the static form gives them.
    /// </summary>
    public IEnumerable<HexCoordinate> GetNeighbours() => GetNeighbours(this);

    /// <summary>
    /// Yields the six cells lazily with no bounds check, so callers must drop any that fall off the
    /// map.
    /// </summary>
    public static IEnumerable<HexCoordinate> GetNeighbours(HexCoordinate hex)
    {
        // Hexes with an even Q value have a different y-offset from those with an odd Q value.
        // This logic handles that.
        if (hex.Q % 2 == 0)
        {
            yield return new(hex.Q + 1, hex.R);
            yield return new(hex.Q + 1, hex.R - 1);
            yield return new(hex.Q, hex.R - 1);
            yield return new(hex.Q - 1, hex.R - 1);
            yield return new(hex.Q - 1, hex.R);
            yield return new(hex.Q, hex.R + 1);
        }
        else
        {
            // Negative odd Q gives remainder -1, so it still lands here; side neighbours are at R
            // and R+1, not R-1.
            yield return new(hex.Q + 1, hex.R + 1);
            yield return new(hex.Q + 1, hex.R);
            yield return new(hex.Q, hex.R - 1);
            yield return new(hex.Q - 1, hex.R);
            yield return new(hex.Q - 1, hex.R + 1);
            yield return new(hex.Q, hex.R + 1);
        }
    }
}
