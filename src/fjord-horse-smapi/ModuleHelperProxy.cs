using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using StardewModdingAPI;
using DalroVel.Modules;
using DalroVel.Shared;

namespace FjordHorse;
internal class ModuleHelperProxy : DispatchProxy {
    private IModHelper Inner = default!;
    private string Key = default!;
    private string? Root;
    private IModContentHelper Content = default!;
    private IDataHelper Data = default!;
    private ITranslationHelper Translations = default!;
    private IModRegistry Registry = default!;

    /// <summary>
    /// Migration runs before the proxy exists, so the module's first ReadConfig already sees any
    /// copied config. Root is an absolute path, while the data and content proxies get the relative
    /// prefix "modules/&lt;key&gt;".
    /// </summary>
    public static IModHelper Create(IModHelper inner, string key, string legacyId, IManifest parentManifest, Func<string, Mod?> resolveModule) {
        MigrateLegacyConfig(inner, key, legacyId);
        var proxy = Create<IModHelper, ModuleHelperProxy>();
        var helper = (ModuleHelperProxy)proxy;
        helper.Inner = inner; helper.Key = key; helper.Root = Path.Combine(inner.DirectoryPath, "modules", key);
        helper.Content = ModuleContentProxy.Create(inner.ModContent, "modules/" + key, legacyId);
        helper.Data = ModuleDataProxy.Create(inner.Data, "modules/" + key);
        helper.Translations = new ModuleTranslationHelper(inner, key, legacyId);
        helper.Registry = ModuleRegistryProxy.Create(inner.ModRegistry, legacyId, parentManifest, key, resolveModule);
        return proxy;
    }

    /// <summary>
    /// Scans the sibling folders of the parent mod's folder for a mod whose manifest UniqueID
    /// matches legacyId, ignoring case. The marker file makes this a one-time scan: it is written
    /// even when nothing matched.
    /// </summary>
    private static void MigrateLegacyConfig(IModHelper helper, string key, string legacyId) {
        var root = Path.Combine(helper.DirectoryPath, "modules", key);
        var marker = Path.Combine(root, ".legacy-config-migrated");
        if (File.Exists(marker)) return;
        try {
            var modsRoot = Directory.GetParent(helper.DirectoryPath)?.FullName;
            // A null parent, such as a mod folder at a drive root, skips the scan but still writes
            // the marker.
            if (modsRoot is not null) foreach (var directory in Directory.EnumerateDirectories(modsRoot)) {
                // Skips the parent mod's own folder, so it can never match itself.
                if (string.Equals(directory, helper.DirectoryPath, StringComparison.OrdinalIgnoreCase)) continue;
                var manifestPath = Path.Combine(directory, "manifest.json");
                var configPath = Path.Combine(directory, "config.json");
                if (!File.Exists(manifestPath) || !File.Exists(configPath)) continue;
                string? uniqueID;
                try {
                    // Manifests may contain comments and trailing commas, so the parser is told to
                    // tolerate both.
                    using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    // If UniqueID is missing or is not a string, or the root is not an object, an
                    // InvalidOperationException is thrown here; the catch below skips that folder.
                    uniqueID = manifest.RootElement.EnumerateObject().FirstOrDefault(p => p.Name.Equals("UniqueID", StringComparison.OrdinalIgnoreCase)).Value.GetString();
                } catch (Exception ex) when (ex is JsonException or InvalidOperationException) { continue; }
                if (!string.Equals(uniqueID, legacyId, StringComparison.OrdinalIgnoreCase)) continue;
                // Only the first match is copied, and it replaces any config.json the module
                // folder already has.
                Directory.CreateDirectory(root); File.Copy(configPath, Path.Combine(root, "config.json"), overwrite: true); break;
            }
            // Any exception inside the try is swallowed before the marker is written, so a failed
            // scan runs again on the next load.
            Directory.CreateDirectory(root); File.WriteAllText(marker, "2.0\n");
        } catch { }
    }

    /// <summary>
    /// Getters are matched by their compiled accessor names, such as get_Data. Forwarded calls pass
    /// the caller's arguments to Inner as they are.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
        if (targetMethod is null) throw new MissingMethodException();
        return targetMethod.Name switch {
            "get_DirectoryPath" => Root,
            "get_ModContent" => Content,
            "get_Data" => Data,
            "get_Translation" => Translations,
            "get_ModRegistry" => Registry,
            "ReadConfig" => ReadConfig(targetMethod),
            "WriteConfig" => WriteConfig(targetMethod, args![0]),
            _ => targetMethod.Invoke(Inner, args)
        };
    }

    /// <summary>
    /// Reads "modules/&lt;key&gt;/config.json" through the unprefixed parent data helper, so the
    /// path is given in full. With key "Foo" it reads "modules/Foo/config.json". A null result, as
    /// when no file exists, becomes a new default instance of the requested config type.
    /// </summary>
    private object ReadConfig(MethodInfo method) {
        var configType = method.GetGenericArguments()[0];
        return typeof(IDataHelper).GetMethod(nameof(IDataHelper.ReadJsonFile))!.MakeGenericMethod(configType)
            .Invoke(Inner.Data, new object[] { "modules/" + Key + "/config.json" }) ?? Activator.CreateInstance(configType)!;
    }

    /// <summary>
    /// Closes WriteJsonFile over the same generic type the caller used, then returns null because
    /// WriteConfig returns nothing.
    /// </summary>
    private object? WriteConfig(MethodInfo method, object? value) {
        typeof(IDataHelper).GetMethod(nameof(IDataHelper.WriteJsonFile))!.MakeGenericMethod(method.GetGenericArguments()[0])
            .Invoke(Inner.Data, new[] { "modules/" + Key + "/config.json", value });
        return null;
    }
}

/// <summary>
/// Reads translations from the module's own i18n folder, not from the parent's translations; only
/// the locale comes from the parent.
/// </summary>
internal class ModuleTranslationHelper : ITranslationHelper {
    private readonly IModHelper Inner;
    private readonly string Root;
    public ModuleTranslationHelper(IModHelper inner, string key, string legacyId) {
        Inner = inner; ModID = legacyId; Root = Path.Combine(inner.DirectoryPath, "modules", key, "i18n");
    }
    public string ModID { get; }
    public string Locale => Inner.Translation.Locale;
    /// <summary>
    /// Tries "&lt;locale&gt;.json" first, then "default.json", and returns the first file that has
    /// the key. Every call re-reads and re-parses the files. A key found in neither file gives a
    /// Translation with null text.
    /// </summary>
    public Translation Get(string key) {
        foreach (var file in new[] { Locale, "default" }.Select(name => Path.Combine(Root, name + ".json")).Where(PackageFiles.FileExists))
            if (JsonSerializer.Deserialize<Dictionary<string, string>>(PackageFiles.ReadAllText(file))!.TryGetValue(key, out var text)) return new Translation(key, text);
        return new Translation(key, null);
    }
}

/// <summary>
/// Only ReadJsonFile and WriteJsonFile have their path prefixed; all other IDataHelper calls reach
/// the parent untouched.
/// </summary>
internal class ModuleDataProxy : DispatchProxy {
    private IDataHelper Inner = default!;
    private string Prefix = default!;
    public static IDataHelper Create(IDataHelper inner, string prefix) {
        IDataHelper proxy = Create<IDataHelper, ModuleDataProxy>(); var self = (ModuleDataProxy)proxy;
        // Trimming the trailing slash here, and the leading slashes from each path, keeps exactly
        // one separator: "modules/Foo/" plus "/data.json" gives "modules/Foo/data.json".
        self.Inner = inner; self.Prefix = prefix.TrimEnd('/'); return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
        if (targetMethod is null) throw new MissingMethodException();
        if (args is { Length: > 0 } && args[0] is string path && targetMethod.Name is nameof(IDataHelper.ReadJsonFile) or nameof(IDataHelper.WriteJsonFile))
            args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}

/// <summary>
/// Answers registry questions about sibling hosted modules directly, because those modules are not
/// registered with SMAPI themselves.
/// </summary>
internal class ModuleRegistryProxy : DispatchProxy {
    private IModRegistry Inner = default!;
    private Func<string, Mod?> Resolve = default!;
    private string Id = default!;
    private IManifest ParentManifest = default!;
    private string ModuleKey = default!;
    public static IModRegistry Create(IModRegistry inner, string id, IManifest parentManifest, string moduleKey, Func<string, Mod?> resolve) {
        IModRegistry proxy = Create<IModRegistry, ModuleRegistryProxy>(); var self = (ModuleRegistryProxy)proxy;
        self.Inner = inner; self.Id = id; self.ParentManifest = parentManifest; self.ModuleKey = moduleKey; self.Resolve = resolve; return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
        if (targetMethod is null) throw new MissingMethodException();
        if (targetMethod.Name == "get_ModID") return Id;
        // Resolve is asked about any call whose first argument is a string. An ID that resolves to
        // a hosted module short-circuits only IsLoaded and GetApi; other methods still fall
        // through to Inner.
        if (args is { Length: > 0 } && args[0] is string uniqueId && Resolve(uniqueId) is { } target) {
            if (targetMethod.Name == "IsLoaded") return true;
            if (targetMethod.Name == "GetApi") {
                var api = target.GetApi();
                if (!targetMethod.IsGenericMethod) return api;
                var argument = targetMethod.GetGenericArguments()[0];
                // No interface mapping is done for hosted modules: the generic GetApi returns the
                // module's API object only if it already implements the requested type, and null
                // otherwise.
                return api is not null && argument.IsInstanceOfType(api) ? api : null;
            }
        }
        var result = targetMethod.Invoke(Inner, args);
        // A typed API fetched for the ID in HostedModuleGmcmProxy.GenericModConfigMenuId is
        // wrapped with the parent manifest and the module key, so registrations made through it
        // are tied to this module.
        if (result is not null && targetMethod.Name == "GetApi" && targetMethod.IsGenericMethod
            && args is { Length: > 0 } && args[0] is string apiId
            && apiId.Equals(HostedModuleGmcmProxy.GenericModConfigMenuId, StringComparison.OrdinalIgnoreCase))
            return HostedModuleGmcmProxy.Wrap(result, targetMethod.GetGenericArguments()[0], ParentManifest, ModuleKey);
        return result;
    }
}

/// <summary>
/// Every method whose first argument is a string treats it as a path under the module folder:
/// Load("assets/a.png") becomes "modules/Foo/assets/a.png".
/// </summary>
internal class ModuleContentProxy : DispatchProxy {
    private IModContentHelper Inner = default!;
    private string Prefix = default!;
    private string Id = default!;
    public static IModContentHelper Create(IModContentHelper inner, string prefix, string id) {
        IModContentHelper proxy = Create<IModContentHelper, ModuleContentProxy>();
        var self = (ModuleContentProxy)proxy;
        self.Inner = inner; self.Prefix = prefix.TrimEnd('/'); self.Id = id; return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
        if (targetMethod is null) throw new MissingMethodException();
        if (targetMethod.Name == "get_ModID") return Id;
        if (args is { Length: > 0 } && args[0] is string path) args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}
