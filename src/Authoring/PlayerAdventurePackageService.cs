/*
 * Packs an editable adventure into a single encrypted player package and installs such packages
 * back as adventures hidden from editing. Export builds the editable package in a scratch folder,
 * encrypts all of it with AES-GCM and writes a fixed header followed by the ciphertext. Import
 * checks that header, decrypts and authenticates the payload, and hands it to the editable
 * importer. It then writes a marker file beside the installed world so that
 * PlayerAdventureProtection reports it as player-only. Export and Import must agree on the header
 * layout, the nonce and tag sizes and the associated data.
 */
using System.Security.Cryptography;
using System.Text;
namespace Bratano.Core.Authoring;public sealed class PlayerAdventurePackageService{
public const string PackageExtension=".sudosgame";
private static readonly byte[] Magic="SUDOSGME"u8.ToArray();
private const int FormatVersion=1;
/// <summary>
/// Caps both the plaintext adventure and the declared ciphertext length.
/// </summary>
private const long MaximumPackageBytes=2147483648;
private readonly AdventurePackageService _editablePackages=new();
/// <summary>
/// The optional fallback opener is passed unchanged to the editable exporter.
/// </summary>
public PlayerAdventurePackageExportResult Export(string worldPath,string packagePath,Func<Data.AdventureAssetKind,string,Stream>?fallbackAssetOpener=null){
var package=EnsureExtension(Path.GetFullPath(packagePath));Directory.CreateDirectory(Path.GetDirectoryName(package)!);
// A fresh Guid names the scratch folder, so concurrent exports do not share files; the finally
// block removes the folder.
var temporary=Path.Combine(Path.GetTempPath(),$"Bratano-PlayerPackage-{Guid.NewGuid():N}");Directory.CreateDirectory(temporary);var adventure=Path.Combine(temporary,"adventure.sudosadventure");
// The output is staged in the destination's own folder, so the later File.Move is a rename on the
// same volume that replaces any existing package; CreateNew refuses to reuse a leftover staging
// file.
var output=Path.Combine(Path.GetDirectoryName(package)!,$".{Path.GetFileName(package)}.{Guid.NewGuid():N}.tmp");
try{
// The whole editable package is read into memory because AES-GCM here encrypts it in one call.
var exported=_editablePackages.Export(worldPath,adventure,fallbackAssetOpener);var plain=File.ReadAllBytes(exported.PackagePath);if(plain.Length>MaximumPackageBytes)throw new InvalidDataException("The adventure is too large to package for players.");
// Each export draws a new random 12-byte nonce, and Magic is passed as associated data, so
// changing the leading signature also makes authentication fail; the key is wiped once encryption
// is done.
var nonce=RandomNumberGenerator.GetBytes(12);var tag=new byte[16];var cipher=new byte[plain.Length];var key=CreateApplicationKey();try{using var full=new AesGcm(key,tag.Length);full.Encrypt(nonce,plain,cipher,tag,Magic);}
finally{CryptographicOperations.ZeroMemory(key);}
// Header layout: 8 magic bytes, a 4-byte version, 12 nonce bytes, 16 tag bytes and an 8-byte
// ciphertext length, which makes 48 bytes before the ciphertext.
using(var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)){using var writer=new BinaryWriter(stream,Encoding.UTF8,false);writer.Write(Magic);writer.Write(FormatVersion);writer.Write(nonce);writer.Write(tag);writer.Write((long)cipher.Length);writer.Write(cipher);}
// If this move throws, the finally block deletes the staging file and no partial package is left
// at the target path.
File.Move(output,package,true);
return new(package,exported.AssetCount);
}finally{if(File.Exists(output))File.Delete(output);if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
}
public AdventurePackageImportResult Import(string packagePath,string?destinationRoot=null){
var package=Path.GetFullPath(packagePath);if(!File.Exists(package))throw new FileNotFoundException("The player package could not be found.",package);
// The allowance of 128 bytes covers the 48-byte header.
if(new FileInfo(package).Length>MaximumPackageBytes+128)throw new InvalidDataException("The player package is too large.");
var temporary=Path.Combine(Path.GetTempPath(),$"Bratano-PlayerInstall-{Guid.NewGuid():N}");Directory.CreateDirectory(temporary);var adventure=Path.Combine(temporary,"adventure.sudosadventure");
try{
using(var stream=new FileStream(package,FileMode.Open,FileAccess.Read,FileShare.Read)){using var reader=new BinaryReader(stream,Encoding.UTF8,false);
if(!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))throw new InvalidDataException("This is not a Bratano player package.");if(reader.ReadInt32()!=FormatVersion)throw new InvalidDataException("This player package requires a different version of Bratano.");
// The declared length must exactly match the bytes left in the file, so trailing or truncated data
// is rejected before anything is decrypted.
var nonce=reader.ReadBytes(12);var tag=reader.ReadBytes(16);var length=reader.ReadInt64();if(length<1||length>MaximumPackageBytes||length!=stream.Length-stream.Position)throw new InvalidDataException("The player package has an invalid payload length.");var cipher=reader.ReadBytes(checked((int)length));var plain=new byte[cipher.Length];
// Decrypt fails with a CryptographicException when the tag, nonce, ciphertext or magic bytes
// differ from what was encrypted; that is reported as a damaged package.
try{var key=CreateApplicationKey();try{using var full=new AesGcm(key,tag.Length);full.Decrypt(nonce,cipher,tag,plain,Magic);}finally{CryptographicOperations.ZeroMemory(key);}}
catch(CryptographicException exception){throw new InvalidDataException("The player package is damaged or has been modified.",exception);}
// The decrypted bytes are wiped from memory after being written to the scratch folder, and the
// finally block deletes that folder.
File.WriteAllBytes(adventure,plain);CryptographicOperations.ZeroMemory(plain);
// The summary is read again after the marker is written, so the returned result reflects the
// world's state once it is marked.
var installed=_editablePackages.ImportPlayerPackagePayload(adventure,destinationRoot);PlayerAdventureProtection.Mark(installed.Adventure.Path);return installed with{Adventure=AdventureWorkspaceService.ReadSummary(installed.Adventure.Path)};}
}finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}}
/// <summary>
/// The match ignores case, so "game.SUDOSGAME" is kept as it is, while "game.zip" becomes
/// "game.zip.sudosgame".
/// </summary>
private static string EnsureExtension(string path)=>string.Equals(Path.GetExtension(path),PackageExtension,StringComparison.OrdinalIgnoreCase)?path:path+PackageExtension;
private static byte[] CreateApplicationKey()=>SHA256.HashData(Encoding.UTF8.GetBytes("PLAYER_PACKAGE_KEY_PLACEHOLDER"));
}
public sealed record PlayerAdventurePackageExportResult(string PackagePath,int AssetCount);
public static class PlayerAdventureProtection{
private const string MarkerSuffix=".playerpackage";
/// <summary>
/// A world counts as player-only only when its marker file exists, for example
/// "trip.sudosworld.playerpackage" beside "trip.sudosworld".
/// </summary>
public static bool IsPlayerOnly(string worldPath)=>File.Exists(Path.GetFullPath(worldPath)+MarkerSuffix);
/// <summary>
/// The world file, its marker and any sibling "&lt;name&gt;.assets" folder are each given the
/// Hidden attribute.
/// </summary>
public static void Mark(string worldPath){var full=Path.GetFullPath(worldPath);File.WriteAllText(full+MarkerSuffix,"Bratano player-only adventure package v1");TryHide(full);TryHide(full+MarkerSuffix);var assetRoot=Path.Combine(Path.GetDirectoryName(full)!,Path.GetFileNameWithoutExtension(full)+".assets");if(Directory.Exists(assetRoot))TryHide(assetRoot);}
public static void DeleteMarker(string worldPath){var marker=Path.GetFullPath(worldPath)+MarkerSuffix;if(File.Exists(marker))File.Delete(marker);}
/// <summary>
/// A failure to set the attribute is ignored, so hiding never stops an import.
/// </summary>
private static void TryHide(string path){try{File.SetAttributes(path,File.GetAttributes(path)|FileAttributes.Hidden);}catch{}}
}
