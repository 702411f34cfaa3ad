using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Bratano.Core.Data;

#nullable disable

namespace Bratano.Core.Migrations.WorldBaseline
{
    [DbContext(typeof(WorldDbContext))]
    [Migration("20260801000000_AdventureSchemaBaseline")]
    public partial class AdventureSchemaBaseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the five item subtype tables and the two story event child tables in this
            // baseline declare foreign keys. All other id columns are plain integers: SQLite
            // checks nothing about them, and deletes never cascade into them. ParentAreaId is one
            // of these, so area nesting is not checked for cycles or dangling parents. The volume
            // defaults are 0.65 and 0.35 written out at full double precision. Both repeat flags
            // default to 1.
            migrationBuilder.CreateTable(
                name: "Areas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    AmbiencePath = table.Column<string>(type: "TEXT", nullable: true),
                    AmbienceVolume = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.65000000000000002),
                    AmbienceRepeat = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    MusicPath = table.Column<string>(type: "TEXT", nullable: true),
                    MusicVolume = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.34999999999999998),
                    MusicRepeat = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ParentAreaId = table.Column<int>(type: "INTEGER", nullable: true),
                    EditorX = table.Column<double>(type: "REAL", nullable: false),
                    EditorY = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Areas", x => x.Id);
                });

            // No foreign key and no unique index exist here, so the same container and item pair
            // can be stored more than once.
            migrationBuilder.CreateTable(
                name: "ContainerAllowedItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ContainerDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContainerAllowedItems", x => x.Id);
                });

            // StartsOpen has no default here, while Doors.StartsOpen defaults to true. A
            // definition row must state the flag; a door row that omits it starts open.
            migrationBuilder.CreateTable(
                name: "DoorDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayNoun = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredKeyItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartsOpen = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartsLocked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DoorDefinitions", x => x.Id);
                });

            // Doors carries its own copies of the name, key, noun and open or locked columns found
            // in DoorDefinitions, and nothing in the schema keeps the two in step.
            migrationBuilder.CreateTable(
                name: "Doors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DoorDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    RequiredKeyItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartsOpen = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    StartsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayNoun = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Doors", x => x.Id);
                });

            // InitialStateKey is required, but nothing ties it to any StateKey used in the exit
            // rules or location variants.
            migrationBuilder.CreateTable(
                name: "DynamicLayoutDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    InitialStateKey = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicLayoutDefinitions", x => x.Id);
                });

            // The unique index on this table covers ExitId and StateKey but not
            // DynamicLayoutDefinitionId. One exit therefore gets at most one rule per state key,
            // whichever layout it belongs to.
            migrationBuilder.CreateTable(
                name: "DynamicLayoutExitRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DynamicLayoutDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    StateKey = table.Column<string>(type: "TEXT", nullable: false),
                    ExitId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicLayoutExitRules", x => x.Id);
                });

            // Uniqueness is on LocationId and StateKey only. If two layouts both use a state key
            // named "open", only one of them can hold a variant for location 5 under that key.
            migrationBuilder.CreateTable(
                name: "DynamicLocationVariants",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DynamicLayoutDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    StateKey = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    ImagePath = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicLocationVariants", x => x.Id);
                });

            // The group sizes and SelectionWeight have no defaults, so each insert supplies them.
            // No check keeps MinimumGroupSize at or below MaximumGroupSize.
            migrationBuilder.CreateTable(
                name: "EncounterGeneratorCandidates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EncounterGeneratorId = table.Column<int>(type: "INTEGER", nullable: false),
                    MonsterSpawnPointId = table.Column<int>(type: "INTEGER", nullable: false),
                    MinimumGroupSize = table.Column<int>(type: "INTEGER", nullable: false),
                    MaximumGroupSize = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectionWeight = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EncounterGeneratorCandidates", x => x.Id);
                });

            // Every id here, including TriggerItemDefinitionId and TargetLocationId, is NOT NULL,
            // so a generator row always names a trigger item and a target location.
            migrationBuilder.CreateTable(
                name: "EncounterGenerators",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    TriggerItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivationText = table.Column<string>(type: "TEXT", nullable: false),
                    ActiveEncounterText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EncounterGenerators", x => x.Id);
                });

            // Each exit is one-directional, from FromLocationId to ToLocationId. DoorId and
            // DiscoveryFlag are the only nullable columns, and both descriptions are required
            // text.
            migrationBuilder.CreateTable(
                name: "Exits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FromLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    ToLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<string>(type: "TEXT", nullable: false),
                    RouteName = table.Column<string>(type: "TEXT", nullable: false),
                    RouteAliases = table.Column<string>(type: "TEXT", nullable: false),
                    IsNamedRoute = table.Column<bool>(type: "INTEGER", nullable: false),
                    DoorId = table.Column<int>(type: "INTEGER", nullable: true),
                    OpenDescription = table.Column<string>(type: "TEXT", nullable: false),
                    ClosedDescription = table.Column<string>(type: "TEXT", nullable: false),
                    DiscoveryFlag = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Exits", x => x.Id);
                });

            // Unlike the other tables, Id has no Sqlite:Autoincrement annotation. A new row gets
            // the highest current id plus one, so an id can come back: if item 10 is the highest
            // and is deleted, the next insert gets 10 again. The five subtype tables share this id
            // as their own key.
            migrationBuilder.CreateTable(
                name: "ItemDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    WeightUnits = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    GoldValue = table.Column<int>(type: "INTEGER", nullable: false),
                    InventoryCategory = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "General"),
                    CanBePickedUp = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ShowInRoomListing = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    RetainAfterGoldPickup = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    SellValue = table.Column<int>(type: "INTEGER", nullable: false),
                    SellResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    PressText = table.Column<string>(type: "TEXT", nullable: false),
                    ReadText = table.Column<string>(type: "TEXT", nullable: false),
                    PickupHint = table.Column<string>(type: "TEXT", nullable: false),
                    IsLightSource = table.Column<bool>(type: "INTEGER", nullable: false),
                    IgnitionText = table.Column<string>(type: "TEXT", nullable: false),
                    MissingIgnitionToolText = table.Column<string>(type: "TEXT", nullable: false),
                    RequiredIgnitionItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ToolCapabilities = table.Column<string>(type: "TEXT", nullable: false),
                    ProductionSlots = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    TeachesDesignId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemDefinitions", x => x.Id);
                });

            // No unique index covers ItemDefinitionId and StateKey together, so one item may hold
            // several texts for the same state key.
            migrationBuilder.CreateTable(
                name: "ItemStateDescriptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    StateKey = table.Column<string>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemStateDescriptions", x => x.Id);
                });

            // TriggerKey is unique across every location, not per location.
            // DynamicLayoutDefinitionId may be null while TargetStateKey is still required.
            migrationBuilder.CreateTable(
                name: "LocationArrivalTriggers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    DynamicLayoutDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    TriggerKey = table.Column<string>(type: "TEXT", nullable: false),
                    TargetStateKey = table.Column<string>(type: "TEXT", nullable: false),
                    DamageAmount = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivationText = table.Column<string>(type: "TEXT", nullable: false),
                    OncePerSave = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocationArrivalTriggers", x => x.Id);
                });

            // GoldReward and ProgressAmount have no defaults, so each insert supplies them. The
            // reward resource, the item and ProgressAttribute are all optional.
            migrationBuilder.CreateTable(
                name: "LocationDiscoveries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    GoldReward = table.Column<int>(type: "INTEGER", nullable: false),
                    RewardResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    HintText = table.Column<string>(type: "TEXT", nullable: false),
                    DiscoveryText = table.Column<string>(type: "TEXT", nullable: false),
                    AlreadyFoundText = table.Column<string>(type: "TEXT", nullable: false),
                    ProgressAttribute = table.Column<string>(type: "TEXT", nullable: true),
                    ProgressAmount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocationDiscoveries", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LocationExamineResponses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocationExamineResponses", x => x.Id);
                });

            // RevealVerbs falls back to "examine". The three reveal targets are independent
            // nullable ids, so a feature may name none, one or several of them.
            migrationBuilder.CreateTable(
                name: "LocationFeatures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Noun = table.Column<string>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    TakeText = table.Column<string>(type: "TEXT", nullable: false),
                    OtherActionText = table.Column<string>(type: "TEXT", nullable: false),
                    RevealVerbs = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "examine"),
                    RevealsItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    RevealsSpawnPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    RevealsExitId = table.Column<int>(type: "INTEGER", nullable: true),
                    RevealText = table.Column<string>(type: "TEXT", nullable: false),
                    RequiredToolItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    MissingToolText = table.Column<string>(type: "TEXT", nullable: false),
                    CompletedText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocationFeatures", x => x.Id);
                });

            // Locations is the principal of the cascading foreign key from CrossAreaMapPositions
            // added by the later migration, so deleting a location also deletes those positions.
            // CraftingCapabilities defaults to an empty string rather than null. ProductionSlots
            // defaults to 1 here and to 0 on ItemDefinitions. Nothing limits IsStartingLocation to
            // a single row.
            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    ImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    AmbiencePath = table.Column<string>(type: "TEXT", nullable: true),
                    AmbienceVolume = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.65000000000000002),
                    AmbienceRepeat = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    MusicPath = table.Column<string>(type: "TEXT", nullable: true),
                    MusicVolume = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.34999999999999998),
                    MusicRepeat = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    IsStartingLocation = table.Column<bool>(type: "INTEGER", nullable: false),
                    AreaId = table.Column<int>(type: "INTEGER", nullable: true),
                    EditorX = table.Column<double>(type: "REAL", nullable: false),
                    EditorY = table.Column<double>(type: "REAL", nullable: false),
                    IsDark = table.Column<bool>(type: "INTEGER", nullable: false),
                    CraftingCapabilities = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    ProductionSlots = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Locations", x => x.Id);
                });

            // DamageMultiplier is a REAL, while AccuracyModifier and SelectionWeight are integers.
            // None of the three has a default.
            migrationBuilder.CreateTable(
                name: "MonsterAttacks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    HitText = table.Column<string>(type: "TEXT", nullable: false),
                    MissText = table.Column<string>(type: "TEXT", nullable: false),
                    DamageMultiplier = table.Column<double>(type: "REAL", nullable: false),
                    SelectionWeight = table.Column<int>(type: "INTEGER", nullable: false),
                    SoundEffectPath = table.Column<string>(type: "TEXT", nullable: true),
                    AccuracyModifier = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterAttacks", x => x.Id);
                });

            // Strength, Quickness, Intelligence and Resolve default to 1. MaxHealth, Attack and
            // Defence have no default and must be given on every insert.
            migrationBuilder.CreateTable(
                name: "MonsterDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    EncounterPortraitPath = table.Column<string>(type: "TEXT", nullable: true),
                    AlternateEncounterPortraitPaths = table.Column<string>(type: "TEXT", nullable: false),
                    CombatRole = table.Column<string>(type: "TEXT", nullable: false),
                    Behaviour = table.Column<string>(type: "TEXT", nullable: false),
                    MaxHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    Strength = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    Attack = table.Column<int>(type: "INTEGER", nullable: false),
                    Defence = table.Column<int>(type: "INTEGER", nullable: false),
                    Quickness = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    Intelligence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    Resolve = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    ChaseDistance = table.Column<int>(type: "INTEGER", nullable: false),
                    StartsHostile = table.Column<bool>(type: "INTEGER", nullable: false),
                    OpeningMessage = table.Column<string>(type: "TEXT", nullable: true),
                    TalkOutcome = table.Column<string>(type: "TEXT", nullable: false),
                    TalkResponse = table.Column<string>(type: "TEXT", nullable: true),
                    DefeatMessage = table.Column<string>(type: "TEXT", nullable: true),
                    RewardAttribute = table.Column<string>(type: "TEXT", nullable: true),
                    RewardAmount = table.Column<int>(type: "INTEGER", nullable: false),
                    GoldReward = table.Column<int>(type: "INTEGER", nullable: false),
                    RewardResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterDefinitions", x => x.Id);
                });

            // StepOrder is not unique per spawn point, so two steps can share a position in the
            // order.
            migrationBuilder.CreateTable(
                name: "MonsterPatrolSteps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterSpawnPointId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    StepOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterPatrolSteps", x => x.Id);
                });

            // MonsterEncounterLoot, added later, cascades from this table: deleting a spawn point
            // drops its loot rows. RespawnMode falls back to "Never", GroupSize to 1 and
            // PlayerScalingPercent to 0. Every override column is nullable, including those whose
            // MonsterDefinitions counterpart is NOT NULL.
            migrationBuilder.CreateTable(
                name: "MonsterSpawnPoints",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartsHidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    GroupSize = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    MinimumAttackersPerRoundOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    MaximumAttackersPerRoundOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    IsGeneratedEncounter = table.Column<bool>(type: "INTEGER", nullable: false),
                    RespawnMode = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Never"),
                    RespawnDelayTurns = table.Column<int>(type: "INTEGER", nullable: false),
                    MaximumRespawns = table.Column<int>(type: "INTEGER", nullable: true),
                    RandomLootRolls = table.Column<int>(type: "INTEGER", nullable: false),
                    LootDeliveryLocationId = table.Column<int>(type: "INTEGER", nullable: true),
                    PlayerScalingPercent = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    PlayerScalingCap = table.Column<int>(type: "INTEGER", nullable: true),
                    LootItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    NameOverride = table.Column<string>(type: "TEXT", nullable: true),
                    DescriptionOverride = table.Column<string>(type: "TEXT", nullable: true),
                    CombatRoleOverride = table.Column<string>(type: "TEXT", nullable: true),
                    BehaviourOverride = table.Column<string>(type: "TEXT", nullable: true),
                    MaxHealthOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    StrengthOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    AttackOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    DefenceOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    QuicknessOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    IntelligenceOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    ResolveOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    ChaseDistanceOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    StartsHostileOverride = table.Column<bool>(type: "INTEGER", nullable: true),
                    OpeningMessageOverride = table.Column<string>(type: "TEXT", nullable: true),
                    DefeatMessageOverride = table.Column<string>(type: "TEXT", nullable: true),
                    RewardAttributeOverride = table.Column<string>(type: "TEXT", nullable: true),
                    RewardAmountOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    GoldRewardOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    RewardResourceDefinitionIdOverride = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterSpawnPoints", x => x.Id);
                });

            // CastingRounds, CooldownRounds, PowerModifier and SelectionWeight have no defaults.
            // CanBeInterrupted is stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "MonsterSpells",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SpellDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    CastingText = table.Column<string>(type: "TEXT", nullable: false),
                    CompletionText = table.Column<string>(type: "TEXT", nullable: false),
                    ResistedText = table.Column<string>(type: "TEXT", nullable: false),
                    InterruptedText = table.Column<string>(type: "TEXT", nullable: false),
                    CastingRounds = table.Column<int>(type: "INTEGER", nullable: false),
                    CooldownRounds = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerModifier = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectionWeight = table.Column<int>(type: "INTEGER", nullable: false),
                    CanBeInterrupted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterSpells", x => x.Id);
                });

            // DialoguePortraitPath is the only optional column. The greeting, default response and
            // farewell texts are required.
            migrationBuilder.CreateTable(
                name: "NpcDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    GreetingText = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultResponseText = table.Column<string>(type: "TEXT", nullable: false),
                    FarewellText = table.Column<string>(type: "TEXT", nullable: false),
                    DialoguePortraitPath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NpcDefinitions", x => x.Id);
                });

            // ParentTopicId points back into this same table without a foreign key, so topic trees
            // are not checked for loops or for parents that have been removed.
            migrationBuilder.CreateTable(
                name: "NpcDialogueTopics",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NpcDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentTopicId = table.Column<int>(type: "INTEGER", nullable: true),
                    Keyword = table.Column<string>(type: "TEXT", nullable: false),
                    ResponseText = table.Column<string>(type: "TEXT", nullable: false),
                    RequiresFlag = table.Column<string>(type: "TEXT", nullable: true),
                    SetsFlag = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NpcDialogueTopics", x => x.Id);
                });

            // All five text overrides and StoryFlagPrefix are nullable, while the matching
            // NpcDefinitions texts are NOT NULL.
            migrationBuilder.CreateTable(
                name: "NpcSpawnPoints",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NpcDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    NameOverride = table.Column<string>(type: "TEXT", nullable: true),
                    DescriptionOverride = table.Column<string>(type: "TEXT", nullable: true),
                    GreetingTextOverride = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultResponseTextOverride = table.Column<string>(type: "TEXT", nullable: true),
                    FarewellTextOverride = table.Column<string>(type: "TEXT", nullable: true),
                    StoryFlagPrefix = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NpcSpawnPoints", x => x.Id);
                });

            // Each combination names the door it acts on through DoorId. This column is required,
            // unlike the nullable DoorId on Exits.
            migrationBuilder.CreateTable(
                name: "SequenceLockCombinations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SequenceLockId = table.Column<int>(type: "INTEGER", nullable: false),
                    DoorId = table.Column<int>(type: "INTEGER", nullable: false),
                    SuccessMessage = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceLockCombinations", x => x.Id);
                });

            // StepOrder has no uniqueness within a combination, so two steps can claim the same
            // position.
            migrationBuilder.CreateTable(
                name: "SequenceLockCombinationSteps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SequenceLockCombinationId = table.Column<int>(type: "INTEGER", nullable: false),
                    StepOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceLockCombinationSteps", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SequenceLockDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceLockDefinitions", x => x.Id);
                });

            // Instances point at SequenceLockDefinitions only through a plain integer column, not
            // a foreign key.
            migrationBuilder.CreateTable(
                name: "SequenceLocks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SequenceLockDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceLocks", x => x.Id);
                });

            // The unique index on NpcDefinitionId and ItemDefinitionId lets an NPC offer an item
            // only once, so the same item cannot be listed for two different resources.
            migrationBuilder.CreateTable(
                name: "ShopOffers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NpcDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Price = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    Stock = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShopOffers", x => x.Id);
                });

            // StartsOpen defaults to true and MinimumTriggerWeight to 1.
            // InitialContainerSpawnPointId refers back into SpawnPoints without a foreign key.
            migrationBuilder.CreateTable(
                name: "SpawnPoints",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    PresenceDescription = table.Column<string>(type: "TEXT", nullable: false),
                    InitialContainerSpawnPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    ListSeparatelyInRoom = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartsOpen = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    StartsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartsBroken = table.Column<bool>(type: "INTEGER", nullable: false),
                    OpenNoun = table.Column<string>(type: "TEXT", nullable: false),
                    TriggersDoorId = table.Column<int>(type: "INTEGER", nullable: true),
                    MinimumTriggerWeight = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    TooLightText = table.Column<string>(type: "TEXT", nullable: false),
                    TriggerSatisfiedText = table.Column<string>(type: "TEXT", nullable: false),
                    TriggerReleasedText = table.Column<string>(type: "TEXT", nullable: false),
                    StartsHidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    SequenceLockId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsSequenceReset = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpawnPoints", x => x.Id);
                });

            // TargetMode falls back to "Single" and MaximumTargets to 1. DurationRounds and
            // BasePower have no default.
            migrationBuilder.CreateTable(
                name: "SpellDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    EffectType = table.Column<string>(type: "TEXT", nullable: false),
                    DamageType = table.Column<string>(type: "TEXT", nullable: false),
                    ResistanceAttribute = table.Column<string>(type: "TEXT", nullable: false),
                    BasePower = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetMode = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Single"),
                    MaximumTargets = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    DurationRounds = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayerCastText = table.Column<string>(type: "TEXT", nullable: false),
                    PlayerResistedText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpellDefinitions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SpellRechargeServices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NpcDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServiceText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpellRechargeServices", x => x.Id);
                });

            // TriggerEntityId is a required integer whose target table depends on TriggerType,
            // which is why no foreign key can be declared for it. OwnerAreaId is nullable and
            // indexed further down.
            migrationBuilder.CreateTable(
                name: "StoryEventDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    TriggerType = table.Column<string>(type: "TEXT", nullable: false),
                    TriggerEntityId = table.Column<int>(type: "INTEGER", nullable: false),
                    OncePerSave = table.Column<bool>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerAreaId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoryEventDefinitions", x => x.Id);
                });

            // These defaults fill rows that omit the columns: 3 attackers per round, carrying
            // capacity 20, progress values 2, 2, 2, 12 and 8. No constraint limits the table to a
            // single row.
            migrationBuilder.CreateTable(
                name: "WorldMetadata",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeleteProtected = table.Column<bool>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Author = table.Column<string>(type: "TEXT", nullable: false),
                    WelcomeMessage = table.Column<string>(type: "TEXT", nullable: false),
                    StartingHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    MaximumAttackersPerRound = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 3),
                    BaseCarryingCapacity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 20),
                    PhysicalAttackProgress = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 2),
                    EvadeProgress = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 2),
                    SpellResistanceProgress = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 2),
                    DecipherProgress = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 12),
                    NpcLoreProgress = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 8),
                    FormatVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ColourSchemesJson = table.Column<string>(type: "TEXT", nullable: false),
                    ActiveColourSchemeName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorldMetadata", x => x.Id);
                });

            // The five subtype tables use Id as both primary key and foreign key to
            // ItemDefinitions.Id, so each item has at most one row per subtype. The item row must
            // exist before its subtype row is inserted, and deleting the item deletes the subtype
            // rows. EquipmentSlot falls back to "Body".
            migrationBuilder.CreateTable(
                name: "ArmorDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Protection = table.Column<int>(type: "INTEGER", nullable: false),
                    EquipmentSlot = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Body"),
                    AgilityPenalty = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArmorDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ArmorDefinitions_ItemDefinitions_Id",
                        column: x => x.Id,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shared-key pattern as ArmorDefinitions. ContainerKind falls back to
            // "Container". RequiredKeyItemDefinitionId is an unchecked plain integer.
            migrationBuilder.CreateTable(
                name: "ContainerDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Capacity = table.Column<int>(type: "INTEGER", nullable: false),
                    ContainerKind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Container"),
                    CarryingCapacityBonus = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiredKeyItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContainerDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ContainerDefinitions_ItemDefinitions_Id",
                        column: x => x.Id,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shared-key pattern. SpellDefinitionId is a required plain integer, so deleting
            // a spell leaves scrolls that name it.
            migrationBuilder.CreateTable(
                name: "SpellScrollDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    SpellDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    MaximumCharges = table.Column<int>(type: "INTEGER", nullable: false),
                    RechargeCostPerCharge = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpellScrollDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SpellScrollDefinitions_ItemDefinitions_Id",
                        column: x => x.Id,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shared-key pattern. Uses has no default.
            migrationBuilder.CreateTable(
                name: "UsableItemDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    EffectDescription = table.Column<string>(type: "TEXT", nullable: false),
                    Uses = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsableItemDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UsableItemDefinitions_ItemDefinitions_Id",
                        column: x => x.Id,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shared-key pattern. AttacksPerRound and HandsRequired fall back to 1, while
            // Damage must always be supplied.
            migrationBuilder.CreateTable(
                name: "WeaponDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Damage = table.Column<int>(type: "INTEGER", nullable: false),
                    AttacksPerRound = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    HandsRequired = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    AttackVerbs = table.Column<string>(type: "TEXT", nullable: false),
                    HitTexts = table.Column<string>(type: "TEXT", nullable: false),
                    MissTexts = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WeaponDefinitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WeaponDefinitions_ItemDefinitions_Id",
                        column: x => x.Id,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Deleting a story event deletes its actions. ActionOrder is not unique per event, so
            // two actions can share a position.
            migrationBuilder.CreateTable(
                name: "StoryEventActions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StoryEventDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    TextValue = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: true),
                    NumberValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoryEventActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StoryEventActions_StoryEventDefinitions_StoryEventDefinitionId",
                        column: x => x.StoryEventDefinitionId,
                        principalTable: "StoryEventDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Deleting a story event deletes its conditions. Unlike actions, conditions have no
            // ordering column.
            migrationBuilder.CreateTable(
                name: "StoryEventConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StoryEventDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    TextValue = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: true),
                    NumberValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoryEventConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StoryEventConditions_StoryEventDefinitions_StoryEventDefinitionId",
                        column: x => x.StoryEventDefinitionId,
                        principalTable: "StoryEventDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every DefinitionKey index uses SQLite's binary collation, so keys that differ only
            // in letter case count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_DoorDefinitions_DefinitionKey",
                table: "DoorDefinitions",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DynamicLayoutDefinitions_DefinitionKey",
                table: "DynamicLayoutDefinitions",
                column: "DefinitionKey",
                unique: true);

            // The index leads with ExitId, which suits lookups by exit. A query by
            // DynamicLayoutDefinitionId alone cannot use it.
            migrationBuilder.CreateIndex(
                name: "IX_DynamicLayoutExitRules_ExitId_StateKey",
                table: "DynamicLayoutExitRules",
                columns: new[] { "ExitId", "StateKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DynamicLocationVariants_LocationId_StateKey",
                table: "DynamicLocationVariants",
                columns: new[] { "LocationId", "StateKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ItemDefinitions_DefinitionKey",
                table: "ItemDefinitions",
                column: "DefinitionKey",
                unique: true);

            // This makes TriggerKey global: two locations cannot reuse the same key.
            migrationBuilder.CreateIndex(
                name: "IX_LocationArrivalTriggers_TriggerKey",
                table: "LocationArrivalTriggers",
                column: "TriggerKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MonsterDefinitions_DefinitionKey",
                table: "MonsterDefinitions",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_NpcDefinitions_DefinitionKey",
                table: "NpcDefinitions",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SequenceLockDefinitions_DefinitionKey",
                table: "SequenceLockDefinitions",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ShopOffers_NpcDefinitionId_ItemDefinitionId",
                table: "ShopOffers",
                columns: new[] { "NpcDefinitionId", "ItemDefinitionId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SpellDefinitions_DefinitionKey",
                table: "SpellDefinitions",
                column: "DefinitionKey",
                unique: true);

            // Actions and conditions are each indexed on the event id for the cascade delete and
            // for per-event loading. Neither index is unique.
            migrationBuilder.CreateIndex(
                name: "IX_StoryEventActions_StoryEventDefinitionId",
                table: "StoryEventActions",
                column: "StoryEventDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_StoryEventConditions_StoryEventDefinitionId",
                table: "StoryEventConditions",
                column: "StoryEventDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_StoryEventDefinitions_DefinitionKey",
                table: "StoryEventDefinitions",
                column: "DefinitionKey",
                unique: true);

            // Not unique, so any number of story events may belong to one area, and rows with a
            // null OwnerAreaId are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_StoryEventDefinitions_OwnerAreaId",
                table: "StoryEventDefinitions",
                column: "OwnerAreaId");
        }
    }
}
