/*
 * String names for each action a story event can carry; every value equals its field name. The
 * tests write these same literals, such as ShowText, SetFlag and DamagePlayer, straight into
 * StoryEventAction.Kind, so a value changed here no longer matches worlds that store the old text.
 */
namespace Bratano.Core.Session;

/// <summary>Story event action kinds the engine carries out.</summary>
public static class StoryEventActionKinds
{
    public const string ShowText = "ShowText";
    public const string EndAdventure = "EndAdventure";
    public const string SetFlag = "SetFlag";
    public const string OpenDoor = "OpenDoor";
    public const string CloseDoor = "CloseDoor";
    public const string OpenContainer = "OpenContainer";
    public const string SummonNpc = "SummonNpc";
    public const string DismissNpc = "DismissNpc";
    /// <summary>
    /// EngineTests shows a DamagePlayer action with NumberValue 3 lowering the player's
    /// CurrentHealth by exactly 3.
    /// </summary>
    public const string DamagePlayer = "DamagePlayer";
    public const string AwardAttributeProgress = "AwardAttributeProgress";
    public const string AddGold = "AddGold";
    public const string AddResource = "AddResource";
    public const string RemoveResource = "RemoveResource";
    public const string GiveItem = "GiveItem";
    public const string MovePlayer = "MovePlayer";
    public const string StartEncounter = "StartEncounter";
}
