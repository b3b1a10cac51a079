using System.Reflection;
using StardewModdingAPI;
using Xunit;

// The game and SMAPI's context are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FjordHorse.Tests;

/// <summary>FjordHorse loaded by the stand-in SMAPI from a copy of the Mods folder that the build lays out; the copy stays on disk while the tests run.</summary>
internal static class TestMods
{
    public static (string Folder, ModRegistry Registry) Load(Action<string>? arrange = null)
    {
        // A new folder on every call, so deletions and edits never reach the build output or
        // another test.
        var folder = Directory.CreateTempSubdirectory("FjordHorseMods").FullName;
        foreach (var file in Directory.GetFiles(Example.ModsPath, "*", SearchOption.AllDirectories))
        {
            // Keeps the same relative layout, which paths such as FjordHorse/modules depend on.
            var copy = Path.Combine(folder, Path.GetRelativePath(Example.ModsPath, file));
            // File.Copy does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Edits run after copying and before loading, so the loader sees them.
        arrange?.Invoke(folder);
        return (folder, ModLoader.Load(folder));
    }

    public static IValidationSuiteApi Validation(ModRegistry registry) => registry.GetApi<IValidationSuiteApi>("garnovex.FjordHorse")!;

    /// <summary>The module that FjordHorse hosts under that key.</summary>
    public static Mod Module(ModRegistry registry, string key)
    {
        var host = ((LoadedMod)registry.Get("garnovex.FjordHorse")!).Mod;
        // Reads the host's private Loaded field by reflection: a renamed field makes GetField give
        // null and this line throw, and an unknown key throws KeyNotFoundException.
        return ((IDictionary<string, Mod>)host.GetType().GetField("Loaded", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!)[key];
    }
}
