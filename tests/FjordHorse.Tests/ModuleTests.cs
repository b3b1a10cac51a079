/*
 * Tests how FjordHorse hosts its modules: a module that fails to load is isolated, shared
 * assemblies resolve, and config, files, translations and the mod registry are scoped to each
 * module's folder and ID. Each test starts from a fresh Mods copy made by TestMods.Load, with any
 * edit applied before loading. It then reaches a hosted module's helper through TestMods.Module.
 * The tests share static state, such as ModLoader.Locale, so they must restore it.
 */
using System.Reflection;
using System.Reflection.Emit;
using StardewModdingAPI;
using Xunit;

namespace FjordHorse.Tests;

public class ModuleTests
{
    /// <summary>
    /// The default is true, so a false read back can only come from a config file.
    /// </summary>
    public sealed class FluteConfig
    {
        public bool RequireHorseFlute { get; set; } = true;
    }

    /// <summary>
    /// A shape for GetApi to map onto: a typed request for the flute API gives null, and the config
    /// menu's API gives pages keyed by ID.
    /// </summary>
    public interface IConfigMenuPages
    {
        Dictionary<string, IManifest> Pages { get; }
    }

    [Fact]
    public void AModuleThatCannotLoadIsAFailureWhileTheOtherLoads()
    {
        // Removing only HorseOverhaul's assembly lets the suite report a partial load instead of a
        // crash.
        var (_, registry) = TestMods.Load(mods => File.Delete(Path.Combine(mods, "FjordHorse/modules/HorseOverhaul/HorseOverhaul.dll")));
        var preflight = TestMods.Validation(registry).Preflight("qol.horse");
        Assert.Equal("FAILED", preflight["State"]);
        Assert.Equal("HorseFluteAnywhere", preflight["Loaded"]);
        // Each failure is reported as the module name, a colon and a space, then a reason.
        Assert.StartsWith("HorseOverhaul: ", preflight["Failures"]);
    }

    [Fact]
    public void AComponentAssemblyUnderModulesResolves()
    {
        TestMods.Load(mods =>
        {
            // Builds a real assembly on disk so that loading goes through file resolution.
            var component = new PersistedAssemblyBuilder(new AssemblyName("FjordHorseComponent"), typeof(object).Assembly);
            component.DefineDynamicModule("FjordHorseComponent").DefineType("Component", TypeAttributes.Public).CreateType();
            Directory.CreateDirectory(Path.Combine(mods, "FjordHorse/modules/Shared"));
            component.Save(Path.Combine(mods, "FjordHorse/modules/Shared/FjordHorseComponent.dll"));
        });
        // The assembly sits only under modules/Shared, so loading it by simple name depends on the
        // loaded mods resolving that folder.
        Assert.NotNull(Assembly.Load("FjordHorseComponent").GetType("Component"));
    }

    [Fact]
    public void ModuleConfigLivesUnderModulesAndTheStandaloneConfigMigratesOnce()
    {
        var (mods, registry) = TestMods.Load(mods =>
        {
            // The build's layout carries this marker; deleting it lets the one-time migration run
            // again.
            File.Delete(Path.Combine(mods, "FjordHorse/modules/HorseFluteAnywhere/.legacy-config-migrated"));
            Directory.CreateDirectory(Path.Combine(mods, "HorseFluteAnywhere"));
            // A standalone install whose UniqueID matches the module's, with a config that differs
            // from the default.
            File.WriteAllText(Path.Combine(mods, "HorseFluteAnywhere/manifest.json"), """{ "UniqueID": "Pathoschild.HorseFluteAnywhere" }""");
            File.WriteAllText(Path.Combine(mods, "HorseFluteAnywhere/config.json"), """{ "RequireHorseFlute": false }""");
            // A manifest with no UniqueID, which the migration scan must get past without failing
            // the load.
            Directory.CreateDirectory(Path.Combine(mods, "NoUniqueID"));
            File.WriteAllText(Path.Combine(mods, "NoUniqueID/manifest.json"), """{ "Name": "x" }""");
            File.WriteAllText(Path.Combine(mods, "NoUniqueID/config.json"), "{}");
        });
        var helper = TestMods.Module(registry, "HorseFluteAnywhere").Helper;
        var config = helper.ReadConfig<FluteConfig>();
        // False proves the standalone config was migrated, since FluteConfig defaults to true.
        Assert.False(config.RequireHorseFlute);

        config.RequireHorseFlute = true;
        helper.WriteConfig(config);
        Assert.Contains("\"RequireHorseFlute\": true", File.ReadAllText(Path.Combine(mods, "FjordHorse/modules/HorseFluteAnywhere/config.json")));
        // The standalone config still says false, so reading true after this reload shows the
        // migration did not run a second time.
        var reloaded = ModLoader.Load(mods);
        Assert.True(TestMods.Module(reloaded, "HorseFluteAnywhere").Helper.ReadConfig<FluteConfig>().RequireHorseFlute);
    }

    [Fact]
    public void ModuleFilesResolveUnderTheModuleFolder()
    {
        var (mods, registry) = TestMods.Load();
        var helper = TestMods.Module(registry, "HorseOverhaul").Helper;
        var root = Path.Combine(mods, "FjordHorse", "modules", "HorseOverhaul");
        // The helper's root is the module folder, not the FjordHorse folder.
        Assert.Equal(root, helper.DirectoryPath);

        helper.Data.WriteJsonFile("data/horse.json", new Dictionary<string, string> { ["name"] = "Fjord" });
        Assert.True(File.Exists(Path.Combine(root, "data/horse.json")));
        Assert.Equal("Fjord", helper.Data.ReadJsonFile<Dictionary<string, string>>("data/horse.json")!["name"]);
        // A leading slash still resolves inside the module folder.
        Assert.Equal("Fjord", helper.ModContent.Load<Dictionary<string, string>>("/data/horse.json")["name"]);
        // The module reports its own mod ID, not the host's.
        Assert.Equal("Goldenrevolver.HorseOverhaul", helper.ModContent.ModID);
    }

    [Fact]
    public void ModuleTranslationsFollowTheHostLocaleThenDefault()
    {
        var (_, registry) = TestMods.Load(mods =>
            File.WriteAllText(Path.Combine(mods, "FjordHorse/modules/HorseFluteAnywhere/i18n/fr.json"), """{ "summon": "Appeler le cheval" }"""));
        var translation = TestMods.Module(registry, "HorseFluteAnywhere").Helper.Translation;
        // Locale is static; the finally block resets it so later tests see the default locale.
        ModLoader.Locale = "fr";
        try
        {
            Assert.Equal("Appeler le cheval", translation.Get("summon").ToString());
            // The key is absent from fr.json, so this text comes from the default translation.
            Assert.Equal("Require horse flute", translation.Get("config.require-horse-flute.name").ToString());
            // A key absent from every locale gives a placeholder, not an exception.
            Assert.Equal("(no translation:missing)", translation.Get("missing").ToString());
        }
        finally
        {
            ModLoader.Locale = "";
        }
        Assert.Equal("Pathoschild.HorseFluteAnywhere", translation.ModID);
    }

    [Fact]
    public void ModuleRegistryAnswersHostedModulesAndWrapsTheConfigMenu()
    {
        var (_, registry) = TestMods.Load();
        // The module's registry answers for modules hosted alongside it as if they were separate
        // mods.
        var modules = TestMods.Module(registry, "HorseOverhaul").Helper.ModRegistry;
        Assert.Equal("Goldenrevolver.HorseOverhaul", modules.ModID);
        Assert.True(modules.IsLoaded("Pathoschild.HorseFluteAnywhere"));
        Assert.Equal("HorseFluteApi", modules.GetApi("Pathoschild.HorseFluteAnywhere")?.GetType().Name);
        // A typed request for an interface the API does not match gives null.
        Assert.Null(modules.GetApi<IConfigMenuPages>("Pathoschild.HorseFluteAnywhere"));
        // Mods outside the host are answered too.
        Assert.True(modules.IsLoaded("dortatro.QuantumFarm"));

        // Through the host's registry, the config menu shows one page per module, named after the
        // host.
        var pages = registry.GetApi<IConfigMenuPages>("spacechase0.GenericModConfigMenu")!.Pages;
        Assert.Equal("Fjord Horse — HorseFluteAnywhere", Assert.Single(pages).Value.Name);
        // The key is the host ID, then ".Module.", then the module name.
        Assert.Equal("garnovex.FjordHorse.Module.HorseFluteAnywhere", pages.Keys.Single());
    }
}
