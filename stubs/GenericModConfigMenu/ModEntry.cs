// Stand-in for the Generic Mod Config Menu mod (spacechase0.GenericModConfigMenu): it keeps and logs each registered config page.
using StardewModdingAPI;

namespace GenericModConfigMenu;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
    {
    }

    public override object GetApi() => new ConfigMenuApi(Monitor);
}

public sealed class ConfigMenuApi
{
    private readonly IMonitor Monitor;

    public ConfigMenuApi(IMonitor monitor) => Monitor = monitor;

    /// <summary>The registered pages by their mod's UniqueID.</summary>
    public Dictionary<string, IManifest> Pages { get; } = new();

    /// <summary>
    /// Reset, save and titleScreenOnly are ignored here, where the real menu keeps them for its
    /// page.
    /// </summary>
    public void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false)
    {
        Pages[mod.UniqueID] = mod;
        Monitor.Log($"Registered the config page of {mod.Name} ({mod.UniqueID}).", LogLevel.Info);
    }

    public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null) =>
        Monitor.Log($"{Pages[mod.UniqueID].Name}: {name()} = {getValue()}", LogLevel.Info);
}
