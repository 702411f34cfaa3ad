/*
 * Replays two fixed command scripts against two adventure world files in a given folder, checking
 * the resource deposits, timed crafting, combat and ending of each. Each playthrough opens its own
 * session with a discarded output writer and a unique temp save, and every problem is appended to
 * one shared failure list. Encounters are fought with repeated "attack" commands and production
 * waits use real sleeps, so a full run takes at least 46 seconds.
 */
namespace Bratano.Core.Session;

public static class DualAdventureRegression
{
    /// <summary>
    /// Scores all-or-nothing: Passed is 2 when no failure was recorded and 0 otherwise, so one
    /// failure in either adventure zeroes both.
    /// </summary>
    public static DualAdventureRegressionResult Run(string adventureDirectory)
    {
        var failures = new List<string>();
        // Both adventures always run in order, even if the first one fails; a session that cannot
        // start is recorded and that adventure is skipped.
        VerifySpace(Path.Combine(adventureDirectory, "The Last Light of Orpheus.sudosworld"), failures);
        VerifyCyberpunk(Path.Combine(adventureDirectory, "Neon Debt.sudosworld"), failures);
        var total = 2;
        return new DualAdventureRegressionResult(failures.Count == 0 ? total : 0, total, failures);
    }

    private static void VerifySpace(string path, List<string> failures)
    {
        using var game = NewSession(path, failures, "Orpheus");
        if (game is null) return;
        // The command order is the critical route: each command assumes the location and state
        // left by the one before, so inserting or reordering commands changes where every later
        // step runs.
        Run(game, failures, "Orpheus", "take all", "equip courier pulse cutter", "wear courier pressure-weave", "east", "talk to IONA", "ask about escape", "north", "take all", "east", "take all", "west", "south", "east", "east", "take alignment slate", "read alignment slate", "press umbra", "press corona", "press zenith", "south");
        // The amount is read after the whole scripted route, so a repeated award during these
        // steps would push it above 6 and fail the check.
        Check(ResourceAmount(game, "Transit Credits") == 6, failures, $"Orpheus starting deposit should award exactly 6 Transit Credits once; found {ResourceAmount(game, "Transit Credits")}");
        // If no encounter is active here, the attack loop does nothing, and the checks still pass
        // as long as health is positive.
        DefeatEncounter(game, failures, "Orpheus");
        Run(game, failures, "Orpheus", "take all", "north", "west", "craft phase ignition key");
        Check(game.GetViewState().ProductionOrders.Any(order => order.Status == "In progress"), failures, "Orpheus production order did not start");
        // Waits 25 real seconds before collecting, so the order must be ready by then for the
        // inventory check to pass.
        Thread.Sleep(TimeSpan.FromSeconds(25)); Run(game, failures, "Orpheus", "collect production");
        Check(game.GetViewState().Inventory.Any(item => item.Contains("Phase Ignition Key", StringComparison.OrdinalIgnoreCase)), failures, "Orpheus phase key was not produced and collected");
        Run(game, failures, "Orpheus", "east", "south", "east");
        DefeatEncounter(game, failures, "Orpheus");
        Run(game, failures, "Orpheus", "east");
        DefeatEncounter(game, failures, "Orpheus");
        // Unlocking the east exit uses the collected key, so this step depends on the crafting and
        // collection above.
        Run(game, failures, "Orpheus", "unlock east with phase ignition key", "open east", "east", "board launch");
        Check(game.GetViewState().LocationName == "Survey Launch Eurydice", failures, "Orpheus ending was not reached; stopped at " + game.GetViewState().LocationName);
        Check(game.StoryFlagKeys.Contains("ending.orpheus"), failures, "Orpheus ending flag was not set");
    }

    private static void VerifyCyberpunk(string path, List<string> failures)
    {
        using var game = NewSession(path, failures, "Neon Debt");
        if (game is null) return;
        Run(game, failures, "Neon Debt", "take all", "equip induction coil pistol", "wear reactive mesh jacket", "east", "north", "take all", "east", "talk to Nyx", "ask about ghost credential", "west", "south", "east", "east", "take route fragment", "read route fragment", "press cinder", "press glass", "press rain", "south");
        Check(ResourceAmount(game, "Cred") == 8, failures, $"Neon Debt starting deposit should award exactly 8 Cred once; found {ResourceAmount(game, "Cred")}");
        DefeatEncounter(game, failures, "Neon Debt");
        Run(game, failures, "Neon Debt", "take all", "north", "west", "craft ghost credential");
        Check(game.GetViewState().ProductionOrders.Any(order => order.Status == "In progress"), failures, "Neon Debt production order did not start");
        // Waits 21 real seconds, so the credential order must be ready by then.
        Thread.Sleep(TimeSpan.FromSeconds(21)); Run(game, failures, "Neon Debt", "collect production");
        Check(game.GetViewState().Inventory.Any(item => item.Contains("Ghost Credential", StringComparison.OrdinalIgnoreCase)), failures, "Neon Debt Ghost Credential was not produced and collected");
        Run(game, failures, "Neon Debt", "east", "south", "east");
        DefeatEncounter(game, failures, "Neon Debt");
        Run(game, failures, "Neon Debt", "unlock east with ghost credential", "open east", "east", "take evidence ledger", "read evidence ledger", "east");
        DefeatEncounter(game, failures, "Neon Debt");
        Run(game, failures, "Neon Debt", "enter public uplink");
        Check(game.GetViewState().LocationName == "The Unowned Morning", failures, "Neon Debt ending was not reached; stopped at " + game.GetViewState().LocationName);
        Check(game.StoryFlagKeys.Contains("ending.neon-debt"), failures, "Neon Debt ending flag was not set");
    }

    private static GameSession? NewSession(string path, List<string> failures, string label)
    {
        // Any exception from construction or StartNewGame becomes a labelled failure, and null is
        // returned so the caller skips that adventure.
        try { var session = new GameSession(_ => { }, path, savePath: Path.Combine(Path.GetTempPath(), $"bratano-{Guid.NewGuid():N}.db")); session.StartNewGame(); return session; }
        catch (Exception exception) { failures.Add(label + " could not start: " + exception.Message); return null; }
    }
    /// <summary>
    /// Commands are processed strictly in the given order; the caller verifies their results.
    /// </summary>
    private static void Run(GameSession session, List<string> failures, string label, params string[] commands) { foreach (var command in commands) session.ProcessCommandLine(command); }
    private static void DefeatEncounter(GameSession session, List<string> failures, string label)
    {
        // Makes at most 40 attacks, stopping early once Encounter is null; the view state is
        // re-read after every attack.
        for (int i = 0; i < 40 && session.GetViewState().Encounter is not null; i++) Run(session, failures, label, "attack");
        // Both checks always run, so a fight that ended with the player at zero health still
        // records a failure.
        Check(session.GetViewState().Encounter is null, failures, label + ": encounter at " + session.GetViewState().LocationName + " did not end within 40 attacks");
        Check(session.GetViewState().CurrentHealth > 0, failures, label + ": player died during the critical route");
    }
    private static void Check(bool condition, List<string> failures, string message) { if (!condition) failures.Add(message); }
    /// <summary>
    /// Matches the name case-insensitively; a resource that is absent reads as 0.
    /// </summary>
    private static int ResourceAmount(GameSession session, string name) => session.GetViewState().Resources.FirstOrDefault(resource => resource.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Amount ?? 0;
}

public sealed record DualAdventureRegressionResult(int Passed, int Total, IReadOnlyList<string> Failures)
{
    public bool IsSuccess => Failures.Count == 0;
}
