/*
 * Describes the game world's SQLite database to Entity Framework Core: which entity types it
 * holds, where the file lives, how the connection opens, and which keys, defaults and delete rules
 * the schema carries. A caller picks a file path and a read-only flag at construction. The first
 * time EF needs options, it calls OnConfiguring, which turns those two values into a connection
 * string; the first time it needs the model, it calls OnModelCreating. Each DbSet property hands
 * back the context's set for one entity type, so querying and saving go through the standard
 * DbContext machinery.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Models;

namespace Bratano.Core.Data
{
    public class WorldDbContext : DbContext
    {
        /// <summary>
        /// Null when no path was given; DatabasePath then substitutes the default from DbPaths.
        /// </summary>
        private readonly string _databasePath;
        /// <summary>
        /// Fixed for the life of the instance; it decides the URI form, the open mode and pooling
        /// in OnConfiguring.
        /// </summary>
        private readonly bool _readOnly;

        /// <summary>
        /// Leaves both fields at their defaults: a null path, so DatabasePath falls back to
        /// DbPaths.WorldDbPath, and read-write mode.
        /// </summary>
        public WorldDbContext()
        {
        }

        /// <summary>
        /// A null path behaves like the parameterless constructor's path, and a null readOnly
        /// counts as false, so only an explicit true opens the file read-only.
        /// </summary>
        public WorldDbContext(string? databasePath, bool? readOnly = null)
        {
            _databasePath = databasePath;
            _readOnly = readOnly ?? false;
        }

        public string DatabasePath
        {
            // Resolved on each read rather than stored, and possibly relative; OnConfiguring makes
            // it absolute before use.
            get { return _databasePath ?? DbPaths.WorldDbPath; }
        }

        public bool IsReadOnly
        {
            get { return _readOnly; }
        }

        /// <summary>
        /// Every DbSet property here wraps Set&lt;T&gt;() for its entity type. Because EF discovers
        /// public DbSet properties on the context, listing a type here also adds it to the model,
        /// even when no fluent configuration below mentions it.
        /// </summary>
        public DbSet<WorldMetadata> WorldMetadata
        {
            get { return Set<WorldMetadata>(); }
        }

        public DbSet<ResourceDefinition> ResourceDefinitions
        {
            get { return Set<ResourceDefinition>(); }
        }

        public DbSet<CapabilityDefinition> CapabilityDefinitions
        {
            get { return Set<CapabilityDefinition>(); }
        }

        public DbSet<Design> Designs
        {
            get { return Set<Design>(); }
        }

        public DbSet<DesignComponent> DesignComponents
        {
            get { return Set<DesignComponent>(); }
        }

        public DbSet<GatheringNode> GatheringNodes
        {
            get { return Set<GatheringNode>(); }
        }

        public DbSet<Area> Areas
        {
            get { return Set<Area>(); }
        }

        public DbSet<Location> Locations
        {
            get { return Set<Location>(); }
        }

        public DbSet<Exit> Exits
        {
            get { return Set<Exit>(); }
        }

        public DbSet<CrossAreaMapPosition> CrossAreaMapPositions
        {
            get { return Set<CrossAreaMapPosition>(); }
        }

        public DbSet<ItemDefinition> ItemDefinitions
        {
            get { return Set<ItemDefinition>(); }
        }

        public DbSet<WeaponDefinition> WeaponDefinitions
        {
            get { return Set<WeaponDefinition>(); }
        }

        public DbSet<ArmorDefinition> ArmorDefinitions
        {
            get { return Set<ArmorDefinition>(); }
        }

        public DbSet<UsableItemDefinition> UsableItemDefinitions
        {
            get { return Set<UsableItemDefinition>(); }
        }

        public DbSet<SpellScrollDefinition> SpellScrollDefinitions
        {
            get { return Set<SpellScrollDefinition>(); }
        }

        public DbSet<ContainerDefinition> ContainerDefinitions
        {
            get { return Set<ContainerDefinition>(); }
        }

        public DbSet<SpawnPoint> SpawnPoints
        {
            get { return Set<SpawnPoint>(); }
        }

        public DbSet<Door> Doors
        {
            get { return Set<Door>(); }
        }

        public DbSet<DoorDefinition> DoorDefinitions
        {
            get { return Set<DoorDefinition>(); }
        }

        public DbSet<ItemStateDescription> ItemStateDescriptions
        {
            get { return Set<ItemStateDescription>(); }
        }

        public DbSet<ContainerAllowedItem> ContainerAllowedItems
        {
            get { return Set<ContainerAllowedItem>(); }
        }

        public DbSet<LocationFeature> LocationFeatures
        {
            get { return Set<LocationFeature>(); }
        }

        public DbSet<LocationExamineResponse> LocationExamineResponses
        {
            get { return Set<LocationExamineResponse>(); }
        }

        public DbSet<SequenceLock> SequenceLocks
        {
            get { return Set<SequenceLock>(); }
        }

        public DbSet<SequenceLockDefinition> SequenceLockDefinitions
        {
            get { return Set<SequenceLockDefinition>(); }
        }

        public DbSet<SequenceLockCombination> SequenceLockCombinations
        {
            get { return Set<SequenceLockCombination>(); }
        }

        public DbSet<SequenceLockCombinationStep> SequenceLockCombinationSteps
        {
            get { return Set<SequenceLockCombinationStep>(); }
        }

        public DbSet<NpcDefinition> NpcDefinitions
        {
            get { return Set<NpcDefinition>(); }
        }

        public DbSet<NpcSpawnPoint> NpcSpawnPoints
        {
            get { return Set<NpcSpawnPoint>(); }
        }

        public DbSet<NpcDialogueTopic> NpcDialogueTopics
        {
            get { return Set<NpcDialogueTopic>(); }
        }

        public DbSet<MonsterDefinition> MonsterDefinitions
        {
            get { return Set<MonsterDefinition>(); }
        }

        public DbSet<MonsterSpawnPoint> MonsterSpawnPoints
        {
            get { return Set<MonsterSpawnPoint>(); }
        }

        /// <summary>
        /// Tables for types without an explicit ToTable take their names from these DbSet property
        /// names, so this one maps to a table named MonsterEncounterLoot, singular, and renaming a
        /// property renames the table the model expects.
        /// </summary>
        public DbSet<MonsterEncounterLoot> MonsterEncounterLoot
        {
            get { return Set<MonsterEncounterLoot>(); }
        }

        public DbSet<MonsterPatrolStep> MonsterPatrolSteps
        {
            get { return Set<MonsterPatrolStep>(); }
        }

        public DbSet<MonsterAttack> MonsterAttacks
        {
            get { return Set<MonsterAttack>(); }
        }

        public DbSet<SpellDefinition> SpellDefinitions
        {
            get { return Set<SpellDefinition>(); }
        }

        public DbSet<MonsterSpell> MonsterSpells
        {
            get { return Set<MonsterSpell>(); }
        }

        public DbSet<ShopOffer> ShopOffers
        {
            get { return Set<ShopOffer>(); }
        }

        public DbSet<DynamicLayoutDefinition> DynamicLayoutDefinitions
        {
            get { return Set<DynamicLayoutDefinition>(); }
        }

        public DbSet<DynamicLayoutExitRule> DynamicLayoutExitRules
        {
            get { return Set<DynamicLayoutExitRule>(); }
        }

        public DbSet<DynamicLocationVariant> DynamicLocationVariants
        {
            get { return Set<DynamicLocationVariant>(); }
        }

        public DbSet<LocationArrivalTrigger> LocationArrivalTriggers
        {
            get { return Set<LocationArrivalTrigger>(); }
        }

        public DbSet<LocationDiscovery> LocationDiscoveries
        {
            get { return Set<LocationDiscovery>(); }
        }

        public DbSet<EncounterGenerator> EncounterGenerators
        {
            get { return Set<EncounterGenerator>(); }
        }

        public DbSet<EncounterGeneratorCandidate> EncounterGeneratorCandidates
        {
            get { return Set<EncounterGeneratorCandidate>(); }
        }

        public DbSet<SpellRechargeService> SpellRechargeServices
        {
            get { return Set<SpellRechargeService>(); }
        }

        public DbSet<StoryEventDefinition> StoryEventDefinitions
        {
            get { return Set<StoryEventDefinition>(); }
        }

        public DbSet<StoryEventCondition> StoryEventConditions
        {
            get { return Set<StoryEventCondition>(); }
        }

        public DbSet<StoryEventAction> StoryEventActions
        {
            get { return Set<StoryEventAction>(); }
        }

        /// <summary>
        /// Runs when the context first needs its options; no constructor passes options in, so this
        /// is the one place the provider and connection are chosen.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // A relative path resolves against the process's current working directory, so the
            // same relative path can reach different files depending on where the program starts.
            var fullPath = Path.GetFullPath(DatabasePath);
            var dataSource = _readOnly
                ? new Uri(fullPath).AbsoluteUri + "?immutable=1"
                : fullPath;

            // ReadWriteCreate creates the file if it is missing, so a mistyped writable path
            // yields a new empty database rather than an error, while ReadOnly fails to open a
            // missing file. Pooling is off only in read-only mode, so closing such a connection
            // releases the file handle instead of keeping it in the pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dataSource,
                Mode = _readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = !_readOnly
            };

            options.UseSqlite(builder.ToString());
        }

        /// <summary>
        /// EF builds this model once per context type and caches it, so nothing here may depend on
        /// _databasePath or _readOnly. Calls are grouped by concern rather than by entity, and
        /// later calls on the same entity add to the earlier ones.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Fixes the base item table name explicitly; the subtype definitions further down are
            // named the same way, so each of these types maps to its own named table whatever the
            // conventions would pick.
            modelBuilder.Entity<ItemDefinition>().ToTable("ItemDefinitions");
            // ResourceDefinition needs both DefinitionKey and Name to be unique. A new row
            // repeating either one makes SaveChanges throw a DbUpdateException from the SQLite
            // constraint.
            modelBuilder.Entity<ResourceDefinition>().HasIndex(item => item.DefinitionKey).IsUnique();
            modelBuilder.Entity<ResourceDefinition>().HasIndex(item => item.Name).IsUnique();
            modelBuilder.Entity<CapabilityDefinition>().HasIndex(item => item.Name).IsUnique();
            modelBuilder.Entity<Design>().HasIndex(item => item.DefinitionKey).IsUnique();
            modelBuilder.Entity<GatheringNode>().HasIndex(item => item.DefinitionKey).IsUnique();
            // HasDefaultValue sets a database default, and EF leaves a column out of an INSERT
            // while the property still holds its CLR default, so the database value applies
            // instead. If ProductionSeconds is a non-nullable int, a new Design saved with 0 is
            // stored with 15; every default below follows the same rule.
            modelBuilder.Entity<Design>().Property(item => item.OutputQuantity).HasDefaultValue(1);
            modelBuilder.Entity<Design>().Property(item => item.ProductionSeconds).HasDefaultValue(15);
            modelBuilder.Entity<Design>().Property(item => item.CurrencyCost).HasDefaultValue(0);
            // Location crafting capabilities default to an empty string rather than null.
            modelBuilder.Entity<Location>().Property(item => item.CraftingCapabilities).HasDefaultValue(string.Empty);
            modelBuilder.Entity<Location>().Property(item => item.ProductionSlots).HasDefaultValue(1);
            modelBuilder.Entity<ItemDefinition>().Property(item => item.ProductionSlots).HasDefaultValue(0);
            modelBuilder.Entity<DesignComponent>().Property(item => item.Quantity).HasDefaultValue(1);
            modelBuilder.Entity<GatheringNode>().Property(item => item.YieldQuantity).HasDefaultValue(1);
            modelBuilder.Entity<GatheringNode>().Property(item => item.TurnsRequired).HasDefaultValue(1);
            modelBuilder.Entity<GatheringNode>().Property(item => item.MaximumUses).HasDefaultValue(1);
            modelBuilder.Entity<ResourceDefinition>().Property(item => item.Category).HasDefaultValue("Currency");
            modelBuilder.Entity<ResourceDefinition>().Property(item => item.UnitsPerParent).HasDefaultValue(1);
            modelBuilder.Entity<SpawnPoint>().Property(item => item.Quantity).HasDefaultValue(1);
            // One map position per pair of map area and external location; the pair must be
            // unique, not either column alone.
            modelBuilder.Entity<CrossAreaMapPosition>().HasIndex(item => new { item.MapAreaId, item.ExternalLocationId }).IsUnique();
            // This relationship has no navigation on either side. Deleting the Location named by
            // ExternalLocationId also deletes every map position pointing at it.
            modelBuilder.Entity<CrossAreaMapPosition>().HasOne<Location>().WithMany().HasForeignKey(item => item.ExternalLocationId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<StoryEventDefinition>().HasIndex(item => item.DefinitionKey).IsUnique();
            // A plain, non-unique index, so looking up story events by owning area avoids a full
            // scan while many events can share one area.
            modelBuilder.Entity<StoryEventDefinition>().HasIndex(item => item.OwnerAreaId);
            // Conditions and actions belong to their story event through StoryEventDefinitionId,
            // and deleting the event deletes them through these cascades.
            modelBuilder.Entity<StoryEventDefinition>().HasMany(item => item.Conditions).WithOne(item => item.StoryEventDefinition).HasForeignKey(item => item.StoryEventDefinitionId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<StoryEventDefinition>().HasMany(item => item.Actions).WithOne(item => item.StoryEventDefinition).HasForeignKey(item => item.StoryEventDefinitionId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<WeaponDefinition>().ToTable("WeaponDefinitions");
            modelBuilder.Entity<ArmorDefinition>().ToTable("ArmorDefinitions");
            modelBuilder.Entity<UsableItemDefinition>().ToTable("UsableItemDefinitions");
            modelBuilder.Entity<SpellScrollDefinition>().ToTable("SpellScrollDefinitions");
            modelBuilder.Entity<ContainerDefinition>().ToTable("ContainerDefinitions");
            modelBuilder.Entity<ItemDefinition>().Property(item => item.CanBePickedUp).HasDefaultValue(true);
            modelBuilder.Entity<ItemDefinition>().Property(item => item.ShowInRoomListing).HasDefaultValue(true);
            modelBuilder.Entity<ItemDefinition>().Property(item => item.WeightUnits).HasDefaultValue(1);
            modelBuilder.Entity<ItemDefinition>().Property(item => item.InventoryCategory).HasDefaultValue("General");
            modelBuilder.Entity<WeaponDefinition>().Property(item => item.AttacksPerRound).HasDefaultValue(1);
            modelBuilder.Entity<WeaponDefinition>().Property(item => item.HandsRequired).HasDefaultValue(1);
            modelBuilder.Entity<ArmorDefinition>().Property(item => item.EquipmentSlot).HasDefaultValue("Body");
            modelBuilder.Entity<ContainerDefinition>().Property(item => item.ContainerKind).HasDefaultValue("Container");
            modelBuilder.Entity<SpawnPoint>().Property(spawn => spawn.StartsOpen).HasDefaultValue(true);
            modelBuilder.Entity<SpawnPoint>().Property(spawn => spawn.MinimumTriggerWeight).HasDefaultValue(1);
            // Location and Area share the same defaults of 0.65 for ambience volume and 0.35 for
            // music volume, stored as doubles; changing one set without the other gives the two
            // tables different defaults.
            modelBuilder.Entity<Location>().Property(location => location.AmbienceVolume).HasDefaultValue(0.65);
            modelBuilder.Entity<Location>().Property(location => location.AmbienceRepeat).HasDefaultValue(true);
            modelBuilder.Entity<Location>().Property(location => location.MusicVolume).HasDefaultValue(0.35);
            modelBuilder.Entity<Location>().Property(location => location.MusicRepeat).HasDefaultValue(true);
            modelBuilder.Entity<Area>().Property(area => area.AmbienceVolume).HasDefaultValue(0.65);
            modelBuilder.Entity<Area>().Property(area => area.AmbienceRepeat).HasDefaultValue(true);
            modelBuilder.Entity<Area>().Property(area => area.MusicVolume).HasDefaultValue(0.35);
            modelBuilder.Entity<Area>().Property(area => area.MusicRepeat).HasDefaultValue(true);
            modelBuilder.Entity<Door>().Property(door => door.StartsOpen).HasDefaultValue(true);
            // A feature defaults to being revealed by the single verb examine.
            modelBuilder.Entity<LocationFeature>().Property(feature => feature.RevealVerbs).HasDefaultValue("examine");
            modelBuilder.Entity<MonsterDefinition>().Property(monster => monster.Quickness).HasDefaultValue(1);
            modelBuilder.Entity<MonsterDefinition>().Property(monster => monster.Strength).HasDefaultValue(1);
            modelBuilder.Entity<MonsterDefinition>().Property(monster => monster.Intelligence).HasDefaultValue(1);
            modelBuilder.Entity<MonsterDefinition>().Property(monster => monster.Resolve).HasDefaultValue(1);
            modelBuilder.Entity<MonsterSpawnPoint>().Property(spawn => spawn.GroupSize).HasDefaultValue(1);
            modelBuilder.Entity<MonsterSpawnPoint>().Property(spawn => spawn.RespawnMode).HasDefaultValue("Never");
            modelBuilder.Entity<MonsterSpawnPoint>().Property(spawn => spawn.PlayerScalingPercent).HasDefaultValue(0);
            modelBuilder.Entity<MonsterEncounterLoot>().Property(loot => loot.Quantity).HasDefaultValue(1);
            modelBuilder.Entity<MonsterEncounterLoot>().Property(loot => loot.DropWeight).HasDefaultValue(100);
            modelBuilder.Entity<MonsterEncounterLoot>().Property(loot => loot.MinimumQuantity).HasDefaultValue(1);
            modelBuilder.Entity<MonsterEncounterLoot>().Property(loot => loot.MaximumQuantity).HasDefaultValue(1);
            modelBuilder.Entity<MonsterEncounterLoot>().Property(loot => loot.RarityLabel).HasDefaultValue("Common");
            // At most one loot row per spawn point and item, so all quantity and weight settings
            // for one item at one spawn point live in that single row.
            modelBuilder.Entity<MonsterEncounterLoot>().HasIndex(loot => new { loot.MonsterSpawnPointId, loot.ItemDefinitionId }).IsUnique();
            // Loot rows live and die with their spawn point: deleting the spawn point deletes its
            // loot.
            modelBuilder.Entity<MonsterEncounterLoot>().HasOne<MonsterSpawnPoint>().WithMany().HasForeignKey(loot => loot.MonsterSpawnPointId).OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting an ItemDefinition while any loot row still points at it.
            // The delete fails until those rows are removed or pointed at another item.
            modelBuilder.Entity<MonsterEncounterLoot>().HasOne<ItemDefinition>().WithMany().HasForeignKey(loot => loot.ItemDefinitionId).OnDelete(DeleteBehavior.Restrict);
            // World-wide tuning values; a WorldMetadata row inserted with these properties at
            // their CLR defaults receives these numbers from the database.
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.MaximumAttackersPerRound).HasDefaultValue(3);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.BaseCarryingCapacity).HasDefaultValue(20);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.PhysicalAttackProgress).HasDefaultValue(2);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.EvadeProgress).HasDefaultValue(2);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.SpellResistanceProgress).HasDefaultValue(2);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.DecipherProgress).HasDefaultValue(12);
            modelBuilder.Entity<WorldMetadata>().Property(metadata => metadata.NpcLoreProgress).HasDefaultValue(8);
            modelBuilder.Entity<SpellDefinition>().Property(spell => spell.TargetMode).HasDefaultValue("Single");
            modelBuilder.Entity<SpellDefinition>().Property(spell => spell.MaximumTargets).HasDefaultValue(1);
            // Each of these definition types gets a unique index on DefinitionKey, so a key names
            // one row within its own table; the same key may still appear in two different tables.
            modelBuilder.Entity<ItemDefinition>().HasIndex(item => item.DefinitionKey).IsUnique();
            modelBuilder.Entity<NpcDefinition>().HasIndex(npc => npc.DefinitionKey).IsUnique();
            modelBuilder.Entity<MonsterDefinition>().HasIndex(monster => monster.DefinitionKey).IsUnique();
            modelBuilder.Entity<DoorDefinition>().HasIndex(door => door.DefinitionKey).IsUnique();
            modelBuilder.Entity<SequenceLockDefinition>().HasIndex(sequence => sequence.DefinitionKey).IsUnique();
            modelBuilder.Entity<DynamicLayoutDefinition>().HasIndex(layout => layout.DefinitionKey).IsUnique();
            modelBuilder.Entity<SpellDefinition>().HasIndex(spell => spell.DefinitionKey).IsUnique();
            // Dynamic layouts key their rules and variants by state: one exit rule per exit and
            // state key, and one variant per location and state key.
            modelBuilder.Entity<DynamicLayoutExitRule>().HasIndex(rule => new { rule.ExitId, rule.StateKey }).IsUnique();
            modelBuilder.Entity<DynamicLocationVariant>().HasIndex(variant => new { variant.LocationId, variant.StateKey }).IsUnique();
            // Trigger keys must be unique across all arrival triggers, not just within one
            // location.
            modelBuilder.Entity<LocationArrivalTrigger>().HasIndex(trigger => trigger.TriggerKey).IsUnique();
            // A shop lists each item at most once per NPC; a second offer for the same NPC and
            // item fails on save.
            modelBuilder.Entity<ShopOffer>().HasIndex(offer => new { offer.NpcDefinitionId, offer.ItemDefinitionId }).IsUnique();
        }
    }
}
