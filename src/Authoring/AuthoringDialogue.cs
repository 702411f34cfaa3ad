/*
 * One NPC dialogue keyword with its response, optional parent topic and optional flags.
 */
namespace Bratano.Core.Authoring;

/// <summary>Authoring dialogue node/keyword row.</summary>
public sealed record AuthoringDialogue(
    int Id,
    int NpcDefinitionId,
    int? ParentTopicId,
    string Keyword,
    string ResponseText,
    string? RequiresFlag,
    string? SetsFlag)
{
    /// <summary>
    /// Rows with a parent topic get an arrow prefix.
    /// </summary>
    public override string ToString() => ParentTopicId is null ? Keyword : "↳ " + Keyword;
}
