/*
 * Static lookup tables giving each of four player slots an opaque RGBA color and a shape name.
 */
using Godot;

namespace BlastGrid.Game;

public static class Palette
{
    /// <summary>
    /// Readonly fixes only the array reference; callers can still replace individual elements.
    /// </summary>
    public static readonly Color[] PlayerColors =
    {
        new Color(0.91f, 0.3f, 0.24f, 1f),
        new Color(0.2f, 0.6f, 0.86f, 1f),
        new Color(0.95f, 0.77f, 0.06f, 1f),
        new Color(0.18f, 0.8f, 0.44f, 1f)
    };

    public static readonly string[] PlayerShapes = { "carre", "rond", "triangle", "losange" };
}
