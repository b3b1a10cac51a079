// Stand-in for the Horse Overhaul mod (Goldenrevolver.HorseOverhaul), hosted by FjordHorse as a module.
// Its horse friendship is the stable's modData entry "<ModManifest.UniqueID>/friendship", which FjordHorse seeds and reads.
using StardewModdingAPI;

namespace HorseOverhaul;

public sealed class ModEntry : Mod
{
    /// <summary>
    /// Empty here, while the real mod sets itself up in Entry.
    /// </summary>
    public override void Entry(IModHelper helper)
    {
    }
}
