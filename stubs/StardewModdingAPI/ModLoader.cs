// Stand-in for SMAPI's own part: it loads each Mods/<folder> mod, gives it a helper, a monitor and its manifest, and enters it.
using System.Reflection;
using System.Text.Json;

namespace StardewModdingAPI;

public static class ModLoader
{
    /// <summary>The host's language code; empty is the default language.</summary>
    public static string Locale { get; set; } = "";

    /// <summary>Loads every mod folder whose manifest.json names an EntryDll that exists, creating every mod before any enters.</summary>
    public static ModRegistry Load(string modsPath)
    {
        var mods = new Dictionary<string, LoadedMod>(StringComparer.OrdinalIgnoreCase);
        var monitor = new Monitor("SMAPI");
        // Only the top level of the folder is searched and mods enter in folder-name order, where
        // SMAPI also finds mods in subfolders and orders them by their dependencies.
        foreach (var folder in Directory.GetDirectories(modsPath).OrderBy(path => path, StringComparer.Ordinal))
        {
            var manifestPath = Path.Combine(folder, "manifest.json");
            var manifest = File.Exists(manifestPath) ? ModHelper.ReadJson<Manifest>(manifestPath) : null;
            if (manifest is null || !File.Exists(Path.Combine(folder, manifest.EntryDll)))
            {
                monitor.Log($"Skipped {Path.GetFileName(folder)}: no manifest.json naming an EntryDll that exists.", LogLevel.Info);
                continue;
            }
            var type = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll)).GetTypes()
                .Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type));
            var mod = (Mod)Activator.CreateInstance(type)!;
            mod.Helper = new ModHelper(folder, manifest.UniqueID, new ModRegistry(manifest.UniqueID, mods));
            mod.Monitor = new Monitor(manifest.Name);
            mod.ModManifest = manifest;
            // A later folder with the same UniqueID replaces the earlier one here, while SMAPI
            // refuses to load duplicate mods.
            mods[manifest.UniqueID] = new LoadedMod(manifest, mod);
        }
        foreach (var loaded in mods.Values)
        {
            loaded.Mod.Entry(loaded.Mod.Helper);
            monitor.Log($"Loaded {loaded.Manifest.Name} ({loaded.Manifest.UniqueID}).", LogLevel.Info);
        }
        return new ModRegistry("SMAPI", mods);
    }
}

/// <summary>A mod's helper for its folder: JSON config, data and content files, and its i18n translations.</summary>
public sealed class ModHelper : IModHelper, IDataHelper, IModContentHelper, ITranslationHelper
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public ModHelper(string directoryPath, string modID, IModRegistry modRegistry)
    {
        DirectoryPath = directoryPath;
        ModID = modID;
        ModRegistry = modRegistry;
    }

    public string DirectoryPath { get; }
    public string ModID { get; }
    public IModRegistry ModRegistry { get; }
    public IModContentHelper ModContent => this;
    public IDataHelper Data => this;
    public ITranslationHelper Translation => this;
    public string Locale => ModLoader.Locale;

    /// <summary>
    /// A missing config.json gives defaults without writing the file, unlike SMAPI, which writes
    /// the config back after reading it.
    /// </summary>
    public TConfig ReadConfig<TConfig>() where TConfig : class, new() => ReadJsonFile<TConfig>("config.json") ?? new TConfig();

    public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new() => WriteJsonFile("config.json", config);

    public TModel? ReadJsonFile<TModel>(string path) where TModel : class
    {
        path = Path.Combine(DirectoryPath, path);
        return File.Exists(path) ? ReadJson<TModel>(path) : null;
    }

    public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class
    {
        path = Path.Combine(DirectoryPath, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(data, Json));
    }

    public T Load<T>(string relativePath) where T : notnull => ReadJson<T>(Path.Combine(DirectoryPath, relativePath))!;

    /// <summary>
    /// Only the exact locale, then default, is tried here; SMAPI also falls back from a regional
    /// locale to its base language.
    /// </summary>
    public Translation Get(string key) => new(key, new[] { Locale, "default" }
        .Select(name => ReadJsonFile<Dictionary<string, string>>($"i18n/{name}.json"))
        .FirstOrDefault(texts => texts?.ContainsKey(key) == true)?[key]);

    internal static T? ReadJson<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
}

/// <summary>The loaded mods as one mod sees them.</summary>
public sealed class ModRegistry : IModRegistry
{
    private readonly IDictionary<string, LoadedMod> Mods;

    public ModRegistry(string modID, IDictionary<string, LoadedMod> mods)
    {
        ModID = modID;
        Mods = mods;
    }

    public string ModID { get; }

    public IModInfo? Get(string uniqueID) => Mods.TryGetValue(uniqueID, out var mod) ? mod : null;

    public bool IsLoaded(string uniqueID) => Mods.ContainsKey(uniqueID);

    /// <summary>
    /// Any API can be had here while mods are still entering, unlike SMAPI, which answers null
    /// before every mod is initialized.
    /// </summary>
    public object? GetApi(string uniqueID) => Mods.TryGetValue(uniqueID, out var mod) ? mod.Api.Value : null;

    public TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class
    {
        var api = GetApi(uniqueID);
        if (api is null or TInterface)
            return api as TInterface;
        var proxy = DispatchProxy.Create<TInterface, ApiProxy>();
        ((ApiProxy)(object)proxy).Target = api;
        return proxy;
    }
}

public sealed record LoadedMod(IManifest Manifest, Mod Mod) : IModInfo
{
    /// <summary>SMAPI asks a mod for its API once and keeps it.</summary>
    internal Lazy<object?> Api { get; } = new(Mod.GetApi);
}

/// <summary>Hands a mod's API out as the caller's own interface: each call goes to the API's public method of the same name and parameter types.</summary>
public class ApiProxy : DispatchProxy
{
    internal object Target = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        (Target.GetType().GetMethod(targetMethod!.Name, targetMethod.GetParameters().Select(parameter => parameter.ParameterType).ToArray())
            ?? throw new MissingMethodException(Target.GetType().FullName, targetMethod.Name)).Invoke(Target, args);
}

public sealed class Monitor : IMonitor
{
    private readonly string Name;

    public Monitor(string name) => Name = name;

    public void Log(string message, LogLevel level = LogLevel.Trace) => Console.WriteLine($"[{level} {Name}] {message}");
}

public sealed class Manifest : IManifest
{
    public string Name { get; set; } = "";
    public string UniqueID { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public string Version { get; set; } = "";
    public string MinimumApiVersion { get; set; } = "";
    public string EntryDll { get; set; } = "";
    ISemanticVersion IManifest.Version => new SemanticVersion(Version);
    ISemanticVersion IManifest.MinimumApiVersion => new SemanticVersion(MinimumApiVersion);
    public ISemanticVersion? MinimumGameVersion => null;
    public IManifestContentPackFor? ContentPackFor => null;
    public IManifestDependency[] Dependencies => Array.Empty<IManifestDependency>();
    public string[] UpdateKeys { get; set; } = Array.Empty<string>();
    public IDictionary<string, object?> ExtraFields { get; } = new Dictionary<string, object?>();
}

public sealed record SemanticVersion(string Text) : ISemanticVersion
{
    public override string ToString() => Text;
}
