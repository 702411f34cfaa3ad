namespace Bratano.Core.Session;

/// <summary>Story event trigger type values the engine matches.</summary>
public static class StoryEventTriggerTypes
{
    public const string EnterLocation = "EnterLocation";
    public const string TakeObject = "TakeObject";
    public const string UseObject = "UseObject";
    public const string PressObject = "PressObject";
    public const string OpenContainer = "OpenContainer";
}
