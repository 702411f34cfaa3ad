namespace Bratano.Core.Parsing;

/// <summary>
/// A full command line with its expected clauses as "Type:Noun:Target" ("-" for null), and the
/// phrases that must not be split on "and".
/// </summary>
public sealed record ParserSequenceExample(string Sentence, IReadOnlyList<string> Expected, IReadOnlyList<string>? ProtectedPhrases = null);
