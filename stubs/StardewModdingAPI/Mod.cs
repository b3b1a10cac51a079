// Stand-in for SMAPI (StardewModdingAPI): the SMAPI types that FjordHorse and the other mods name, with only the members they call.
using StardewValley;

namespace StardewModdingAPI;

public abstract class Mod
{
    public IModHelper Helper { get; internal set; } = null!;
    public IMonitor Monitor { get; internal set; } = null!;
    public IManifest ModManifest { get; internal set; } = null!;

    public abstract void Entry(IModHelper helper);

    public virtual object? GetApi() => null;
}

public interface IModLinked
{
    string ModID { get; }
}

public interface IModHelper
{
    string DirectoryPath { get; }
    IModContentHelper ModContent { get; }
    IDataHelper Data { get; }
    ITranslationHelper Translation { get; }
    IModRegistry ModRegistry { get; }
    TConfig ReadConfig<TConfig>() where TConfig : class, new();
    void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
}

public interface IModContentHelper : IModLinked
{
    T Load<T>(string relativePath) where T : notnull;
}

public interface IDataHelper
{
    TModel? ReadJsonFile<TModel>(string path) where TModel : class;
    void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class;
}

public interface ITranslationHelper : IModLinked
{
    string Locale { get; }
    Translation Get(string key);
}

/// <summary>A translation that reads as its text, or as SMAPI's "no translation" text when the key has none.</summary>
public sealed class Translation
{
    private readonly string Text;

    public Translation(string key, string? text) => Text = text ?? $"(no translation:{key})";

    public override string ToString() => Text;

    public static implicit operator string(Translation translation) => translation.Text;
}

public interface IModRegistry : IModLinked
{
    IModInfo? Get(string uniqueID);
    bool IsLoaded(string uniqueID);
    object? GetApi(string uniqueID);
    TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class;
}

public interface IModInfo
{
    IManifest Manifest { get; }
}

public interface IMonitor
{
    void Log(string message, LogLevel level = LogLevel.Trace);
}

public enum LogLevel
{
    Trace, Debug, Info, Warn, Error, Alert
}

public interface ISemanticVersion
{
}

public interface IManifestContentPackFor
{
}

public interface IManifestDependency
{
}

public interface IManifest
{
    string Name { get; }
    string UniqueID { get; }
    string Description { get; }
    string Author { get; }
    ISemanticVersion Version { get; }
    ISemanticVersion MinimumApiVersion { get; }
    ISemanticVersion? MinimumGameVersion { get; }
    string EntryDll { get; }
    IManifestContentPackFor? ContentPackFor { get; }
    IManifestDependency[] Dependencies { get; }
    string[] UpdateKeys { get; }
    IDictionary<string, object?> ExtraFields { get; }
}

/// <summary>The game's state as SMAPI reports it; whoever loads the save sets the flags.</summary>
public static class Context
{
    /// <summary>
    /// Anything may set these here; in SMAPI they are read-only to mods and SMAPI keeps them
    /// itself.
    /// </summary>
    public static bool IsWorldReady { get; set; }
    public static bool IsMainPlayer { get; set; }
    /// <summary>
    /// Menus are not looked at here, while SMAPI counts the player as free only with no menu open.
    /// </summary>
    public static bool IsPlayerFree => IsWorldReady && Game1.player.canMove && !Game1.player.UsingTool && Game1.player.freezePause <= 0;
}
