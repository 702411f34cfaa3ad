namespace Bratano.Core.Session;

public partial class GameSession
{
    /// <summary>What a command costs during combat.</summary>
    private enum CombatActionCost
    {
        Free,
        Setup,
        Turn
    }
}
