using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Bratano.Core.Migrations.WorldBaseline
{
    public partial class AdventureSchemaBaseline : Migration
    {
        // TEMPORARY: the generated Up replaces this.
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
