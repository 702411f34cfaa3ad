/*
 * Immutable records carry display-ready data for known designs, production orders and creature
 * encounters; an encounter holds its member records.
 */
using System;
using System.Collections.Generic;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

/// <summary>
/// Record equality compares the list properties by reference, so two states whose lists hold the
/// same items are still unequal unless they share the same list.
/// </summary>
public sealed record KnownDesignViewState(
    string Name,
    string Output,
    IReadOnlyList<string> Components,
    string CurrencyCost,
    IReadOnlyList<string> RequiredCapabilities,
    int ProductionSeconds);

public sealed record ProductionOrderViewState(
    int Id,
    string DesignName,
    string LocationName,
    int QuantityRequested,
    int QuantityCompleted,
    int QuantityCollected,
    int OutputQuantity,
    string Status,
    TimeSpan? TimeRemaining);

/// <summary>
/// TotalActiveCount is stored apart from Members, so nothing here keeps it equal to Members.Count.
/// </summary>
public sealed record CreatureEncounterViewState(
    IReadOnlyList<CreatureEncounterMemberViewState> Members,
    int TotalActiveCount);

public sealed record CreatureEncounterMemberViewState(
    int MonsterInstanceId,
    int Ordinal,
    string Name,
    string Description,
    CreatureAttackPosition AttackPosition,
    string PortraitPath,
    int CurrentHealth,
    int MaximumHealth);
