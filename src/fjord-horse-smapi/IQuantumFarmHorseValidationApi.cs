/*
 * Gives FjordHorse's horse suite a typed view of QuantumFarm's paired-stable API; SMAPI's registry
 * hands it out, matching each method by name and parameter types.
 */
using System.Collections.Generic;
using StardewValley.Buildings;

namespace FjordHorse;

/// <summary>The paired-stable API of the QuantumFarm mod (dortatro.QuantumFarm), as the horse validation suite calls it.</summary>
public interface IQuantumFarmHorseValidationApi {
    IReadOnlyList<Stable> EnsurePairedStableFixturesForValidation(long ownerId);
    bool ConfigurePairedStablesForValidation(Stable stable, Stable pairedStable, long ownerId);
    bool RoutePairedStableHorseForValidation(long ownerId, string locationName);
    bool ValidatePairedStableFixturePlacement(long ownerId);
}
