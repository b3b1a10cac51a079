/*
 * Hosts other mods' assemblies as modules of one mod. Entry hooks assembly resolution, then loads
 * each module DLL from modules/<Key>/, creates its Mod subclass, injects helper, monitor and
 * manifest by reflection, and calls its Entry. Successes go into Loaded and failure messages into
 * Failures, both keyed case-insensitively by module key. ResolveHostedModule lets module helpers
 * find a loaded module by its legacy ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using StardewModdingAPI;
using DalroVel.Shared;
using DalroVel.Modules;

namespace FjordHorse;

public sealed class ModEntry : Mod
{
    private static readonly ModuleDefinition[] Definitions =
    {
        new("HorseFluteAnywhere", "HorseFluteAnywhere.dll", "Pathoschild.HorseFluteAnywhere"),
        new("HorseOverhaul", "HorseOverhaul.dll", "Goldenrevolver.HorseOverhaul")
    };
    private readonly Dictionary<string, Mod> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> Failures = new(StringComparer.OrdinalIgnoreCase);

    public override void Entry(IModHelper helper)
    {
        // Subscribed before any module loads so that dependency DLLs shipped inside module folders
        // can be found. Resolving fires only when the default context cannot locate an assembly on
        // its own.
        AssemblyLoadContext.Default.Resolving += ResolveComponentAssembly;
        foreach (var definition in Definitions)
            Load(definition);
    }

    /// <summary>
    /// The API receives the same dictionary instances that Load fills.
    /// </summary>
    public override object GetApi() => new ValidationApi(Helper, Definitions, Loaded, Failures);

    private void Load(ModuleDefinition definition)
    {
        try
        {
            var path = Path.Combine(Helper.DirectoryPath, "modules", definition.Key, definition.Assembly);
            // GetTypes throws if a type cannot load, and Single throws when there are zero or
            // several concrete Mod types. Either way the catch records a failure for this module
            // only.
            var moduleType = PackageFiles.LoadAssembly(path).GetTypes()
                .Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type));
            var module = (Mod)Activator.CreateInstance(moduleType)!;
            var moduleHelper = ModuleHelperProxy.Create(Helper, definition.Key, definition.LegacyId, ModManifest, ResolveHostedModule);
            SetModProperty(module, nameof(Helper), moduleHelper);
            SetModProperty(module, nameof(Monitor), Monitor);
            // Uses the manifest of a registered mod with the legacy ID when one exists, and
            // otherwise falls back to the host's own manifest.
            SetModProperty(module, nameof(ModManifest), Helper.ModRegistry.Get(definition.LegacyId)?.Manifest ?? ModManifest);
            // The properties are set first because the module's Entry may read Helper, Monitor or
            // ModManifest. module.Helper is the proxy assigned above.
            module.Entry(module.Helper);
            Loaded[definition.Key] = module;
            Monitor.Log($"Loaded {definition.Key} as a FjordHorse module.", LogLevel.Trace);
        }
        catch (Exception ex)
        {
            // GetBaseException yields the innermost exception's message, for example the cause
            // wrapped in a TargetInvocationException.
            Failures[definition.Key] = ex.GetBaseException().Message;
            Monitor.Log($"Couldn't load FjordHorse module {definition.Key}: {ex}", LogLevel.Error);
        }
    }

    private Mod? ResolveHostedModule(string legacyId)
    {
        var definition = Definitions.FirstOrDefault(item => item.LegacyId.Equals(legacyId, StringComparison.OrdinalIgnoreCase));
        return definition is not null && Loaded.TryGetValue(definition.Key, out var module) ? module : null;
    }

    private Assembly? ResolveComponentAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        // Takes the first file named after the requested assembly anywhere under modules/.
        // Returning null lets resolution continue or fail normally.
        var component = PackageFiles.EnumerateFiles(Path.Combine(Helper.DirectoryPath, "modules"), name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
        return component is null ? null : PackageFiles.LoadAssembly(component);
    }

    private static void SetModProperty(Mod module, string name, object value) =>
        typeof(Mod).GetProperty(name)!.SetValue(module, value);
}
