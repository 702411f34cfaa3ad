/*
 * Immutable per-definition import decision: whether to import it, and the conflict action to
 * apply.
 */
namespace Bratano.Core.Authoring;
public sealed record CreatureImportChoice(string DefinitionKey, bool Import, CreatureImportConflictAction ConflictAction);
