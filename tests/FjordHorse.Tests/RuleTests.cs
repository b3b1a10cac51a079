/*
 * Checks small gameplay rules outside a running save: inventory placement, which stables may share
 * a horse, seeded friendship and package file access. Each test builds its own stub objects, so
 * nothing depends on a loaded world.
 */
using DalroVel.Shared;
using HorseOverhaul;
using StardewValley;
using StardewValley.Buildings;
using Xunit;

namespace FjordHorse.Tests;

public class RuleTests
{
    [Fact]
    public void InventoryPlacementFallsBackToAFreeSlot()
    {
        // The only free slot is index 1.
        var slots = new List<string?> { "flute", null };
        // A delegate that returns null means the item was taken, so no fallback runs and the slots
        // stay as they were.
        Assert.Null(ValidationInventoryPlacement.AddWithManualFallback(slots, "scepter", item => null));
        Assert.Null(slots[1]);
        // When the item comes back, it goes into free slot 1, and null is returned.
        Assert.Null(ValidationInventoryPlacement.AddWithManualFallback(slots, "scepter", item => item));
        Assert.Equal("scepter", slots[1]);
        // No slot is free any more, so the item comes back to the caller.
        Assert.Equal("hat", ValidationInventoryPlacement.AddWithManualFallback(slots, "hat", item => item));
    }

    [Fact]
    public void OnlyAnOwnedHomesteadPairMayShareAHorse()
    {
        var horse = Guid.NewGuid();
        // Every anchor points at the same horse and owner 7; paired ones also carry the pair
        // marker and owner.
        Stable Anchor(bool paired)
        {
            var stable = new Stable(0, 0) { HorseId = horse, owner = { Value = 7 } };
            if (paired)
            {
                stable.modData[StableIdentityDiagnostics.PairMarkerKey] = horse.ToString();
                stable.modData[StableIdentityDiagnostics.PairOwnerKey] = "7";
            }
            return stable;
        }
        var main = new Farm("Farm", 10, 10);
        // Marked as a homestead owned by 7, matching the stables' owner.
        var homestead = new Farm("Homestead1", 10, 10) { modData = { ["dortatro.QuantumFarm/IsHomestead"] = "true", ["dortatro.QuantumFarm/OwnerId"] = "7" } };
        // Carries no homestead marks.
        var otherFarm = new Farm("Homestead2", 10, 10);

        Assert.Empty(StableIdentityDiagnostics.FindConflicts(new[] { (Anchor(true), (GameLocation)main), (Anchor(true), homestead) }, main));
        // With no pair markers, two stables on one horse are a conflict.
        Assert.Equal(new[] { horse }, StableIdentityDiagnostics.FindConflicts(new[] { (Anchor(false), (GameLocation)main), (Anchor(false), homestead) }, main));
        // The pair is marked, but the second farm is not an owned homestead, so it is still a
        // conflict.
        Assert.Equal(new[] { horse }, StableIdentityDiagnostics.FindConflicts(new[] { (Anchor(true), (GameLocation)main), (Anchor(true), otherFarm) }, main));
    }

    [Fact]
    public void SeededFriendshipReadsAsMaximum()
    {
        var pair = new[] { new Stable(0, 0), new Stable(5, 0) };
        // Friendship is written under the given mod ID.
        HorseValidationFriendship.Seed(pair, "Goldenrevolver.HorseOverhaul");
        Assert.All(pair, stable => Assert.True(HorseValidationFriendship.IsMaximum(stable, "Goldenrevolver.HorseOverhaul")));
        Assert.False(HorseValidationFriendship.IsMaximum(new Stable(9, 0), "Goldenrevolver.HorseOverhaul"));
        // Data written under one mod ID does not count under another.
        Assert.False(HorseValidationFriendship.IsMaximum(pair[0], "garnovex.FjordHorse"));
    }

    [Fact]
    public void PackageFilesFallBackToTheFileSystem()
    {
        // A plain folder, not an archive, so every call must fall back to the file system.
        var folder = Directory.CreateTempSubdirectory("FjordHorseFiles").FullName;
        var file = Path.Combine(folder, "lines.txt");
        File.WriteAllLines(file, new[] { "first", "second" });
        Assert.Equal(new[] { "first", "second" }, PackageFiles.ReadAllLines(file));
        // Returns full paths.
        Assert.Equal(new[] { file }, PackageFiles.GetFiles(folder, "*.txt"));
        Assert.False(PackageFiles.IsArchivePath(file));
    }
}
