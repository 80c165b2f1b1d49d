/*
 * Declares the calls another mod offers for multiplayer checks. Callers can describe one player's
 * homestead, the luck state or the wake policy, and the last two may return null. Callers can also
 * route, prepare, place, configure or check stable and cave fixtures for a player, and these
 * report success as a bool or return the stables obtained.
 */
using StardewValley.Buildings;

namespace ThorFjordValidation;

/// <summary>QuantumFarm's multiplayer fixtures and diagnostics for the Homesteads, paired stables and shared Luck state.</summary>
public interface IQuantumFarmMultiplayerApi
{
    IDictionary<string, string> DescribeOwnedHomestead(long playerId);
    IDictionary<string, string>? DescribeMultiplayerLuckState();
    IDictionary<string, string>? DescribeMorningWakePolicy();
    bool RoutePairedStableHorseForValidation(long ownerId, string locationName);
    bool PrepareOwnedCaveForMultiplayerValidation(long playerId);
    IReadOnlyList<Stable> EnsurePairedStableFixturesForValidation(long playerId);
    bool ConfigurePairedStablesForValidation(Stable first, Stable second, long playerId);
    bool ValidatePairedStableFixturePlacement(long playerId);
}
