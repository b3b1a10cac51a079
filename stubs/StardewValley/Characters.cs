// Stand-in for Stardew Valley's horse: its stable, its owner and the mutex that a summon locks.
using Netcode;
using StardewValley.Buildings;
using StardewValley.Network;

namespace StardewValley.Characters;

public class Horse : NPC
{
    public Horse(Guid horseId) => HorseId = horseId;

    public Guid HorseId { get; set; }
    public NetLong ownerId { get; } = new();
    public NetMutex mutex { get; } = new();

    public Stable? TryFindStable() => Utility.AllBuildings().OfType<Stable>().FirstOrDefault(stable => stable.HorseId == HorseId);

    /// <summary>
    /// Only the local player is found here; the game looks up any farmer by ownerId.
    /// </summary>
    public Farmer? getOwner() => Game1.player.UniqueMultiplayerID == ownerId.Value ? Game1.player : null;
}
