/*
 * Immutable records for a production design, a capability and a capability usage, each overriding
 * ToString to give a short display label.
 */
namespace Bratano.Core.Authoring;

/// <summary>
/// The last three currency parameters have defaults, so a design with no currency price can leave
/// them out.
/// </summary>
public sealed record AuthoringDesign(
    int Id,
    string Name,
    string Aliases,
    string Description,
    int OutputItemDefinitionId,
    string OutputItemName,
    int OutputQuantity,
    int ProductionSeconds,
    string RequiredCapability,
    int? RequiredStationItemDefinitionId,
    bool StartsKnown,
    string CraftText,
    int DisplayOrder,
    int? CurrencyResourceDefinitionId = null,
    string CurrencyName = null,
    int CurrencyCost = 0)
{
    public override string ToString() => $"{Name} · {FormatDuration(ProductionSeconds)}";

    private static string FormatDuration(int seconds)
    {
        // Values under a minute show only seconds; otherwise whole minutes and the remaining
        // seconds, so 125 becomes "2m 5s" and 60 becomes "1m 0s".
        return seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m {seconds % 60}s";
    }
}

public sealed record AuthoringCapability(int Id, string Name)
{
    public override string ToString() => Name;
}

public sealed record AuthoringCapabilityUsage(string Kind, string Name)
{
    public override string ToString() => $"{Kind} · {Name}";
}
