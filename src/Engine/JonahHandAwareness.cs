using Bratano.Core.Models;

namespace Bratano.Core.Engine;

/// <summary>
/// When several characters answer to the same word (a stable hand and Jonah Hand, say), the one
/// named Jonah, by name or alias, is the one meant.
/// </summary>
internal static class JonahHandAwareness
{
    public static bool IsNamedJonah(NpcDefinition definition) =>
        $"{definition.Name};{definition.Aliases}"
            .Split([' ', ';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains("Jonah", StringComparer.OrdinalIgnoreCase);
}
