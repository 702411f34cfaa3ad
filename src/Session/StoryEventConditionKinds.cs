namespace Bratano.Core.Session;

/// <summary>Story event condition kinds the engine checks.</summary>
public static class StoryEventConditionKinds
{
    public const string FlagNotSet = "FlagNotSet";
    public const string NotCarryingItem = "NotCarryingItem";
    public const string HealthAtLeast = "HealthAtLeast";
    public const string GoldAtLeast = "GoldAtLeast";
}
