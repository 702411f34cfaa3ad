using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Bratano.Core.Migrations.WorldBaseline
{
    public partial class AdventureSchemaBaseline : Migration
    {
    }
}
