/*
 * Immutable import result, holding the imported, skipped and asset counts.
 */
namespace Bratano.Core.Authoring;
public sealed record CreaturePackageImportResult(int ImportedCount, int SkippedCount, int AssetCount);
