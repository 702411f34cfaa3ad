/*
 * Creates the seventeen tables of a save database, which holds one playthrough's changing state:
 * the player, item, monster and character instances, door and puzzle progress, story flags, shop
 * purchases, balances, production orders and the slot's own details. No table declares a foreign
 * key. Rows point at world-database definitions, and at one another, through plain integer ids, as
 * when the engine looks up a DoorStates row by a world door's id. Up adds the tables and then
 * eleven indexes, ten of them unique. Down drops every table again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Bratano.Core.Data;

#nullable disable

namespace Bratano.Core.Migrations.Save
{
    /// <summary>
    /// Binds this step to SaveDbContext, so it belongs to save files rather than world databases.
    /// Once applied, its migration id is recorded in the file's migration history, and EF Core does
    /// not apply it to that file again.
    /// </summary>
    [DbContext(typeof(SaveDbContext))]
    [Migration("20260801000000_InitialSave")]
    public class InitialSave : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stores a door's current state, keyed by the world door's id. DoorId has no unique
            // index, so one row per door rests on the engine: TryOperateFeatureDoor reads the row
            // with SingleOrDefault and adds one, seeded from StartsLocked and StartsOpen, only
            // when none is found. IsOpen carries a database default of true for a row inserted
            // without that column.
            migrationBuilder.CreateTable(
                name: "DoorStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DoorId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsOpen = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every table here takes an autoincrement integer key; under SQLite that keeps
                    // a deleted row's id from being handed out again.
                    table.PrimaryKey("PK_DoorStates", x => x.Id);
                });

            // Holds one StateKey per dynamic layout definition. The unique index created below
            // allows at most one row per definition, so a layout has a single current state key.
            migrationBuilder.CreateTable(
                name: "DynamicLayoutStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DynamicLayoutDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    StateKey = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicLayoutStates", x => x.Id);
                });

            // Tracks a gathering node's remaining uses. DepletedAtTurn is nullable, so a node
            // without a recorded depletion carries no turn. The unique index below allows one row
            // per node.
            migrationBuilder.CreateTable(
                name: "GatheringNodeStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    GatheringNodeId = table.Column<int>(type: "INTEGER", nullable: false),
                    UsesRemaining = table.Column<int>(type: "INTEGER", nullable: false),
                    DepletedAtTurn = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GatheringNodeStates", x => x.Id);
                });

            // Every item in play, tied to its world definition by ItemDefinitionId and, when it
            // came from a placement, to that spawn point by SourceSpawnPointId. Its position is
            // spread over LocationId, ContainerInstanceId (another row of this table) and
            // IsInInventory. IsDiscovered defaults to true, so an item counts as found unless
            // stored otherwise. ApplyFeatureDiscoveries sets both IsDiscovered and WasRevealed to
            // true when a feature reveals it. TriggersDoorId, StartsHidden-like state,
            // SequenceLockId and IsSequenceReset match the trigger and sequence settings of the
            // authoring SpawnPoint.
            migrationBuilder.CreateTable(
                name: "ItemInstances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSpawnPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ContainerInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsInInventory = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsOpen = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    UsesRemaining = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLit = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsBroken = table.Column<bool>(type: "INTEGER", nullable: false),
                    TriggersDoorId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDiscovered = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    WasRevealed = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasShownPickupHint = table.Column<bool>(type: "INTEGER", nullable: false),
                    SequenceLockId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsSequenceReset = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemInstances", x => x.Id);
                });

            // A design is known when a row holds its DesignId. The unique index below keeps that
            // to one row per design, so learning a design twice adds nothing.
            migrationBuilder.CreateTable(
                name: "KnownDesigns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DesignId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KnownDesigns", x => x.Id);
                });

            // Uses the same presence-only pattern for location discoveries: a row with a
            // LocationDiscoveryId means that discovery has been made. The unique index allows it
            // at most once.
            migrationBuilder.CreateTable(
                name: "LocationDiscoveryStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationDiscoveryId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocationDiscoveryStates", x => x.Id);
                });

            // One row per spawned creature. SourceSpawnPointId is required here, unlike on items
            // and characters. SpawnOrdinal defaults to 1, and the pair of spawn point and ordinal
            // is unique, so a second instance from the same spawn point must take another ordinal.
            // IsActive defaults to true. DefeatedAtTurn and RespawnCount hold defeat and respawn
            // progress. ShieldRoundsRemaining and ShieldProtection match the player's own shield
            // columns.
            migrationBuilder.CreateTable(
                name: "MonsterInstances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSpawnPointId = table.Column<int>(type: "INTEGER", nullable: false),
                    SpawnOrdinal = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrentHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDefeated = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    HasRetreated = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastMonsterAttackId = table.Column<int>(type: "INTEGER", nullable: true),
                    DefeatedAtTurn = table.Column<int>(type: "INTEGER", nullable: true),
                    RespawnCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ShieldRoundsRemaining = table.Column<int>(type: "INTEGER", nullable: false),
                    ShieldProtection = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterInstances", x => x.Id);
                });

            // Spell timers for one creature: the cooldown and casting rounds of one spell on one
            // MonsterInstances row. The pair is unique, so each creature has at most one timer row
            // per spell.
            migrationBuilder.CreateTable(
                name: "MonsterSpellStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterInstanceId = table.Column<int>(type: "INTEGER", nullable: false),
                    MonsterSpellId = table.Column<int>(type: "INTEGER", nullable: false),
                    CooldownRemaining = table.Column<int>(type: "INTEGER", nullable: false),
                    IsCasting = table.Column<bool>(type: "INTEGER", nullable: false),
                    CastingRoundsRemaining = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterSpellStates", x => x.Id);
                });

            // A character in play, with its location. SourceSpawnPointId may be null, so a
            // character need not come from a placement. PendingFollowUpTopicId and
            // DialogueTurnCount hold how far a conversation has got.
            // PlayerStates.AddressedNpcInstanceId points at rows of this table.
            migrationBuilder.CreateTable(
                name: "NpcInstances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NpcDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSpawnPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    PendingFollowUpTopicId = table.Column<int>(type: "INTEGER", nullable: true),
                    DialogueTurnCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NpcInstances", x => x.Id);
                });

            // The player's amount of each resource. The unique index allows one row per resource
            // definition, so a second balance for the same resource is refused. Gold on
            // PlayerStates is a separate column.
            migrationBuilder.CreateTable(
                name: "PlayerResourceBalances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlayerResourceBalances", x => x.Id);
                });

            // The player's position, attributes with their progress counters, health, shield,
            // equipment, elapsed turns and ending. Each Equipped…ItemInstanceId is a nullable id
            // of an ItemInstances row, so a slot can hold nothing. AddressedNpcInstanceId likewise
            // names an NpcInstances row. EndingTitle and SavedWorldFingerprint are nullable text.
            migrationBuilder.CreateTable(
                name: "PlayerStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CurrentLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Strength = table.Column<int>(type: "INTEGER", nullable: false),
                    Agility = table.Column<int>(type: "INTEGER", nullable: false),
                    Intelligence = table.Column<int>(type: "INTEGER", nullable: false),
                    Resolve = table.Column<int>(type: "INTEGER", nullable: false),
                    StrengthProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    AgilityProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    IntelligenceProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    ResolveProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    ShieldRoundsRemaining = table.Column<int>(type: "INTEGER", nullable: false),
                    ShieldProtection = table.Column<int>(type: "INTEGER", nullable: false),
                    Gold = table.Column<int>(type: "INTEGER", nullable: false),
                    StartingMaximumHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrentHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    EquippedWeaponItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    EquippedHeadArmorItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    EquippedBodyArmorItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    EquippedHandsArmorItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    EquippedLegsArmorItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    EquippedFeetArmorItemInstanceId = table.Column<int>(type: "INTEGER", nullable: true),
                    ElapsedTurns = table.Column<int>(type: "INTEGER", nullable: false),
                    IsAdventureComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    EndingTitle = table.Column<string>(type: "TEXT", nullable: true),
                    SavedWorldFingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    AddressedNpcInstanceId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlayerStates", x => x.Id);
                });

            // Production of a design queued at a location. QuantityRequested, QuantityCompleted
            // and QuantityCollected are kept as separate counts. StartedAtUtc and
            // NextUnitCompletionUtc are nullable, while QueuedAtUtc is always set. DateTime values
            // go into TEXT columns because SQLite has no date type.
            migrationBuilder.CreateTable(
                name: "ProductionOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DesignId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    QuantityRequested = table.Column<int>(type: "INTEGER", nullable: false),
                    QuantityCompleted = table.Column<int>(type: "INTEGER", nullable: false),
                    QuantityCollected = table.Column<int>(type: "INTEGER", nullable: false),
                    QueuedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextUnitCompletionUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductionOrders", x => x.Id);
                });

            // Details of the slot itself, with the same fields as GameEngine.SaveSlotSummary
            // except SavePath. SaveId is made unique below, so two slot rows cannot share an id.
            migrationBuilder.CreateTable(
                name: "SaveSlotMetadata",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaveId = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    AdventureTitle = table.Column<string>(type: "TEXT", nullable: false),
                    WorldPath = table.Column<string>(type: "TEXT", nullable: false),
                    LocationName = table.Column<string>(type: "TEXT", nullable: false),
                    SavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaveSlotMetadata", x => x.Id);
                });

            // Steps entered so far on a sequence lock. StepOrder places each step, and
            // ItemDefinitionId records which item definition filled it.
            migrationBuilder.CreateTable(
                name: "SequenceProgressSteps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SequenceLockId = table.Column<int>(type: "INTEGER", nullable: false),
                    StepOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceProgressSteps", x => x.Id);
                });

            // A running count per shop offer. The unique index on ShopOfferId allows one row per
            // offer, so further purchases of the same offer go into Quantity rather than a new
            // row.
            migrationBuilder.CreateTable(
                name: "ShopPurchases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShopOfferId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShopPurchases", x => x.Id);
                });

            // A row marks a story event definition as executed. The unique index allows this only
            // once per definition.
            migrationBuilder.CreateTable(
                name: "StoryEventExecutions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StoryEventDefinitionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoryEventExecutions", x => x.Id);
                });

            // A flag is set when a row with its Key exists. For example, ApplyFeatureDiscoveries
            // adds one keyed by the revealed exit's DiscoveryFlag, which SaveExitDetails fills in
            // as exit-discovered-7 for a concealed exit 7 that has no flag of its own. Key has no
            // index here.
            migrationBuilder.CreateTable(
                name: "StoryFlags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoryFlags", x => x.Id);
                });

            // From here on, the unique indexes make the database refuse a second state row for the
            // same definition, node or design. A duplicate insert then fails when SaveChanges
            // runs, instead of being stored.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicLayoutStates_DynamicLayoutDefinitionId",
                table: "DynamicLayoutStates",
                column: "DynamicLayoutDefinitionId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GatheringNodeStates_GatheringNodeId",
                table: "GatheringNodeStates",
                column: "GatheringNodeId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_KnownDesigns_DesignId",
                table: "KnownDesigns",
                column: "DesignId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocationDiscoveryStates_LocationDiscoveryId",
                table: "LocationDiscoveryStates",
                column: "LocationDiscoveryId",
                unique: true);

            // Composite unique key: instances at ordinals 1 and 2 of spawn point 5 may coexist,
            // but two rows at ordinal 1 of spawn point 5 may not.
            migrationBuilder.CreateIndex(
                name: "IX_MonsterInstances_SourceSpawnPointId_SpawnOrdinal",
                table: "MonsterInstances",
                columns: new[] { "SourceSpawnPointId", "SpawnOrdinal" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MonsterSpellStates_MonsterInstanceId_MonsterSpellId",
                table: "MonsterSpellStates",
                columns: new[] { "MonsterInstanceId", "MonsterSpellId" },
                unique: true);

            // One balance row per resource definition.
            migrationBuilder.CreateIndex(
                name: "IX_PlayerResourceBalances_ResourceDefinitionId",
                table: "PlayerResourceBalances",
                column: "ResourceDefinitionId",
                unique: true);

            // The only non-unique index, since a location may queue several orders. It orders rows
            // by location, then by queue time.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionOrders_LocationId_QueuedAtUtc",
                table: "ProductionOrders",
                columns: new[] { "LocationId", "QueuedAtUtc" });

            // Two slot rows can never share a SaveId.
            migrationBuilder.CreateIndex(
                name: "IX_SaveSlotMetadata_SaveId",
                table: "SaveSlotMetadata",
                column: "SaveId",
                unique: true);

            // Keeps purchases to one row per offer.
            migrationBuilder.CreateIndex(
                name: "IX_ShopPurchases_ShopOfferId",
                table: "ShopPurchases",
                column: "ShopOfferId",
                unique: true);

            // Lets each story event execution be recorded only once.
            migrationBuilder.CreateIndex(
                name: "IX_StoryEventExecutions_StoryEventDefinitionId",
                table: "StoryEventExecutions",
                column: "StoryEventDefinitionId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops all seventeen tables, and their indexes with them. No table references another
            // by key, so the order of these drops has no effect.
            migrationBuilder.DropTable(
                name: "DoorStates");

            migrationBuilder.DropTable(
                name: "DynamicLayoutStates");

            migrationBuilder.DropTable(
                name: "GatheringNodeStates");

            migrationBuilder.DropTable(
                name: "ItemInstances");

            migrationBuilder.DropTable(
                name: "KnownDesigns");

            migrationBuilder.DropTable(
                name: "LocationDiscoveryStates");

            migrationBuilder.DropTable(
                name: "MonsterInstances");

            migrationBuilder.DropTable(
                name: "MonsterSpellStates");

            migrationBuilder.DropTable(
                name: "NpcInstances");

            migrationBuilder.DropTable(
                name: "PlayerResourceBalances");

            migrationBuilder.DropTable(
                name: "PlayerStates");

            migrationBuilder.DropTable(
                name: "ProductionOrders");

            migrationBuilder.DropTable(
                name: "SaveSlotMetadata");

            migrationBuilder.DropTable(
                name: "SequenceProgressSteps");

            migrationBuilder.DropTable(
                name: "ShopPurchases");

            migrationBuilder.DropTable(
                name: "StoryEventExecutions");

            migrationBuilder.DropTable(
                name: "StoryFlags");
        }
    }
}
