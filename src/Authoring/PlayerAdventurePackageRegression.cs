/*
 * Creates an adventure, exports it as a player package, and checks that the bytes are neither a
 * plain ZIP nor carry authored text. It then imports the package and checks the installed copy's
 * protection and title. It also confirms that a one-bit change is rejected and that deleting the
 * install removes both the world and its marker. Each failed check adds one message, and an
 * unexpected exception adds its full text and skips the remaining checks. The finally block strips
 * protection from whatever is still on disk so both adventures can be deleted, then removes the
 * scratch directory.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;

namespace Bratano.Core.Authoring;

public static class PlayerAdventurePackageRegression
{
    public static PlayerAdventurePackageRegressionResult Run()
    {
        var failures = new List<string>();
        var service = new AdventureWorkspaceService();
        var packages = new PlayerAdventurePackageService();
        AdventureSummary? adventure = null;
        AdventureSummary? installed = null;
        var directory = Path.Combine(Path.GetTempPath(), $"Bratano-PlayerPackageCheck-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        try
        {
            // The marker text is searched for in the package bytes to detect authored content
            // stored as plaintext.
            adventure = service.CreateAdventure($"Protected Package {Guid.NewGuid():N}", "SECRET-SOLUTION-MARKER");
            var packagePath = Path.Combine(directory, "test.sudosgame");
            var export = packages.Export(adventure.Path, packagePath, null);
            var bytes = File.ReadAllBytes(export.PackagePath);
            // 0x50 0x4B ("PK") opens a ZIP local file header; a package shorter than 48 bytes also
            // fails this check.
            if (bytes.Length < 48 || bytes[0] is 0x50 && bytes[1] is 0x4b)
                failures.Add("Player package was emitted as an ordinary ZIP archive.");
            if (Encoding.UTF8.GetString(bytes).Contains("SECRET-SOLUTION-MARKER", StringComparison.Ordinal))
                failures.Add("Player package exposed authored plaintext.");
            var import = packages.Import(packagePath, null);
            installed = import.Adventure;
            if (!File.Exists(installed.Path) || !PlayerAdventureProtection.IsPlayerOnly(installed.Path))
                failures.Add("Imported player package was not installed and marked player-only.");
            if (!installed.DeleteProtected || !installed.IsPlayerPackage)
                failures.Add("Installed player package was not protected in adventure metadata.");
            if (!string.Equals(installed.Title, adventure.Title, StringComparison.Ordinal) ||
                installed.DisplayTitle.Contains("(Imported", StringComparison.OrdinalIgnoreCase))
                failures.Add("Imported player package changed the adventure title.");

            var damagedPackage = Path.Combine(directory, "damaged.sudosgame");
            // Flips the lowest bit of the last byte in the in-memory copy only, so the original
            // package on disk stays intact. Only InvalidDataException counts as a rejection.
            bytes[^1] ^= 0x01;
            File.WriteAllBytes(damagedPackage, bytes);
            try { packages.Import(damagedPackage, null); failures.Add("A modified player package was accepted."); }
            catch (InvalidDataException) { }

            var installedPath = installed.Path;
            service.DeletePlayerPackage(installedPath, true);
            // Cleared so the finally block does not try to clean up an install that is already
            // gone.
            installed = null;
            if (File.Exists(installedPath) || PlayerAdventureProtection.IsPlayerOnly(installedPath))
                failures.Add("Deleting an installed player package left its world or protection marker behind.");
        }
        catch (Exception exception) { failures.Add(exception.ToString()); }
        finally
        {
            Cleanup(service, adventure);
            Cleanup(service, installed);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        // 7 is the number of checks above that can each add a failure.
        return new PlayerAdventurePackageRegressionResult(7, failures);
    }

    /// <summary>
    /// Undoes protection in order before deleting: it clears file attributes such as read-only,
    /// removes the player-only marker, then clears DeleteProtected. Errors are swallowed so that
    /// cleanup cannot replace the run's result.
    /// </summary>
    private static void Cleanup(AdventureWorkspaceService workspace, AdventureSummary? adventure)
    {
        if (adventure is null || !File.Exists(adventure.Path)) return;
        try
        {
            File.SetAttributes(adventure.Path, FileAttributes.Normal);
            PlayerAdventureProtection.DeleteMarker(adventure.Path);
            var authoring = new WorldAuthoringService(adventure.Path);
            authoring.SaveAdventure(authoring.GetAdventure() with { DeleteProtected = false });
            workspace.DeleteAdventure(adventure.Path, false);
        }
        catch { }
    }
}

public sealed record PlayerAdventurePackageRegressionResult(int Total, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Passed is derived from the failure count, so an exception's entry counts against the total
    /// just like a failed check.
    /// </summary>
    public int Passed => Total - Failures.Count;
    public bool IsSuccess => Failures.Count == 0;
}
