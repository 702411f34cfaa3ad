/*
 * Adds two integer columns to the ResourceDefinitions table when applied and drops them again when
 * rolled back, with Down undoing exactly what Up adds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Bratano.Core.Data;

#nullable disable

namespace Bratano.Core.Migrations.World
{
    [DbContext(typeof(WorldDbContext))]
    [Migration("20260903015023_AddCurrencyConversions")]
    public class AddCurrencyConversions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows need no value; no foreign key or index is created for this
            // column.
            migrationBuilder.AddColumn<int>(
                name: "ParentResourceDefinitionId",
                table: "ResourceDefinitions",
                type: "INTEGER",
                nullable: true);

            // Existing rows receive 1, since a non-null column added to a populated table needs a
            // default.
            migrationBuilder.AddColumn<int>(
                name: "UnitsPerParent",
                table: "ResourceDefinitions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in both columns.
            migrationBuilder.DropColumn(
                name: "ParentResourceDefinitionId",
                table: "ResourceDefinitions");

            migrationBuilder.DropColumn(
                name: "UnitsPerParent",
                table: "ResourceDefinitions");
        }
    }
}
