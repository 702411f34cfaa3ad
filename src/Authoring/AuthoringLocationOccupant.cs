namespace Bratano.Core.Authoring;

/// <summary>Authoring occupant placed at a map location, with its kind, definition, placement and group size.</summary>
public sealed record AuthoringLocationOccupant(
    string Kind,
    string Name,
    int DefinitionId,
    int PlacementId,
    int GroupSize);
