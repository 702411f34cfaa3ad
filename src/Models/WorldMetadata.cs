/*
 * Holds per-world settings: title, description, author and welcome text, starting health, the cap
 * on attackers per round, base carrying capacity, the progress values awarded for attacking,
 * evading, resisting spells, deciphering and NPC lore, a format version, and colour schemes with
 * the active scheme's name. The Default constants seed these properties.
 */
namespace Bratano.Core.Models;

public class WorldMetadata
{
    /// <summary>
    /// PlayerState also uses this value for its default starting maximum and current health.
    /// </summary>
    public const int DefaultStartingHealth = 25;
    public const int DefaultMaximumAttackersPerRound = 3;
    public const int DefaultCarryingCapacity = 20;
    public const int DefaultPhysicalAttackProgress = 2;
    public const int DefaultEvadeProgress = 2;
    public const int DefaultSpellResistanceProgress = 2;
    public const int DefaultDecipherProgress = 12;
    public const int DefaultNpcLoreProgress = 8;

    public int Id { get; set; }
    public bool DeleteProtected { get; set; }
    public string Title { get; set; } = "Untitled Adventure";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public string WelcomeMessage { get; set; } = "";
    public int StartingHealth { get; set; } = DefaultStartingHealth;
    public int MaximumAttackersPerRound { get; set; } = DefaultMaximumAttackersPerRound;
    public int BaseCarryingCapacity { get; set; } = DefaultCarryingCapacity;
    public int PhysicalAttackProgress { get; set; } = DefaultPhysicalAttackProgress;
    public int EvadeProgress { get; set; } = DefaultEvadeProgress;
    public int SpellResistanceProgress { get; set; } = DefaultSpellResistanceProgress;
    public int DecipherProgress { get; set; } = DefaultDecipherProgress;
    public int NpcLoreProgress { get; set; } = DefaultNpcLoreProgress;
    public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Colour schemes are stored as a JSON string, defaulting to an empty array.
    /// </summary>
    public string ColourSchemesJson { get; set; } = "[]";
    public string ActiveColourSchemeName { get; set; } = "BRATANO Classic";
}
