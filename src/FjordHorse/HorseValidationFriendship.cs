/*
 * Stores, and later checks, a fixed friendship string "1000" in each stable's modData under the
 * key moduleId + "/friendship".
 */
using System.Collections.Generic;
using StardewValley.Buildings;

namespace FjordHorse;

internal static class HorseValidationFriendship
{
    internal static void Seed(IEnumerable<Stable> anchors, string moduleId)
    {
        foreach (var stable in anchors)
            stable.modData[moduleId + "/friendship"] = "1000";
    }

    /// <summary>
    /// Returns false for a null stable, a missing key or any other stored text. The comparison is
    /// textual, so "01000" does not count.
    /// </summary>
    internal static bool IsMaximum(Stable? stable, string moduleId) =>
        stable?.modData.TryGetValue(moduleId + "/friendship", out var value) == true && value == "1000";
}
