/*
 * Wraps an existing API object in a runtime DispatchProxy that implements a given interface. Every
 * call is forwarded to the inner object, but any manifest argument is first replaced by a
 * synthetic manifest built from the parent manifest and a module key. Wrap uses reflection to
 * close WrapTyped over the runtime interface type, because DispatchProxy.Create needs that type as
 * a generic argument. The proxy's Inner and Manifest fields must be set before any call goes
 * through it, and WrapTyped sets them right after creation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using StardewModdingAPI;
#pragma warning disable 618

namespace DalroVel.Modules;

public static class HostedModuleGmcmProxy
{
    public const string GenericModConfigMenuId = "spacechase0.GenericModConfigMenu";

    /// <summary>
    /// interfaceType must be an interface, since DispatchProxy only generates interface
    /// implementations. An exception thrown inside WrapTyped reaches the caller wrapped in a
    /// TargetInvocationException from this reflective Invoke.
    /// </summary>
    public static object Wrap(object api, Type interfaceType, IManifest parentManifest, string moduleKey) =>
        typeof(HostedModuleGmcmProxy).GetMethod(nameof(WrapTyped), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(interfaceType).Invoke(null, new object[] { api, parentManifest, moduleKey })!;

    private static object WrapTyped<TApi>(object api, IManifest parentManifest, string moduleKey) where TApi : class
    {
        var proxy = DispatchProxy.Create<TApi, GmcmApiDispatchProxy>();
        // The cast goes through object because the compiler treats TApi and GmcmApiDispatchProxy
        // as unrelated types. At runtime the generated proxy derives from GmcmApiDispatchProxy and
        // implements TApi.
        var concrete = (GmcmApiDispatchProxy)(object)proxy;
        concrete.Inner = api;
        concrete.Manifest = new HostedModuleConfigManifest(parentManifest, moduleKey);
        return proxy;
    }

    /// <summary>
    /// Example: parent Name "Pack", UniqueID "A.Pack" and key "Horse" give Name "Pack — Horse" and
    /// UniqueID "A.Pack.Module.Horse". Every other member reads through to the parent at the moment
    /// it is accessed.
    /// </summary>
    private sealed class HostedModuleConfigManifest : IManifest
    {
        private readonly IManifest Parent;

        public HostedModuleConfigManifest(IManifest parent, string moduleKey)
        {
            Parent = parent;
            Name = $"{parent.Name} — {moduleKey}";
            UniqueID = $"{parent.UniqueID}.Module.{moduleKey}";
        }

        public string Name { get; }
        public string UniqueID { get; }
        public string Description => Parent.Description;
        public string Author => Parent.Author;
        public ISemanticVersion Version => Parent.Version;
        public ISemanticVersion MinimumApiVersion => Parent.MinimumApiVersion;
        public ISemanticVersion? MinimumGameVersion => Parent.MinimumGameVersion;
        public string EntryDll => Parent.EntryDll;
        public IManifestContentPackFor? ContentPackFor => Parent.ContentPackFor;
        public IManifestDependency[] Dependencies => Parent.Dependencies;
        public string[] UpdateKeys => Parent.UpdateKeys;
        public IDictionary<string, object?> ExtraFields => Parent.ExtraFields;
    }

    public class GmcmApiDispatchProxy : DispatchProxy
    {
        internal object Inner = null!;
        internal IManifest Manifest = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod is null)
                throw new MissingMethodException();
            if (args is not null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Any argument whose runtime type implements IManifest is swapped, whatever
                    // its position. The inner API therefore records each module under its own
                    // derived ID rather than the shared parent ID. Null arguments never match and
                    // pass through unchanged.
                    if (args[i] is IManifest)
                        args[i] = Manifest;
                }
            }
            try
            {
                return targetMethod.Invoke(Inner, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrowing the inner exception keeps its original type and stack trace for
                // callers. The bare throw after it is never reached, but it lets the compiler see
                // that every path exits.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
