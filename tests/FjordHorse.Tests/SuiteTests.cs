/*
 * Runs the horse validation suite through the host's validation API. The suite is found with its
 * world dependency, preflight reports it ready, and a run on a loaded save passes every check.
 * Setup refuses to run when no world is loaded. The results are string dictionaries, so every
 * value, booleans and counts included, is compared as text.
 */
using StardewModdingAPI;
using Xunit;

namespace FjordHorse.Tests;

public class SuiteTests
{
    [Fact]
    public void TheHorseSuiteIsDiscoveredAndReady()
    {
        var validation = TestMods.Validation(TestMods.Load().Registry);
        Assert.Equal(new[] { "qol.horse" }, validation.GetTestSuiteIds());
        Assert.Equal(new[] { "world" }, validation.GetTestDependencies("qol.horse"));
        var preflight = validation.Preflight("qol.horse");
        // Loaded lists the module names joined by commas; an empty Failures means none failed.
        Assert.Equal(("READY", "HorseFluteAnywhere,HorseOverhaul", ""), (preflight["State"], preflight["Loaded"], preflight["Failures"]));
    }

    [Fact]
    public void TheHorseSuitePassesOnALoadedSave()
    {
        var validation = TestMods.Validation(TestMods.Load().Registry);
        Example.LoadSave();
        var verify = Example.RunSuite(validation, "qol.horse");
        Assert.Equal("PASSED", verify["State"]);
        // Checks report booleans as the strings "True" or "False".
        foreach (var check in new[] { "HorseArrived", "HorseFriendship", "StableSitesBesideOwnerHomesAndClear", "PairedStableProductionLinkConfigured",
            "PairedStableRoutedToMain", "PairedStableRoutedToHomestead", "StableHorseIdentitiesValid", "HorseFluteGranted", "ReturnScepterGranted" })
            Assert.Equal("True", verify[check]);
        // Exactly one horse is shared by the paired stables.
        Assert.Equal("1", verify["PairedStableSharedHorseCount"]);
        Assert.Equal("Homestead1", verify["HorseCurrentLocation"]);
    }

    [Fact]
    public void SetupFailsBeforeASaveIsLoaded()
    {
        var validation = TestMods.Validation(TestMods.Load().Registry);
        // Context is static; this makes the world look unloaded for setup.
        Context.IsWorldReady = false;
        var setup = validation.Setup("qol.horse");
        Assert.Equal("FAILED", setup["State"]);
        Assert.Equal("Horse gameplay validation requires the host to load a disposable save.", setup["Message"]);
    }
}
