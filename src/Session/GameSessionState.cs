namespace Bratano.Core.Session;
using System.Collections.Generic;
using Bratano.Core.Engine;

/// <summary>
/// Consumer-facing snapshot of the current game-session presentation state.
/// </summary>
/// <param name="LocationId">The current location ID.</param>
/// <param name="LocationName">The display name of the current location.</param>
/// <param name="LocationDescription">The location's long-form description text.</param>
/// <param name="ImagePath">The image asset path of the location.</param>
/// <param name="Ambience">The active ambience audio layer, or <see langword="null" /> if none.</param>
/// <param name="Music">The active music audio layer, or <see langword="null" /> if none.</param>
/// <param name="IsDark">Whether the current location is dark.</param>
/// <param name="CurrentHealth">The sudo's current health.</param>
/// <param name="MaximumHealth">The sudo's maximum health.</param>
/// <param name="Gold">The sudo's gold.</param>
/// <param name="Resources">The sudo's positive resource balances.</param>
/// <param name="Exits">The known direct exits available from the current location.</param>
/// <param name="Inventory">The sudo's inventory item names.</param>
/// <param name="Equipment">The sudo's worn equipment names.</param>
/// <param name="CarryingWeight">The sudo's current carried weight.</param>
/// <param name="CarryingCapacity">The sudo's current carry capacity.</param>
/// <param name="KnownDesigns">The sudo's learned designs.</param>
/// <param name="ProductionOrders">The sudo's queued or active design or resource production orders.</param>
/// <param name="Conversation">The active NPC conversation, or <see langword="null" /> when none.</param>
/// <param name="Encounter">The active creature encounter, or <see langword="null" /> when none.</param>
public sealed record GameViewState(
	int LocationId,
	string LocationName,
	string LocationDescription,
	string ImagePath,
	AudioLayerViewState? Ambience,
	AudioLayerViewState? Music,
	bool IsDark,
	int CurrentHealth,
	int MaximumHealth,
	int Gold,
	IReadOnlyList<GameEngine.ResourceBalanceView> Resources,
	IReadOnlyList<string> Exits,
	IReadOnlyList<string> Inventory,
	IReadOnlyList<string> Equipment,
	int CarryingWeight,
	int CarryingCapacity,
	IReadOnlyList<KnownDesignViewState> KnownDesigns,
	IReadOnlyList<ProductionOrderViewState> ProductionOrders,
	NpcConversationViewState? Conversation,
	CreatureEncounterViewState? Encounter);

/// <summary>
/// Consumer-facing snapshot of an audio layer that should be active.
/// </summary>
/// <param name="Path">The asset path that should be playing.</param>
/// <param name="Volume">The desired playback volume.</param>
/// <param name="Repeat">Whether playback should loop.</param>
public sealed record AudioLayerViewState(string Path, double Volume, bool Repeat);

/// <summary>
/// Consumer-facing snapshot of an NPC conversation.
/// </summary>
/// <param name="NpcInstanceId">The NPC instance ID.</param>
/// <param name="Name">The NPC's display name.</param>
/// <param name="PortraitPath">The NPC portrait asset path, or <see langword="null" /> when the portrait falls back to the current location image.</param>
public sealed record NpcConversationViewState(int NpcInstanceId, string Name, string? PortraitPath);
