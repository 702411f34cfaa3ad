using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Data;

/// <summary>
/// Brings a world database up to the current schema.
/// </summary>
public static class WorldDatabaseSchema
{
    /// <summary>
    /// Creates the schema on a new file and applies pending migrations to an older one; a file that
    /// is already current is left untouched, byte for byte.
    /// </summary>
    public static void Migrate(WorldDbContext world)
    {
        if (world.Database.GetPendingMigrations().Any())
        {
            world.Database.Migrate();
        }
    }
}
