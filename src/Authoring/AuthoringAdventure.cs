/*
 * Groups an adventure's authored settings (texts, health, attacker and carrying limits, delete
 * protection and five progress values) into one immutable record.
 */
namespace Bratano.Core.Authoring;

/// <summary>
/// As a positional record, two instances compare equal when every listed value matches.
/// </summary>
public sealed record AuthoringAdventure(
    string Title, string Description, string Author, string WelcomeMessage,
    int    StartingHealth, int MaximumAttackersPerRound, int BaseCarryingCapacity,
    bool   DeleteProtected,
    int    PhysicalAttackProgress, int EvadeProgress,
    int    SpellResistanceProgress, int DecipherProgress, int NpcLoreProgress);
