/*
 * Holds one parsed command; every property is init-only, and Quantity defaults to one when not
 * set.
 */
namespace Bratano.Core.Parsing;

public class ParsedCommand
{
    public CommandType Type { get; init; }
    public string? Direction { get; init; }
    public string? Verb { get; init; }
    public string? Noun { get; init; }
    public string? Target { get; init; }
    public int Quantity { get; init; } = 1;
    public bool IsAll { get; init; }
    public DialogueAct? DialogueAct { get; init; }
}
