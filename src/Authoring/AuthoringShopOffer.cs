namespace Bratano.Core.Authoring;

/// <summary>A null ResourceDefinitionId means the adventure's default currency.</summary>
public sealed record AuthoringShopOffer(int Id, int NpcDefinitionId, int ItemDefinitionId, string ItemName, int Price, int Stock, int? ResourceDefinitionId, string ResourceName);
