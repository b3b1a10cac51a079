// Stand-in for xTile's screen rectangle, the game's viewport; nothing is drawn here.
namespace xTile.Dimensions;

/// <summary>
/// Empty here; xTile's rectangle holds a position and size.
/// </summary>
public struct Rectangle
{
}
