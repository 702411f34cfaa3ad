using System.Text.Json;

namespace Bratano.Core.Authoring;

/// <summary>A named Global Colour Scheme; colours are hex text such as "#1E1E1E".</summary>
public sealed record ColourScheme(string Name, string Background, string Text, string Accent)
{
    public static ColourScheme BratanoClassic { get; } = new("BRATANO Classic", "#000000", "#33FF33", "#FFB000");

    /// <summary>Reads the list stored in WorldMetadata.ColourSchemesJson; blank text reads as no schemes.</summary>
    public static IReadOnlyList<ColourScheme> Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<ColourScheme>>(json) ?? [];

    public static string Serialize(IEnumerable<ColourScheme> schemes) => JsonSerializer.Serialize(schemes.ToList());
}
