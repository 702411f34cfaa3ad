
namespace Bratano.Core.Authoring;

/// <summary>
/// Authoring view of an examine response, with its location explicit.
/// </summary>
public sealed record AuthoringExamineResponse(
    int    Id,
    int    LocationId,
    string Text)
{
    /// <summary>
    /// The label is the full response text, untrimmed and unshortened.
    /// </summary>
    public override string ToString() => Text;
}
