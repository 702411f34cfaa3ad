/*
 * Positional records carry an adventure package's manifest, its asset entries, and the outcomes of
 * export and import. They hold only data, with value equality and no behavior.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;

namespace Bratano.Core.Authoring;

public sealed record AdventurePackageManifest(
    int PackageFormatVersion,
    string Title,
    string Author,
    string MinimumEngineVersion,
    DateTimeOffset ExportedAtUtc,
    string WorldFile,
    string DatabaseSha256,
    IReadOnlyList<AdventurePackageAsset> Assets);

/// <summary>
/// Each manifest asset entry pairs a kind and path with a hash string and a size.
/// </summary>
public sealed record AdventurePackageAsset(
    AdventureAssetKind Kind,
    string Path,
    string Sha256,
    long Size);

public sealed record AdventurePackageExportResult(
    string PackagePath,
    int AssetCount);

public sealed record AdventurePackageImportResult(
    AdventureSummary Adventure,
    int AssetCount);
