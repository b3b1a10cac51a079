// Stand-in for Stardew Valley: the game's world as plain state and plain rules, with only the members that FjordHorse and the other stand-ins call.
using Microsoft.Xna.Framework;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.TerrainFeatures;
using xTile;

namespace StardewValley;

public static class Game1
{
    public static Farmer player { get; set; } = new();
    public static List<GameLocation> locations { get; } = new();
    public static xTile.Dimensions.Rectangle viewport;

    public static GameLocation currentLocation
    {
        get => player.currentLocation!;
        set => player.currentLocation = value;
    }

    public static Farm getFarm() => (Farm)locations.First(location => location.Name == "Farm");

    /// <summary>Moves the character out of its location into the target location at that tile.</summary>
    public static void warpCharacter(NPC character, GameLocation targetLocation, Vector2 position)
    {
        character.currentLocation?.characters.Remove(character);
        targetLocation.characters.Add(character);
        character.currentLocation = targetLocation;
        character.Position = position * 64f;
    }
}

public class GameLocation
{
    public GameLocation(string name, int tilesWide, int tilesHigh)
    {
        Name = name;
        Map = new Map(tilesWide, tilesHigh);
    }

    public string Name { get; }
    public string NameOrUniqueName => Name;
    public Map Map { get; }
    public List<NPC> characters { get; } = new();
    public List<Building> buildings { get; } = new();
    public Dictionary<Vector2, Item> objects { get; } = new();
    public Dictionary<Vector2, TerrainFeature> terrainFeatures { get; } = new();
    public Dictionary<string, string> modData { get; } = new();

    /// <summary>A tile is passable inside the map where no building stands and no object lies.</summary>
    public bool isTilePassable(Vector2 tile) =>
        tile.X >= 0 && tile.Y >= 0 && tile.X < Map.Layers[0].LayerWidth && tile.Y < Map.Layers[0].LayerHeight
        && !objects.ContainsKey(tile) && !buildings.Any(building => building.occupiesTile((int)tile.X, (int)tile.Y));

    /// <summary>
    /// Only tile passability counts here and the other arguments are ignored; the game's check also
    /// weighs furniture and terrain features.
    /// </summary>
    public bool isCollidingPosition(Rectangle position, xTile.Dimensions.Rectangle viewport, bool isFarmer, int damagesFarmer, bool glider, Character character)
    {
        for (int y = position.Top / 64; y <= (position.Bottom - 1) / 64; y++)
        {
            for (int x = position.Left / 64; x <= (position.Right - 1) / 64; x++)
            {
                if (!isTilePassable(new Vector2(x, y)))
                    return true;
            }
        }
        return false;
    }
}

public class Farm : GameLocation
{
    public Farm(string name, int tilesWide, int tilesHigh) : base(name, tilesWide, tilesHigh)
    {
    }
}

public class Character
{
    public string Name { get; set; } = "";
    public Vector2 Position { get; set; }
    public Vector2 Tile => new((int)(Position.X / 64), (int)(Position.Y / 64));
    public GameLocation? currentLocation { get; set; }
    public Dictionary<string, string> modData { get; } = new();
}

public class NPC : Character
{
}

public class Farmer : Character
{
    public long UniqueMultiplayerID { get; set; }
    public bool canMove { get; set; } = true;
    public int freezePause { get; set; }
    public bool UsingTool { get; set; }
    public Netcode.NetString horseName { get; } = new();
    public IList<Item?> Items { get; } = new Item?[12];

    /// <summary>Puts the item into the first free slot; answers the item back when no slot is free.</summary>
    public Item? addItemToInventory(Item item)
    {
        // No stacking here: the item always takes a free slot, where the game first adds to a
        // matching stack.
        int slot = Items.IndexOf(null);
        if (slot < 0)
            return item;
        Items[slot] = item;
        return null;
    }
}

public class Item
{
    public Item(string qualifiedItemId) => QualifiedItemId = qualifiedItemId;

    public string QualifiedItemId { get; }
}

public static class ItemRegistry
{
    /// <summary>
    /// The id is kept as given, where the game qualifies an unqualified id and builds the item from
    /// its data.
    /// </summary>
    public static Item Create(string itemId) => new(itemId);
}

[Flags]
public enum HorseWarpRestrictions
{
    None = 0,
    NoOwnedHorse = 1,
    NoRoom = 2
}

public static class Utility
{
    /// <summary>
    /// includeInteriors is ignored: only buildings of Game1.locations are walked, while the game
    /// also visits buildings inside interiors.
    /// </summary>
    public static void ForEachBuilding(Func<Building, bool> action, bool includeInteriors = true)
    {
        foreach (var building in AllBuildings())
        {
            if (!action(building))
                return;
        }
    }

    public static Horse? findHorse(Guid horseId) =>
        Game1.locations.SelectMany(location => location.characters).OfType<Horse>().FirstOrDefault(horse => horse.HorseId == horseId);

    /// <summary>A farmer can't summon a horse without one of their own, or without a clear two-tile spot where they stand.</summary>
    public static HorseWarpRestrictions GetHorseWarpRestrictionsForFarmer(Farmer who)
    {
        var restrictions = HorseWarpRestrictions.None;
        if (string.IsNullOrEmpty(who.horseName.Value))
            restrictions |= HorseWarpRestrictions.NoOwnedHorse;
        var room = new Rectangle((int)who.Tile.X * 64, (int)who.Tile.Y * 64, 128, 64);
        if (who.currentLocation is null || who.currentLocation.isCollidingPosition(room, Game1.viewport, true, 0, false, who))
            restrictions |= HorseWarpRestrictions.NoRoom;
        return restrictions;
    }

    internal static IEnumerable<Building> AllBuildings() => Game1.locations.SelectMany(location => location.buildings);
}
