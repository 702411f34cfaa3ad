/*
 * Immutable export result: the package path, plus the creature and asset counts.
 */
namespace Bratano.Core.Authoring;
public sealed record CreaturePackageExportResult(string PackagePath, int CreatureCount, int AssetCount);
