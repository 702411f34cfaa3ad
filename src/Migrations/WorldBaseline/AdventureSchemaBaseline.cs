/*
 * Reverses the world-baseline schema by dropping each adventure table named here, one DropTable
 * call per table, which removes the tables and every row they hold. EF Core calls Down when the
 * database is moved back past this migration. The calls run top to bottom, so their order matters
 * wherever one table holds a foreign key to another.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Bratano.Core.Migrations.WorldBaseline
{
    public partial class AdventureSchemaBaseline : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DropTable removes the table together with its indexes and constraints, and its rows
            // are not copied anywhere first.
            migrationBuilder.DropTable(
                name: "Areas");

            migrationBuilder.DropTable(
                name: "ArmorDefinitions");

            migrationBuilder.DropTable(
                name: "ContainerAllowedItems");

            migrationBuilder.DropTable(
                name: "ContainerDefinitions");

            migrationBuilder.DropTable(
                name: "DoorDefinitions");

            migrationBuilder.DropTable(
                name: "Doors");

            migrationBuilder.DropTable(
                name: "DynamicLayoutDefinitions");

            migrationBuilder.DropTable(
                name: "DynamicLayoutExitRules");

            migrationBuilder.DropTable(
                name: "DynamicLocationVariants");

            migrationBuilder.DropTable(
                name: "EncounterGeneratorCandidates");

            migrationBuilder.DropTable(
                name: "EncounterGenerators");

            migrationBuilder.DropTable(
                name: "Exits");

            migrationBuilder.DropTable(
                name: "ItemStateDescriptions");

            migrationBuilder.DropTable(
                name: "LocationArrivalTriggers");

            migrationBuilder.DropTable(
                name: "LocationDiscoveries");

            migrationBuilder.DropTable(
                name: "LocationExamineResponses");

            migrationBuilder.DropTable(
                name: "LocationFeatures");

            // Locations comes after the four Location-prefixed tables above it. Any table that
            // holds a foreign key to another must be dropped before that table, or most relational
            // databases reject the drop.
            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "MonsterAttacks");

            migrationBuilder.DropTable(
                name: "MonsterDefinitions");

            migrationBuilder.DropTable(
                name: "MonsterPatrolSteps");

            migrationBuilder.DropTable(
                name: "MonsterSpawnPoints");

            migrationBuilder.DropTable(
                name: "MonsterSpells");

            migrationBuilder.DropTable(
                name: "NpcDefinitions");

            migrationBuilder.DropTable(
                name: "NpcDialogueTopics");

            migrationBuilder.DropTable(
                name: "NpcSpawnPoints");

            migrationBuilder.DropTable(
                name: "SequenceLockCombinations");

            migrationBuilder.DropTable(
                name: "SequenceLockCombinationSteps");

            migrationBuilder.DropTable(
                name: "SequenceLockDefinitions");

            migrationBuilder.DropTable(
                name: "SequenceLocks");

            migrationBuilder.DropTable(
                name: "ShopOffers");

            migrationBuilder.DropTable(
                name: "SpawnPoints");

            migrationBuilder.DropTable(
                name: "SpellDefinitions");

            migrationBuilder.DropTable(
                name: "SpellRechargeServices");

            migrationBuilder.DropTable(
                name: "SpellScrollDefinitions");

            migrationBuilder.DropTable(
                name: "StoryEventActions");

            migrationBuilder.DropTable(
                name: "StoryEventConditions");

            migrationBuilder.DropTable(
                name: "UsableItemDefinitions");

            migrationBuilder.DropTable(
                name: "WeaponDefinitions");

            migrationBuilder.DropTable(
                name: "WorldMetadata");

            // StoryEventDefinitions and ItemDefinitions are dropped last, after every other table
            // in this method. If any of those tables reference them, moving these two calls higher
            // would make the database refuse the drop while the referencing constraints still
            // exist.
            migrationBuilder.DropTable(
                name: "StoryEventDefinitions");

            // If a drop fails, the calls after it do not run. On providers that wrap a migration
            // in a transaction, the earlier drops are rolled back as well.
            migrationBuilder.DropTable(
                name: "ItemDefinitions");
        }
    }
}
