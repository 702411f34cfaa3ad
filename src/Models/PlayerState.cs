/*
 * Holds one player's saved game state: location, four attributes with their progress counters,
 * shield, gold, health, equipped item instances per slot, turn count, ending and the NPC being
 * addressed. Maximum health is not stored but derived on each read from the starting maximum and
 * the current Strength and Resolve.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Bratano.Core.Models;

public class PlayerState
{
    public const int StartingAttributeValue = 1;
    public const int LegacyStartingMaximumHealth = 15;

    public int Id { get; set; }
    public int CurrentLocationId { get; set; }
    public int Strength { get; set; } = StartingAttributeValue;
    public int Agility { get; set; } = StartingAttributeValue;
    public int Intelligence { get; set; } = StartingAttributeValue;
    public int Resolve { get; set; } = StartingAttributeValue;
    public int StrengthProgress { get; set; }
    public int AgilityProgress { get; set; }
    public int IntelligenceProgress { get; set; }
    public int ResolveProgress { get; set; }
    public int ShieldRoundsRemaining { get; set; }
    public int ShieldProtection { get; set; }
    public int Gold { get; set; }
    [NotMapped]
    public int MaximumHealth => CalculateMaximumHealth(StartingMaximumHealth, Strength, Resolve);
    public int StartingMaximumHealth { get; set; } = WorldMetadata.DefaultStartingHealth;
    /// <summary>
    /// Each attribute point above 1 adds 2 health for Strength and 3 for Resolve, and the base is
    /// clamped to at least 1; e.g. base 25, Strength 3, Resolve 2 gives 25 + 4 + 3 = 32, while base
    /// 0 with both at 1 gives 1.
    /// </summary>
    public static int CalculateMaximumHealth(int startingMaximumHealth, int strength, int resolve) =>
        Math.Max(1, startingMaximumHealth) + Math.Max(0, strength - 1) * 2 + Math.Max(0, resolve - 1) * 3;
    /// <summary>
    /// With every attribute at StartingAttributeValue, this default equals the default
    /// MaximumHealth of 25, so a new player starts at full health.
    /// </summary>
    public int CurrentHealth { get; set; } = WorldMetadata.DefaultStartingHealth;
    /// <summary>
    /// Each equipment slot holds a nullable item instance id, null when nothing is referenced.
    /// </summary>
    public int? EquippedWeaponItemInstanceId { get; set; }
    public int? EquippedHeadArmorItemInstanceId { get; set; }
    public int? EquippedBodyArmorItemInstanceId { get; set; }
    public int? EquippedHandsArmorItemInstanceId { get; set; }
    public int? EquippedLegsArmorItemInstanceId { get; set; }
    public int? EquippedFeetArmorItemInstanceId { get; set; }
    public int ElapsedTurns { get; set; }
    public bool IsAdventureComplete { get; set; }
    public string? EndingTitle { get; set; }
    public string? SavedWorldFingerprint { get; set; }
    public int? AddressedNpcInstanceId { get; set; }
}
