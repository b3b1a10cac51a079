// Stand-in for the QuantumFarm mod (dortatro.QuantumFarm): its paired-stable API, doing that work on the game stand-in.
// A Homestead is a Farm whose modData marks it (IsHomestead, OwnerId); a paired stable stands beside its owner's home on the main farm and on the Homestead.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;

namespace QuantumFarm;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
    {
    }

    public override object GetApi() => new PairedStableApi();
}

public sealed class PairedStableApi
{
    private const string Prefix = "dortatro.QuantumFarm/";

    public IReadOnlyList<Stable> EnsurePairedStableFixturesForValidation(long ownerId) =>
        new[] { EnsureStable(Game1.getFarm(), ownerId), EnsureStable(Homestead(ownerId), ownerId) };

    /// <summary>Links two stables of one owner on different farms to one horse; answers whether it linked them.</summary>
    public bool ConfigurePairedStablesForValidation(Stable stable, Stable pairedStable, long ownerId)
    {
        if (stable.owner.Value != ownerId || pairedStable.owner.Value != ownerId || stable.GetParentLocation() == pairedStable.GetParentLocation())
            return false;
        stable.HorseId = pairedStable.HorseId;
        foreach (var linked in new[] { stable, pairedStable })
        {
            linked.modData[Prefix + "PairedStable"] = stable.HorseId.ToString();
            linked.modData[Prefix + "PairedStableOwner"] = ownerId.ToString();
        }
        return true;
    }

    /// <summary>Brings the owner's paired horse, wherever it is, to the paired stable in that location.</summary>
    public bool RoutePairedStableHorseForValidation(long ownerId, string locationName)
    {
        var stable = PairedStables(ownerId).FirstOrDefault(stable => stable.GetParentLocation()?.NameOrUniqueName == locationName);
        if (stable?.getStableHorse() is null)
            return false;
        stable.grabHorse();
        return true;
    }

    public bool ValidatePairedStableFixturePlacement(long ownerId)
    {
        var stables = PairedStables(ownerId).ToArray();
        return stables.Length == 2 && stables.All(stable =>
            stable.GetParentLocation() is Farm farm && Site(farm, ownerId) == new Point(stable.tileX, stable.tileY) && IsClear(farm, stable));
    }

    private static Stable EnsureStable(Farm farm, long ownerId)
    {
        var site = Site(farm, ownerId) ?? throw new InvalidOperationException($"{farm.Name} has no home of player {ownerId}.");
        var stable = farm.buildings.OfType<Stable>().FirstOrDefault(stable => stable.owner.Value == ownerId && new Point(stable.tileX, stable.tileY) == site);
        if (stable is not null)
            return stable;
        stable = new Stable(site.X, site.Y) { owner = { Value = ownerId } };
        if (!IsClear(farm, stable))
            throw new InvalidOperationException($"The ground beside player {ownerId}'s home on {farm.Name} is not clear for a stable.");
        farm.buildings.Add(stable);
        return stable;
    }

    /// <summary>The stable's site beside the owner's home on that farm: the farmhouse on the main farm, their cabin on the Homestead.</summary>
    private static Point? Site(Farm farm, long ownerId) =>
        farm.buildings.FirstOrDefault(home => home.buildingType.Value is "Farmhouse" or "Cabin" && home.owner.Value == ownerId) is { } home
            ? new Point(home.tileX + home.tilesWide + 1, home.tileY)
            : null;

    private static bool IsClear(Farm farm, Building stable) =>
        Enumerable.Range(stable.tileX, stable.tilesWide).All(x => Enumerable.Range(stable.tileY, stable.tilesHigh).All(y =>
            x < farm.Map.Layers[0].LayerWidth && y < farm.Map.Layers[0].LayerHeight
            && !farm.objects.ContainsKey(new Vector2(x, y)) && !farm.terrainFeatures.ContainsKey(new Vector2(x, y))
            && !farm.buildings.Any(other => other != stable && other.occupiesTile(x, y))));

    private static Farm Homestead(long ownerId) =>
        Game1.locations.OfType<Farm>().FirstOrDefault(farm => farm.modData.GetValueOrDefault(Prefix + "IsHomestead") == "true"
            && farm.modData.GetValueOrDefault(Prefix + "OwnerId") == ownerId.ToString())
        ?? throw new InvalidOperationException($"Player {ownerId} has no Homestead.");

    private static IEnumerable<Stable> PairedStables(long ownerId) =>
        Game1.locations.SelectMany(location => location.buildings).OfType<Stable>()
            .Where(stable => stable.modData.GetValueOrDefault(Prefix + "PairedStableOwner") == ownerId.ToString());
}
