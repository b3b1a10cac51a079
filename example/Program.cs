// The start: plays SMAPI's part (loads the Mods folder that the build lays out, or the one given), loads a save as the game would,
// then plays the validation runner's part for every suite that FjordHorse offers, printing each answer.
using System.Reflection;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.TerrainFeatures;

// The first argument, when given, replaces the build's Mods folder; Load enters every mod before
// returning, so APIs can be asked for from here on.
var registry = ModLoader.Load(args.Length > 0 ? args[0] : Example.ModsPath);
// The registry answers null when no mod has this UniqueID, which ends the run here, and otherwise
// a proxy whenever FjordHorse's API object doesn't implement this interface itself.
var validation = registry.GetApi<IValidationSuiteApi>("garnovex.FjordHorse") ?? throw new InvalidOperationException("FjordHorse is not loaded.");
Console.WriteLine($"GetTestSuiteIds: {string.Join(", ", validation.GetTestSuiteIds())}");
// Suite IDs are listed before any save exists; the suites run only after LoadSave has filled Game1
// and set the Context flags.
Example.LoadSave();
foreach (var suite in validation.GetTestSuiteIds())
    Example.RunSuite(validation, suite);

/// <summary>FjordHorse's validation API, as the in-game validation runner declares it.</summary>
public interface IValidationSuiteApi
{
    IReadOnlyList<string> GetTestSuiteIds();
    IReadOnlyList<string> GetTestDependencies(string suiteId);
    IDictionary<string, string> Preflight(string suiteId);
    IDictionary<string, string> Setup(string suiteId);
    IDictionary<string, string> Update(string suiteId);
    IDictionary<string, string> Verify(string suiteId);
    void Cleanup(string suiteId);
}

public static class Example
{
    /// <summary>
    /// One ID ties the player to the farmhouse, the cabin and the Homestead's OwnerId entry, so
    /// changing it here changes all of them.
    /// </summary>
    public const long PlayerId = 7;

    /// <summary>The Mods folder that the build lays out.</summary>
    public static string ModsPath => typeof(Example).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == "Mods").Value!;

    /// <summary>Loads a save as the game would: the main farm and the player's Homestead, each with the player's home, the player on the Homestead.</summary>
    public static void LoadSave()
    {
        var farm = new Farm("Farm", 80, 65);
        farm.buildings.Add(new Building("Farmhouse", 59, 11, 9, 6) { owner = { Value = PlayerId } });
        var homestead = new Farm("Homestead1", 40, 30);
        // Placed one tile right of its home, the Homestead stable sits at 16,5 (10 + 5 + 1) and
        // covers tiles 16 to 19 by 5 to 6, clear of the feature at 1,1.
        homestead.buildings.Add(new Building("Cabin", 10, 5, 5, 3) { owner = { Value = PlayerId } });
        homestead.terrainFeatures[new Vector2(1, 1)] = new TerrainFeature();
        homestead.modData["dortatro.QuantumFarm/IsHomestead"] = "true";
        homestead.modData["dortatro.QuantumFarm/OwnerId"] = PlayerId.ToString();
        Game1.locations.Clear();
        Game1.locations.AddRange(new GameLocation[] { farm, homestead });
        // Tile 12,10 times 64 is pixel 768,640; the summon's two-tile room, 12,10 and 13,10, lies
        // below the cabin's rows 5 to 7.
        Game1.player = new Farmer { UniqueMultiplayerID = PlayerId, currentLocation = homestead, Position = new Vector2(12, 10) * 64f };
        Context.IsWorldReady = Context.IsMainPlayer = true;
    }

    /// <summary>Runs one suite as the validation runner does, once a tick, and answers its last answer.</summary>
    public static IDictionary<string, string> RunSuite(IValidationSuiteApi validation, string suite)
    {
        Console.WriteLine($"{suite} GetTestDependencies: {string.Join(", ", validation.GetTestDependencies(suite))}");
        var answer = Print(suite, "Preflight", validation.Preflight(suite));
        // Indexing State throws when an answer lacks it; early returns like this one skip Cleanup.
        if (answer["State"] != "READY")
            return answer;
        answer = Print(suite, "Setup", validation.Setup(suite));
        if (answer["State"] != "RUNNING")
            return answer;
        int ticks = 0;
        // Update runs at least once and at most 300 times; a suite that leaves RUNNING on its
        // third call ends with ticks at 3.
        do
            answer = validation.Update(suite);
        while (++ticks < 300 && answer["State"] == "RUNNING");
        Print(suite, $"Update (tick {ticks})", answer);
        // Verify and Cleanup run even when the suite was still RUNNING after 300 ticks.
        answer = Print(suite, "Verify", validation.Verify(suite));
        validation.Cleanup(suite);
        Console.WriteLine($"{suite} Cleanup: done");
        return answer;
    }

    private static IDictionary<string, string> Print(string suite, string step, IDictionary<string, string> answer)
    {
        Console.WriteLine($"{suite} {step}:");
        foreach (var (key, value) in answer)
            Console.WriteLine($"  {key}: {value}");
        return answer;
    }
}
