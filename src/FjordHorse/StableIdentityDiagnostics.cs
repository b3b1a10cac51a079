/*
 * Finds horse IDs claimed by more than one stable. It excuses exactly one pattern: two stables,
 * one on the main farm and one on a marked homestead farm, both carrying pair markers for the same
 * horse and owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Netcode;
using StardewValley;
using StardewValley.Buildings;

namespace HorseOverhaul;

internal static class StableIdentityDiagnostics
{
    internal const string PairMarkerKey = "dortatro.QuantumFarm/PairedStable";
    internal const string PairOwnerKey = "dortatro.QuantumFarm/PairedStableOwner";
    private const string HomesteadOwnerKey = "dortatro.QuantumFarm/OwnerId";
    private const string HomesteadMarkerKey = "dortatro.QuantumFarm/IsHomestead";

    /// <summary>
    /// Each conflicting HorseId is returned once. Three stables sharing an ID always conflict,
    /// because IsOwnedPair requires exactly two.
    /// </summary>
    internal static IReadOnlyList<Guid> FindConflicts(IEnumerable<(Stable Stable, GameLocation Location)> anchors, Farm mainFarm) =>
        anchors.GroupBy(anchor => anchor.Stable.HorseId).Where(group => group.Count() > 1 && !IsOwnedPair(group.ToArray(), mainFarm)).Select(group => group.Key).ToArray();

    private static bool IsOwnedPair((Stable Stable, GameLocation Location)[] anchors, Farm mainFarm)
    {
        if (anchors.Length != 2 || anchors[0].Stable == anchors[1].Stable || anchors[0].Location == anchors[1].Location)
            return false;
        Guid horseId = anchors[0].Stable.HorseId;
        long ownerId = anchors[0].Stable.owner.Value;
        // An empty horse ID or an owner of 0 never qualifies. Both markers must parse and equal
        // the stable's own horse ID and owner.
        if (horseId == Guid.Empty || ownerId == 0 || anchors.Any(anchor => anchor.Stable.HorseId != horseId || anchor.Stable.owner.Value != ownerId ||
            !anchor.Stable.modData.TryGetValue(PairMarkerKey, out var marker) || !Guid.TryParse(marker, out var markerId) || markerId != horseId ||
            !anchor.Stable.modData.TryGetValue(PairOwnerKey, out var ownerMarker) || !long.TryParse(ownerMarker, out var markedOwnerId) || markedOwnerId != ownerId))
            return false;
        // Returns -1 when neither stable is on the main farm, which rejects the pair. Otherwise 1
        // - mainIndex picks the other of the two.
        int mainIndex = Array.FindIndex(anchors, anchor => anchor.Location == mainFarm);
        if (mainIndex < 0 || anchors[1 - mainIndex].Location is not Farm homestead ||
            !homestead.modData.TryGetValue(HomesteadMarkerKey, out var homesteadMarker) || homesteadMarker != "true" ||
            !homestead.modData.TryGetValue(HomesteadOwnerKey, out var homesteadOwner) || !long.TryParse(homesteadOwner, out var homesteadOwnerId) || homesteadOwnerId != ownerId)
            return false;
        // The homestead's name must be exactly Homestead1 through Homestead12, since Range(1, 12)
        // yields the values 1 to 12.
        return Enumerable.Range(1, 12).Any(index => homestead.NameOrUniqueName == $"Homestead{index}");
    }
}
