/*
 * Maps the save-game entities onto a SQLite database through EF Core. The parameterless
 * constructor targets the save file at DbPaths.SaveDbPath. The other constructor takes an open
 * SqliteConnection, which OnConfiguring then uses in place of the path. OnModelCreating adds
 * column defaults and unique indexes, so each resource, offer, save id or definition id listed
 * there has at most one row.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Models;

namespace Bratano.Core.Data;

public class SaveDbContext : DbContext
{
    private readonly SqliteConnection? _connection;

    public SaveDbContext()
    {
    }

    public SaveDbContext(SqliteConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of caching, so no backing fields
    /// need initialising.
    /// </summary>
    public DbSet<PlayerState> PlayerStates => Set<PlayerState>();
    public DbSet<PlayerResourceBalance> PlayerResourceBalances => Set<PlayerResourceBalance>();
    public DbSet<ItemInstance> ItemInstances => Set<ItemInstance>();
    public DbSet<DoorState> DoorStates => Set<DoorState>();
    public DbSet<SequenceProgressStep> SequenceProgressSteps => Set<SequenceProgressStep>();
    public DbSet<NpcInstance> NpcInstances => Set<NpcInstance>();
    public DbSet<MonsterInstance> MonsterInstances => Set<MonsterInstance>();
    public DbSet<MonsterSpellState> MonsterSpellStates => Set<MonsterSpellState>();
    public DbSet<StoryFlag> StoryFlags => Set<StoryFlag>();
    public DbSet<ShopPurchase> ShopPurchases => Set<ShopPurchase>();
    public DbSet<SaveSlotMetadata> SaveSlotMetadata => Set<SaveSlotMetadata>();
    public DbSet<DynamicLayoutState> DynamicLayoutStates => Set<DynamicLayoutState>();
    public DbSet<LocationDiscoveryState> LocationDiscoveryStates => Set<LocationDiscoveryState>();
    public DbSet<StoryEventExecution> StoryEventExecutions => Set<StoryEventExecution>();
    public DbSet<KnownDesign> KnownDesigns => Set<KnownDesign>();
    public DbSet<GatheringNodeState> GatheringNodeStates => Set<GatheringNodeState>();
    public DbSet<ProductionOrder> ProductionOrders => Set<ProductionOrder>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // A supplied connection takes priority, and the early return keeps the file-path
        // configuration from also being applied.
        if (_connection is not null)
        {
            options.UseSqlite(_connection);
            return;
        }

        options.UseSqlite($"Data Source={DbPaths.SaveDbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // EF Core leaves a property that still holds its CLR default out of the INSERT. A new item
        // saved with IsDiscovered false therefore reads back as true.
        modelBuilder.Entity<ItemInstance>()
            .Property(i => i.IsDiscovered)
            .HasDefaultValue(true);

        // Unique: a second balance row for the same resource definition fails on save, so changes
        // must update the existing row.
        modelBuilder.Entity<PlayerResourceBalance>()
            .HasIndex(balance => balance.ResourceDefinitionId)
            .IsUnique();

        modelBuilder.Entity<ItemInstance>()
            .Property(i => i.IsOpen)
            .HasDefaultValue(true);

        modelBuilder.Entity<DoorState>()
            .Property(door => door.IsOpen)
            .HasDefaultValue(true);

        // With this default, a monster inserted with SpawnOrdinal 0 is stored as 1, which counts
        // toward the unique pair index below.
        modelBuilder.Entity<MonsterInstance>()
            .Property(monster => monster.SpawnOrdinal)
            .HasDefaultValue(1);

        modelBuilder.Entity<MonsterInstance>()
            .Property(monster => monster.IsActive)
            .HasDefaultValue(true);

        // For example, spawn point 5 can hold ordinals 1 and 2, but a second row with ordinal 1
        // fails on save.
        modelBuilder.Entity<MonsterInstance>()
            .HasIndex(monster => new { monster.SourceSpawnPointId, monster.SpawnOrdinal })
            .IsUnique();

        modelBuilder.Entity<MonsterSpellState>()
            .HasIndex(state => new { state.MonsterInstanceId, state.MonsterSpellId })
            .IsUnique();

        modelBuilder.Entity<ShopPurchase>()
            .HasIndex(purchase => purchase.ShopOfferId)
            .IsUnique();

        modelBuilder.Entity<SaveSlotMetadata>()
            .HasIndex(metadata => metadata.SaveId)
            .IsUnique();

        modelBuilder.Entity<DynamicLayoutState>()
            .HasIndex(state => state.DynamicLayoutDefinitionId)
            .IsUnique();

        modelBuilder.Entity<LocationDiscoveryState>()
            .HasIndex(state => state.LocationDiscoveryId)
            .IsUnique();

        modelBuilder.Entity<StoryEventExecution>()
            .HasIndex(state => state.StoryEventDefinitionId)
            .IsUnique();

        modelBuilder.Entity<KnownDesign>()
            .HasIndex(state => state.DesignId)
            .IsUnique();

        modelBuilder.Entity<GatheringNodeState>()
            .HasIndex(state => state.GatheringNodeId)
            .IsUnique();

        // This index is not unique, so orders may share a location and time. LocationId comes
        // first, so the index serves lookups by location alone.
        modelBuilder.Entity<ProductionOrder>()
            .HasIndex(state => new { state.LocationId, state.QueuedAtUtc });
    }
}
