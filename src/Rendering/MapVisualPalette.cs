/*
 * Holds fixed Godot colors for map terrain and city visuals, each parsed once from a hex string
 * into a static readonly field that every caller shares.
 */
using Godot;

namespace ValteBex.Rendering;

public static class MapVisualPalette
{
    /// <summary>
    /// Godot's string constructor for Color reads HTML-style hex codes, and a six-digit code like
    /// these sets the color fully opaque.
    /// </summary>
    public static readonly Color DeepWater = new("#194C60");
    public static readonly Color ShallowWater = new("#2E7884");
    public static readonly Color Plains = new("#5D913F");
    public static readonly Color Grassland = new("#84A84E");
    public static readonly Color Forest = new("#2B5035");
    public static readonly Color Hills = new("#AD7E38");
    public static readonly Color Mountains = new("#C8C2B3");
    public static readonly Color MountainRock = new("#89877B");
    public static readonly Color Snow = new("#F5EEDD");
    public static readonly Color CityBase = new("#977753");
    public static readonly Color Marsh = new("#5D7745");
}
