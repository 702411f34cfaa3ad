namespace Bratano.Core.Parsing;

/// <summary>
/// One corpus sentence with the exact parse it must produce; fields left out expect null, a
/// quantity of 1 and no "all".
/// </summary>
public sealed class ParserExample
{
    public ParserExample(string sentence, CommandType type, string? noun = null, string? target = null,
        string? direction = null, string? verb = null, bool isAll = false, int quantity = 1)
    {
        Sentence = sentence;
        Type = type;
        Noun = noun;
        Target = target;
        Direction = direction;
        Verb = verb;
        IsAll = isAll;
        Quantity = quantity;
    }

    public string Sentence { get; }
    public CommandType Type { get; }
    public string? Noun { get; }
    public string? Target { get; }
    public string? Direction { get; }
    public string? Verb { get; }
    public bool IsAll { get; }
    public int Quantity { get; }

    /// <summary>
    /// The expected values in the same form as the corpus describes a parse.
    /// </summary>
    public string DescribeExpected() =>
        $"{Type} noun={Noun ?? "-"} target={Target ?? "-"} direction={Direction ?? "-"} verb={Verb ?? "-"} all={IsAll} quantity={Quantity}";
}
