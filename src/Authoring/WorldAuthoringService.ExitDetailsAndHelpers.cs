using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>The exit's route name, when it has one, followed by its aliases.</summary>
    private static IEnumerable<string> GetRouteAliases(Exit exit) =>
        (string.IsNullOrWhiteSpace(exit.RouteName) ? [] : new[] { exit.RouteName.Trim() }).Concat(SplitAliases(exit.RouteAliases));

    /// <summary>True when the placement overrides any of its creature's own settings.</summary>
    private static bool HasOverrides(MonsterSpawnPoint spawn) =>
        spawn.MinimumAttackersPerRoundOverride is not null || spawn.MaximumAttackersPerRoundOverride is not null
        || spawn.NameOverride is not null || spawn.DescriptionOverride is not null || spawn.CombatRoleOverride is not null
        || spawn.BehaviourOverride is not null || spawn.MaxHealthOverride is not null || spawn.StrengthOverride is not null
        || spawn.AttackOverride is not null || spawn.DefenceOverride is not null || spawn.QuicknessOverride is not null
        || spawn.IntelligenceOverride is not null || spawn.ResolveOverride is not null || spawn.ChaseDistanceOverride is not null
        || spawn.StartsHostileOverride is not null || spawn.OpeningMessageOverride is not null || spawn.DefeatMessageOverride is not null
        || spawn.RewardAttributeOverride is not null || spawn.RewardAmountOverride is not null || spawn.GoldRewardOverride is not null
        || spawn.RewardResourceDefinitionIdOverride is not null;

    private static string LocationName(Dictionary<int, Location> locations, int locationId) =>
        locations.TryGetValue(locationId, out var location) ? location.Name : "Unknown location";

    private static string? AreaName(Dictionary<int, Location> locations, Dictionary<int, Area> areas, int locationId) =>
        locations.TryGetValue(locationId, out var location) && location.AreaId is int areaId
            && areas.TryGetValue(areaId, out var area) ? area.Name : null;

    /// <summary>
    /// Deletes the candidate files in this adventure's asset folder that are not in stillReferenced;
    /// returns how many files were deleted.
    /// </summary>
    private int DeleteUnreferencedAssets(AdventureAssetKind kind, IEnumerable<string> candidatePaths, HashSet<string> stillReferenced)
    {
        var root = AdventureAssetPaths.GetStorageRoot(_worldPath, kind);
        var deleted = 0;
        foreach (var candidate in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase).Where(path => !stillReferenced.Contains(path)))
        {
            var file = Path.Combine(root, AdventureAssetPaths.NormalizeRelativePath(candidate));
            if (!File.Exists(file)) continue;
            File.Delete(file);
            deleted++;
        }
        return deleted;
    }

    /// <summary>
    /// Trigger, hidden and sequence-puzzle settings: placement state that neither the merge key
    /// nor the quantity covers.
    /// </summary>
    private static bool HasAuthoredRuntimeState(SpawnPoint spawn) =>
        spawn.TriggersDoorId is not null || spawn.StartsHidden || spawn.SequenceLockId is not null || spawn.IsSequenceReset;

    /// <summary>
    /// Saves an exit's route wording, door and concealment. A concealed exit takes the given flag,
    /// else keeps its own, else gets exit-discovered-{Id}; with applyToReturn the return exit is
    /// concealed or revealed by the same flag.
    /// </summary>
    public void SaveExitDetails(int exitId, int? doorId, string routeName, string routeAliases, bool isNamedRoute,
        string closedDescription, string openDescription, bool concealed, string? discoveryFlag, bool applyToReturn)
    {
        using var db = CreateContext();
        var exit = db.Exits.Single(candidate => candidate.Id == exitId);
        exit.RouteName = routeName.Trim();
        exit.RouteAliases = routeAliases.Trim();
        exit.IsNamedRoute = isNamedRoute;
        exit.ClosedDescription = closedDescription.Trim();
        exit.OpenDescription = openDescription.Trim();
        exit.DoorId = ResolvePhysicalDoor(db, exit, doorId);
        exit.DiscoveryFlag = concealed
            ? NullIfBlank(discoveryFlag) ?? NullIfBlank(exit.DiscoveryFlag) ?? $"exit-discovered-{exit.Id}"
            : null;
        if (applyToReturn)
        {
            // The exit back that runs in the opposite direction is preferred when several lead back.
            var returnExit = db.Exits.Where(candidate => candidate.FromLocationId == exit.ToLocationId && candidate.ToLocationId == exit.FromLocationId)
                .AsEnumerable()
                .OrderByDescending(candidate => candidate.Direction == OppositeOf(exit.Direction))
                .ThenBy(candidate => candidate.Id)
                .FirstOrDefault();
            if (returnExit is not null) returnExit.DiscoveryFlag = exit.DiscoveryFlag;
        }
        db.SaveChanges();
    }
}
