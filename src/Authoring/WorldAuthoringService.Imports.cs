/*
 * Matches a wanted value against a semicolon-separated list, trimming entries, skipping empty ones
 * and ignoring case.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// For example, "Key; gem;;Rope" contains "rope" and "GEM" but not "" because empty entries are
    /// dropped.
    /// </summary>
    internal static bool ContainsListEntry(string values, string wanted) => values.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(wanted, StringComparer.OrdinalIgnoreCase);
    internal static bool ContainsListValue(string values, string wanted) => values.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(wanted, StringComparer.OrdinalIgnoreCase);

    private sealed record NamedAliases(string Kind, int Id, string Name, string Aliases);
}
