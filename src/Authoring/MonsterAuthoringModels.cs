/*
 * Immutable records carry monster authoring data: where a creature spawns, what it drops, its
 * route steps, and how many portrait and sound files a creature delete removed. Three of them
 * override ToString to produce one-line labels for display, and none share state.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringMonsterUsage(
    int SpawnId,
    int LocationId,
    string LocationName,
    string? AreaName,
    int GroupSize,
    string Behaviour,
    bool StartsHidden,
    bool HasOverrides)
{
    public override string ToString()
    {
        string place = LocationName + (AreaName is null ? string.Empty : " (" + AreaName + ")");
        // Pluralises on the count: GroupSize 1 gives "1 creature" and 3 gives "3 creatures"; 0
        // also takes the "s".
        string population = $"{GroupSize} creature{(GroupSize == 1 ? string.Empty : "s")}";
        List<string> keyTraits = new()
        {
            population,
            Behaviour
        };

        if (StartsHidden)
        {
            keyTraits.Add("hidden");
        }

        if (HasOverrides)
        {
            keyTraits.Add("customised");
        }

        // For example, LocationName Cave with no area, GroupSize 1, not hidden and not customised
        // gives "Cave · 1 creature · " followed by Behaviour.
        return place + " · " + string.Join(" · ", keyTraits);
    }
}

public sealed record AuthoringMonsterLoot(
    int Id,
    int MonsterSpawnPointId,
    int ItemDefinitionId,
    string ItemName,
    int Quantity,
    bool IsRandom,
    int DropWeight,
    int MinimumQuantity,
    int MaximumQuantity,
    string RarityLabel)
{
    public override string ToString()
    {
        // Fixed drops show only Quantity, leaving out the count when it is 1; random drops show
        // rarity, weight and the minimum–maximum range instead.
        if (!IsRandom)
        {
            return Quantity == 1
                ? $"ALWAYS · {ItemName}"
                : $"ALWAYS · {Quantity} × {ItemName}";
        }

        return $"RANDOM · {RarityLabel} · weight {DropWeight} · {MinimumQuantity}–{MaximumQuantity} × {ItemName}";
    }
}

public sealed record AuthoringMonsterRouteStep(int Id, int LocationId, string LocationName, int StepOrder)
{
    public override string ToString()
    {
        // StepOrder is shown one-based, so StepOrder 0 prints "1. " followed by the location name.
        return $"{StepOrder + 1}. {LocationName}";
    }
}

public sealed record CreatureDeleteResult(
    bool Deleted,
    int PortraitFilesDeleted,
    int SoundFilesDeleted);
