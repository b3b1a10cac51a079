// Stand-in for xTile, the game's map library: a map's size in tiles.
namespace xTile;

public class Map
{
    /// <summary>
    /// Always starts with one layer of the given size, unlike xTile, whose maps start with no
    /// layers.
    /// </summary>
    public Map(int tilesWide, int tilesHigh) => Layers = new[] { new Layer(tilesWide, tilesHigh) };

    public IReadOnlyList<Layer> Layers { get; }
}

public record Layer(int LayerWidth, int LayerHeight);
