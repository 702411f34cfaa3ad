namespace Bratano.Core.Parsing;

/// <summary>
/// How one clause was read: the text as typed, the normalized text the parser saw, the command it
/// gave and a one-line summary. Diagnostic only; nothing is performed.
/// </summary>
public sealed record CommandInterpretation(string Input, string Normalized, ParsedCommand Command, string Summary);

/// <summary>
/// How one typed line was split into clauses and read, clause by clause.
/// </summary>
public sealed record CommandLineInterpretation(string Input, IReadOnlyList<CommandInterpretation> Interpretations);
