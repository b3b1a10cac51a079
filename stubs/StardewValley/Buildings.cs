// Stand-in for Stardew Valley's buildings: a footprint on its location's tiles, an owner, and the stable's horse.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Characters;

namespace StardewValley.Buildings;

public class Building
{
    public Building(string type, int tileX, int tileY, int tilesWide, int tilesHigh)
    {
        buildingType.Value = type;
        this.tileX = tileX;
        this.tileY = tileY;
        this.tilesWide = tilesWide;
        this.tilesHigh = tilesHigh;
    }

    public NetString buildingType { get; } = new();
    public NetLong owner { get; } = new();
    public int tileX { get; }
    public int tileY { get; }
    public int tilesWide { get; }
    public int tilesHigh { get; }
    /// <summary>
    /// A plain dictionary here; the game's modData also syncs to other players.
    /// </summary>
    public Dictionary<string, string> modData { get; } = new();

    public GameLocation? GetParentLocation() => Game1.locations.FirstOrDefault(location => location.buildings.Contains(this));

    public bool occupiesTile(int x, int y) => x >= tileX && x < tileX + tilesWide && y >= tileY && y < tileY + tilesHigh;
}

public class Stable : Building
{
    public Stable(int tileX, int tileY) : base("Stable", tileX, tileY, 4, 2)
    {
    }

    public Guid HorseId { get; set; } = Guid.NewGuid();

    public Horse? getStableHorse() => Utility.findHorse(HorseId);

    /// <summary>Brings the stable's horse to the stable, creating it when there is none.</summary>
    public void grabHorse() => Game1.warpCharacter(getStableHorse() ?? new Horse(HorseId), GetParentLocation()!, new Vector2(tileX + 1, tileY + 1));
}
