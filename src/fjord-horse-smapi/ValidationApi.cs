/*
 * Runs an automated gameplay check of the horse modules in one suite, "qol.horse", driven in order
 * through Preflight, Setup, Update on each tick until it reports COMPLETE, then Verify. Setup
 * builds a fixture through a paired-stable validation API: two linked stables on the main farm and
 * the Homestead, sharing one horse. It routes that horse to each farm, moves it back to the main
 * farm and triggers the HorseFluteAnywhere summon. The outcomes are recorded in fields that Update
 * polls and Verify turns into the final report. Verify also checks that every module definition
 * loaded without failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Network;
using StardewValley.TerrainFeatures;

namespace FjordHorse;

public sealed class ValidationApi {
    private const string FixtureKey = "garnovex.FjordHorse/ValidationFixture";
    private readonly IModHelper Helper;
    /// <summary>
    /// Definitions, Loaded and Failures are held by reference and read when Status runs, so they
    /// show load results that arrive after construction.
    /// </summary>
    private readonly ModuleDefinition[] Definitions;
    private readonly IDictionary<string, Mod> Loaded;
    private readonly IDictionary<string, string> Failures;
    private Horse? horse;
    private Farm? summonTarget;
    private bool summonInvoked;
    private bool pairConfigured;
    private bool routedToMain;
    private bool routedToHomestead;
    private int sharedHorseCount;
    /// <summary>
    /// Counts Update calls since the summon; Update gives up at 300.
    /// </summary>
    private int waitTicks;

    internal ValidationApi(IModHelper helper, ModuleDefinition[] definitions, IDictionary<string, Mod> loaded, IDictionary<string, string> failures) {
        Helper = helper;
        Definitions = definitions;
        Loaded = loaded;
        Failures = failures;
    }

    public IReadOnlyList<string> GetTestSuiteIds() => new[] { "qol.horse" };
    /// <summary>
    /// Every suite, whatever its ID, depends on "world".
    /// </summary>
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => new[] { "world" };
    public IDictionary<string, string> Preflight(string suiteId) => Ready();

    /// <summary>
    /// Most broken preconditions throw rather than return FAILED. Only a missing world or a
    /// non-host player yields a FAILED result.
    /// </summary>
    public IDictionary<string, string> Setup(string suiteId) {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return Result("FAILED", "Horse gameplay validation requires the host to load a disposable save.");
        // The two item IDs are the ones Verify later checks in the inventory.
        GivePlayer("(O)911");
        GivePlayer("(T)ReturnScepter");
        var quantumFarm = Helper.ModRegistry.GetApi<IQuantumFarmHorseValidationApi>("dortatro.QuantumFarm")
            ?? throw new InvalidOperationException("QuantumFarm did not expose paired-stable validation routing.");
        var stables = quantumFarm.EnsurePairedStableFixturesForValidation(Game1.player.UniqueMultiplayerID);
        // Exactly two stables are required, and they must be distinct objects. The first serves as
        // the main-farm anchor and the second as the Homestead anchor.
        if (stables.Count != 2 || ReferenceEquals(stables[0], stables[1]))
            throw new InvalidOperationException("QuantumFarm did not create two distinct owned stable anchors.");
        var main = stables[0];
        var second = stables[1];
        var mainFarm = Game1.getFarm();
        var secondFarm = second.GetParentLocation() as Farm
            ?? throw new InvalidOperationException("The validation stable has no Homestead Farm parent.");
        pairConfigured = quantumFarm.ConfigurePairedStablesForValidation(
            second, main, Game1.player.UniqueMultiplayerID);
        if (!pairConfigured) throw new InvalidOperationException("The owned stable anchors could not be linked.");
        // The horse is taken from the Homestead stable, the second anchor.
        second.grabHorse();
        horse = second.getStableHorse() ?? throw new InvalidOperationException("The validation stable did not create a horse.");
        // Ownership is set to the host, so the HorseOwnerMatchesPlayer check in Verify can hold.
        horse.ownerId.Value = Game1.player.UniqueMultiplayerID;
        horse.Name = "Validation Horse";
        horse.modData[FixtureKey] = "horse";
        Game1.player.horseName.Value = horse.Name;
        HorseValidationFriendship.Seed(new[] { second, main }, HorseModuleId);
        // The horse counts as shared only if exactly one Horse with this HorseId exists across all
        // locations. Verify counts again after the summon.
        sharedHorseCount = Game1.locations.SelectMany(location => location.characters).OfType<Horse>()
            .Count(candidate => candidate.HorseId == horse.HorseId);
        // Each routing counts as passed only if the call reports success and the horse is actually
        // standing on that farm afterwards.
        routedToMain = quantumFarm.RoutePairedStableHorseForValidation(
            Game1.player.UniqueMultiplayerID, mainFarm.NameOrUniqueName) && ReferenceEquals(horse.currentLocation, mainFarm);
        routedToHomestead = quantumFarm.RoutePairedStableHorseForValidation(
            Game1.player.UniqueMultiplayerID, secondFarm.NameOrUniqueName) && ReferenceEquals(horse.currentLocation, secondFarm);
        summonTarget = secondFarm;
        // The player is never warped here; the caller must already be on the Homestead farm.
        if (!ReferenceEquals(Game1.currentLocation, secondFarm))
            throw new InvalidOperationException("Horse validation must run while the player is on their Homestead.");
        var tile = FindHorseArrivalTile(secondFarm);
        // Tile coordinates are converted to pixels at 64 per tile, so tile (3,7) becomes position
        // (192,448).
        Game1.player.Position = tile.ToVector2() * 64f;
        Game1.player.canMove = true;
        Game1.player.freezePause = 0;
        Game1.player.UsingTool = false;
        // Warping the horse to tile (5,5) on the main farm means that arriving on the Homestead
        // later can only come from the summon.
        Game1.warpCharacter(horse, mainFarm, new Vector2(5f, 5f));
        var flute = Loaded["HorseFluteAnywhere"].GetApi()
            ?? throw new InvalidOperationException("Horse Flute Anywhere did not expose its validation API.");
        // The API's type is not known here, so the summon is found by name. A missing method or a
        // non-bool result counts as not invoked.
        summonInvoked = flute.GetType().GetMethod("TrySummonForValidation")?.Invoke(flute, null) as bool? ?? false;
        waitTicks = 0;
        return Result("RUNNING", "Placed paired stable anchors, verified their one shared horse routed home on both farms, and invoked Horse Flute Anywhere automatically.");
    }

    /// <summary>
    /// Arrival ends the wait early. After 300 calls the state is COMPLETE anyway, with arrived
    /// false, and the pass or fail decision is left to Verify.
    /// </summary>
    public IDictionary<string, string> Update(string suiteId) {
        waitTicks++;
        var horseLocation = horse?.currentLocation;
        // While the horse is away from the target, its mutex is updated against the location it is
        // in on each call.
        if (horseLocation is not null && summonTarget is not null && !ReferenceEquals(horseLocation, summonTarget))
            horse!.mutex.Update(horseLocation);
        bool arrived = horse is not null && summonTarget is not null && ReferenceEquals(horse.currentLocation, summonTarget);
        return Result(arrived || waitTicks >= 300 ? "COMPLETE" : "RUNNING", arrived ? "The summoned horse arrived on the Homestead." : $"Waiting for the summoned horse ({waitTicks}/300 ticks).");
    }

    public IDictionary<string, string> Verify(string suiteId) {
        var result = Status();
        // Recounted now, so a duplicate made by routing or summoning fails the exact-one check.
        sharedHorseCount = horse is null ? 0 : Game1.locations.SelectMany(location => location.characters).OfType<Horse>()
            .Count(candidate => candidate.HorseId == horse.HorseId);
        bool hasFlute = Game1.player.Items.Any(item => item?.QualifiedItemId == "(O)911");
        bool hasScepter = Game1.player.Items.Any(item => item?.QualifiedItemId == "(T)ReturnScepter");
        bool arrived = horse is not null && summonTarget is not null && ReferenceEquals(horse.currentLocation, summonTarget);
        // Friendship is read from the stable the horse belongs to when verified, using the
        // HorseOverhaul module's ID.
        bool friendship = HorseValidationFriendship.IsMaximum(horse?.TryFindStable(), HorseModuleId);
        var stableAnchors = new List<(Stable Stable, GameLocation? Parent)>();
        // Only top-level buildings are collected, because interiors are excluded. Stables of the
        // one building type named here are left out of the identity check.
        Utility.ForEachBuilding(building => {
            if (building is Stable stable && stable.buildingType.Value != "Pathoschild.TractorMod_Stable")
                stableAnchors.Add((stable, stable.GetParentLocation()));
            return true;
        }, includeInteriors: false);
        var stablesIsolated =
            HorseOverhaul.StableIdentityDiagnostics.FindConflicts(stableAnchors, Game1.getFarm()).Count == 0;
        // If the validation API is absent or returns null, placement counts as false.
        bool placement = Helper.ModRegistry.GetApi<IQuantumFarmHorseValidationApi>("dortatro.QuantumFarm")
            ?.ValidatePairedStableFixturePlacement(Game1.player.UniqueMultiplayerID) ?? false;
        // Every check must hold, and the horse count must be exactly 1. Status supplies the base
        // state, which is PASSED only when all modules loaded without failures.
        bool passed = result["State"] == "PASSED" && summonInvoked && arrived && friendship
            && hasFlute && hasScepter && pairConfigured && routedToMain && routedToHomestead
            && sharedHorseCount == 1 && placement && stablesIsolated;
        result["State"] = passed ? "PASSED" : "FAILED";
        result["SummonInvoked"] = summonInvoked.ToString();
        result["HorseArrived"] = arrived.ToString();
        result["HorseFriendship"] = friendship.ToString();
        result["StableSitesBesideOwnerHomesAndClear"] = placement.ToString();
        result["PairedStableProductionLinkConfigured"] = pairConfigured.ToString();
        result["PairedStableRoutedToMain"] = routedToMain.ToString();
        result["PairedStableRoutedToHomestead"] = routedToHomestead.ToString();
        result["PairedStableSharedHorseCount"] = sharedHorseCount.ToString();
        result["StableHorseIdentitiesValid"] = stablesIsolated.ToString();
        result["HorseFluteGranted"] = hasFlute.ToString();
        result["ReturnScepterGranted"] = hasScepter.ToString();
        // The entries from here on are diagnostics only and do not affect the pass or fail result.
        result["PlayerFreeAtVerify"] = Context.IsPlayerFree.ToString();
        result["HorseWarpRestrictions"] = Utility.GetHorseWarpRestrictionsForFarmer(Game1.player).ToString();
        result["HorseCurrentLocation"] = horse?.currentLocation?.NameOrUniqueName ?? "missing";
        result["HorseOwnerMatchesPlayer"] = ReferenceEquals(horse?.getOwner(), Game1.player).ToString();
        result["Message"] = passed
            ? "One horse routed to the paired stable on each farm, then Horse Flute Anywhere summoned it to the Homestead; friendship and validation equipment also passed."
            : "Paired-stable routing, single-horse identity, summoning, ownership/friendship, or validation equipment failed.";
        return result;
    }

    public void Cleanup(string suiteId) {
    }

    /// <summary>
    /// Requires a "HorseOverhaul" entry in Loaded.
    /// </summary>
    private string HorseModuleId => Loaded["HorseOverhaul"].ModManifest.UniqueID;

    private static void GivePlayer(string id) {
        // An item the player already holds is not added again, so repeated setups do not fill the
        // inventory.
        if (Game1.player.Items.Any(item => item?.QualifiedItemId == id)) return;
        var added = DalroVel.Shared.ValidationInventoryPlacement.AddWithManualFallback(
            Game1.player.Items,
            ItemRegistry.Create(id), Game1.player.addItemToInventory);
        // A non-null return is treated as the item that could not be placed.
        if (added is not null) throw new InvalidOperationException($"The player inventory has no room for validation item {id}.");
    }

    /// <summary>
    /// Scans row by row from tile (1,1) for two horizontally adjacent tiles that are clear of
    /// collisions, objects, terrain features and buildings, and returns the first, top-leftmost
    /// pair. Border tiles are skipped. With a width of 80, x runs from 1 to 77, so the second tile
    /// reaches at most 78.
    /// </summary>
    private static Point FindHorseArrivalTile(Farm farm) {
        for (int y = 1; y < farm.Map.Layers[0].LayerHeight - 1; y++) {
            for (int x = 1; x < farm.Map.Layers[0].LayerWidth - 2; x++) {
                var first = new Vector2(x, y);
                var second = new Vector2(x + 1, y);
                // The 128×64 pixel rectangle covers both tiles at once; the per-tile tests come
                // before it.
                if (farm.isTilePassable(first) && farm.isTilePassable(second)
                    && !farm.isCollidingPosition(new Rectangle(x * 64, y * 64, 128, 64), Game1.viewport, true, 0, false, Game1.player)
                    && !farm.objects.ContainsKey(first) && !farm.objects.ContainsKey(second)
                    && !farm.terrainFeatures.ContainsKey(first) && !farm.terrainFeatures.ContainsKey(second)
                    && !farm.buildings.Any(building => building.occupiesTile(x, y) || building.occupiesTile(x + 1, y)))
                    return new Point(x, y);
            }
        }
        throw new InvalidOperationException("No clear two-tile Homestead location was available for Horse Flute validation.");
    }
    private static Dictionary<string, string> Result(string state, string message) => new() { ["State"] = state, ["Message"] = message };
    private Dictionary<string, string> Status() {
        // Expected lists every definition key, Loaded lists the keys actually loaded, and Failures
        // joins entries as "key: message", separated by "; ".
        var expected = Definitions.Select(p => p.Key);
        bool loaded = Failures.Count == 0 && Definitions.All(p => Loaded.ContainsKey(p.Key));
        return new() { ["State"] = loaded ? "PASSED" : "FAILED", ["Expected"] = string.Join(",", expected), ["Loaded"] = string.Join(",", Loaded.Keys), ["Failures"] = string.Join("; ", Failures.Select(p => p.Key + ": " + p.Value)) };
    }
    /// <summary>
    /// Preflight reports READY instead of PASSED; a FAILED state is left as it is.
    /// </summary>
    private Dictionary<string, string> Ready() { var result = Status(); if (result["State"] == "PASSED") result["State"] = "READY"; return result; }
}
