// Stand-in for Stardew Valley's terrain features (trees, grass, flooring): something that lies on a tile.
namespace StardewValley.TerrainFeatures;

/// <summary>
/// Empty in this stub, unlike the game's class, which carries members.
/// </summary>
public class TerrainFeature
{
}
