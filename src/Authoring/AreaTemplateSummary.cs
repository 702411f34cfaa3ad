/*
 * Plain record describing an area template; its display text is its name.
 */
namespace Bratano.Core.Authoring;

public sealed record AreaTemplateSummary(
    string Path,
    int RootAreaId,
    string Name,
    string Description,
    int FormatVersion)
{
    public override string ToString() => Name;
}
