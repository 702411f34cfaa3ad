/*
 * Adds seven tables to the schema of WorldDbContext when applied, and removes them on rollback. Up
 * creates each table with an autoincrementing integer key, then builds every index once all the
 * tables exist. Only CrossAreaMapPositions and MonsterEncounterLoot declare foreign keys, and
 * those point at Locations, ItemDefinitions and MonsterSpawnPoints, which Up does not create.
 * Every other id column here is a plain integer that the database does not check. Down drops the
 * same seven tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Bratano.Core.Data;

#nullable disable

namespace Bratano.Core.Migrations.World
{
    /// <summary>
    /// The tables that came after the baseline: resources, capabilities, designs and their
    /// components, gathering nodes, cross-area map positions and encounter loot.
    /// </summary>
    [DbContext(typeof(WorldDbContext))]
    [Migration("20260902000000_AddResourcesCraftingAndEncounterLoot")]
    public class AddResourcesCraftingAndEncounterLoot : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation makes the key AUTOINCREMENT, so SQLite never
            // hands out the id of a deleted row again; the same holds for every table below. Name
            // gets a unique index at the end of Up. It is compared byte for byte under SQLite's
            // default collation, so "Mining" and "mining" would count as two capabilities.
            migrationBuilder.CreateTable(
                name: "CapabilityDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CapabilityDefinitions", x => x.Id);
                });

            // Each row lists Quantity units of one resource for one design, and Quantity becomes 1
            // when an insert leaves it out. DesignId and ResourceDefinitionId have no foreign key
            // or index, so the database accepts any integer in them and more than one row for the
            // same design and resource.
            migrationBuilder.CreateTable(
                name: "DesignComponents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DesignId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DesignComponents", x => x.Id);
                });

            // Every TEXT column is NOT NULL, so an insert must give each one a string; only
            // RequiredStationItemDefinitionId and CurrencyResourceDefinitionId may be null.
            // Omitted values fall back to OutputQuantity 1, ProductionSeconds 15 and CurrencyCost
            // 0. StartsKnown, DisplayOrder and OutputItemDefinitionId have no default, and an
            // insert without them fails. StartsKnown is a bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "Designs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    OutputItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    OutputQuantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    ProductionSeconds = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 15),
                    RequiredStationItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    RequiredCapability = table.Column<string>(type: "TEXT", nullable: false),
                    CurrencyResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrencyCost = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    StartsKnown = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CraftText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Designs", x => x.Id);
                });

            // DefinitionKey is unique across nodes, but Name is not, so two nodes may share a
            // display name. YieldQuantity, TurnsRequired and MaximumUses default to 1.
            // RespawnDelayTurns has no default, so an insert that omits it breaks the NOT NULL
            // rule. LocationId and ResourceDefinitionId are unchecked integers because no foreign
            // key is declared.
            migrationBuilder.CreateTable(
                name: "GatheringNodes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Aliases = table.Column<string>(type: "TEXT", nullable: false),
                    YieldQuantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    TurnsRequired = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    RequiredCapability = table.Column<string>(type: "TEXT", nullable: false),
                    MaximumUses = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    RespawnMode = table.Column<string>(type: "TEXT", nullable: false),
                    RespawnDelayTurns = table.Column<int>(type: "INTEGER", nullable: false),
                    GatherText = table.Column<string>(type: "TEXT", nullable: false),
                    DepletedText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GatheringNodes", x => x.Id);
                });

            // Unlike gathering nodes, both DefinitionKey and Name are unique here, so two
            // resources cannot share a name even under different keys. Category becomes "Currency"
            // when an insert leaves it out. Nothing in the schema limits how many rows set
            // IsDefault to 1.
            migrationBuilder.CreateTable(
                name: "ResourceDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefinitionKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SingularName = table.Column<string>(type: "TEXT", nullable: false),
                    PluralName = table.Column<string>(type: "TEXT", nullable: false),
                    Symbol = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Currency"),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceDefinitions", x => x.Id);
                });

            // EditorX and EditorY are REAL, SQLite's eight-byte floating point, which holds a
            // double without loss. MapAreaId has no foreign key, so removing an area leaves these
            // rows in place; removing the location they point to deletes them.
            migrationBuilder.CreateTable(
                name: "CrossAreaMapPositions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MapAreaId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    EditorX = table.Column<double>(type: "REAL", nullable: false),
                    EditorY = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CrossAreaMapPositions", x => x.Id);
                    // Cascade: deleting a Location also deletes every position whose
                    // ExternalLocationId names it.
                    table.ForeignKey(
                        name: "FK_CrossAreaMapPositions_Locations_ExternalLocationId",
                        column: x => x.ExternalLocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Omitted values become Quantity 1, DropWeight 100, MinimumQuantity 1, MaximumQuantity
            // 1 and RarityLabel "Common". IsRandom has no default and must be given on insert.
            migrationBuilder.CreateTable(
                name: "MonsterEncounterLoot",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MonsterSpawnPointId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    IsRandom = table.Column<bool>(type: "INTEGER", nullable: false),
                    DropWeight = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    MinimumQuantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    MaximumQuantity = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    RarityLabel = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Common")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonsterEncounterLoot", x => x.Id);
                    // Restrict: an item definition cannot be deleted while any loot row names it,
                    // so those loot rows must be removed first.
                    table.ForeignKey(
                        name: "FK_MonsterEncounterLoot_ItemDefinitions_ItemDefinitionId",
                        column: x => x.ItemDefinitionId,
                        principalTable: "ItemDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a spawn point deletes its loot rows with it.
                    table.ForeignKey(
                        name: "FK_MonsterEncounterLoot_MonsterSpawnPoints_MonsterSpawnPointId",
                        column: x => x.MonsterSpawnPointId,
                        principalTable: "MonsterSpawnPoints",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_CapabilityDefinitions_Name",
                table: "CapabilityDefinitions",
                column: "Name",
                unique: true);

            // This index is kept beside the unique index below because that one leads with
            // MapAreaId. It therefore cannot serve a search on ExternalLocationId alone, which is
            // the search SQLite runs to find the rows to cascade when a location is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_CrossAreaMapPositions_ExternalLocationId",
                table: "CrossAreaMapPositions",
                column: "ExternalLocationId");

            // One position per area and location: placing location 7 on area 3 a second time
            // fails, while location 7 may still be placed on area 4.
            migrationBuilder.CreateIndex(
                name: "IX_CrossAreaMapPositions_MapAreaId_ExternalLocationId",
                table: "CrossAreaMapPositions",
                columns: new[] { "MapAreaId", "ExternalLocationId" },
                unique: true);

            // A second design with the same DefinitionKey fails on insert, while Name may repeat.
            migrationBuilder.CreateIndex(
                name: "IX_Designs_DefinitionKey",
                table: "Designs",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GatheringNodes_DefinitionKey",
                table: "GatheringNodes",
                column: "DefinitionKey",
                unique: true);

            // This index exists for the same reason as the ExternalLocationId index. The composite
            // index below leads with MonsterSpawnPointId, so lookups by item alone need this one,
            // including the Restrict check when an item definition is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MonsterEncounterLoot_ItemDefinitionId",
                table: "MonsterEncounterLoot",
                column: "ItemDefinitionId");

            // Each item appears at most once per spawn point, so one spawn point cannot list the
            // same item twice with two quantity ranges. Lookups by spawn point alone use this
            // index's leading column.
            migrationBuilder.CreateIndex(
                name: "IX_MonsterEncounterLoot_MonsterSpawnPointId_ItemDefinitionId",
                table: "MonsterEncounterLoot",
                columns: new[] { "MonsterSpawnPointId", "ItemDefinitionId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceDefinitions_DefinitionKey",
                table: "ResourceDefinitions",
                column: "DefinitionKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceDefinitions_Name",
                table: "ResourceDefinitions",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No table created in Up references another, so these drops need no particular order
            // among themselves. Each DropTable also removes that table's indexes.
            migrationBuilder.DropTable(
                name: "MonsterEncounterLoot");

            migrationBuilder.DropTable(
                name: "CrossAreaMapPositions");

            migrationBuilder.DropTable(
                name: "DesignComponents");

            migrationBuilder.DropTable(
                name: "Designs");

            migrationBuilder.DropTable(
                name: "GatheringNodes");

            migrationBuilder.DropTable(
                name: "CapabilityDefinitions");

            migrationBuilder.DropTable(
                name: "ResourceDefinitions");
        }
    }
}
