// Stand-in for the Horse Flute Anywhere mod (Pathoschild.HorseFluteAnywhere), hosted by FjordHorse as a module: its config page and its horse summon.
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;

namespace HorseFluteAnywhere;

public sealed class ModConfig
{
    public bool RequireHorseFlute { get; set; } = true;
}

/// <summary>The Generic Mod Config Menu API, as this mod declares it.</summary>
public interface IGenericModConfigMenuApi
{
    void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false);
    void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null);
}

public sealed class ModEntry : Mod
{
    private ModConfig Config = new();

    public override void Entry(IModHelper helper)
    {
        Config = helper.ReadConfig<ModConfig>();
        var configMenu = helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
        if (configMenu is null)
            return;
        configMenu.Register(ModManifest, reset: () => Config = new ModConfig(), save: () => helper.WriteConfig(Config));
        configMenu.AddBoolOption(ModManifest, () => Config.RequireHorseFlute, value => Config.RequireHorseFlute = value,
            () => helper.Translation.Get("config.require-horse-flute.name"));
    }

    public override object GetApi() => new HorseFluteApi(() => Config);
}

public sealed class HorseFluteApi
{
    private readonly Func<ModConfig> Config;

    public HorseFluteApi(Func<ModConfig> config) => Config = config;

    /// <summary>Requests the player's own horse to come to the player's tile; answers whether the summon was requested.</summary>
    public bool TrySummonForValidation()
    {
        if (Config().RequireHorseFlute && !Game1.player.Items.Any(item => item?.QualifiedItemId == "(O)911"))
            return false;
        var horse = Game1.locations.SelectMany(location => location.characters).OfType<Horse>().FirstOrDefault(candidate => candidate.getOwner() == Game1.player);
        if (horse is null || Utility.GetHorseWarpRestrictionsForFarmer(Game1.player) != HorseWarpRestrictions.None)
            return false;
        var location = Game1.currentLocation;
        var tile = Game1.player.Tile;
        horse.mutex.RequestLock(() => Game1.warpCharacter(horse, location, tile));
        return true;
    }
}
