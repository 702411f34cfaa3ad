/*
 * Checks for exactly one existing file argument, starts a session on it whose output goes to
 * Console.WriteLine, then loops: prompt, read a line, hand it to the session and act on the
 * result. The session only reports save and load requests; this loop carries them out and prints
 * their outcome.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;
using Bratano.Core.Engine;
using Bratano.Core.Session;

namespace Bratano.Core.Gameplay;

/// <summary>
/// The console start: plays the world file named as the only argument over standard input and
/// output.
/// </summary>
public static class AdventureGame
{
    public static int Main(string[] args)
    {
        // Exit code 1 means a bad argument; 0 means input ended or the player quit.
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: Bratano.Core <world file>");
            return 1;
        }

        using var session = new GameSession(Console.WriteLine, args[0]);
        session.StartNewGame();
        Console.WriteLine(session.WelcomeMessage);
        Console.WriteLine();
        session.PrintWelcomeLocation();
        while (true)
        {
            Console.Write(session.PromptText);
            var line = Console.ReadLine();
            // ReadLine yields null once input ends, for example when a pipe closes, and this ends
            // the game with code 0.
            if (line is null) return 0;
            GameSession.CommandLineResult result;
            // Read before the command so the ending title prints once, on the command that
            // completes the adventure, and not after every later one.
            var wasComplete = session.IsAdventureComplete;
            try
            {
                result = session.ProcessCommandLine(line);
            }
            catch (Exception exception)
            {
                // The session has rolled the command back; the game goes on.
                session.RecordCommandFailure(line, exception);
                Console.WriteLine("That command failed and changed nothing.");
                Console.WriteLine();
                continue;
            }

            if (!wasComplete && session.IsAdventureComplete)
            {
                Console.WriteLine(session.EndingTitle);
                Console.WriteLine();
            }

            switch (result)
            {
                case GameSession.CommandLineResult.QuitRequested:
                    return 0;
                case GameSession.CommandLineResult.SaveRequested:
                    Console.WriteLine($"Game saved to {session.SaveGame().SavePath}.");
                    Console.WriteLine();
                    break;
                case GameSession.CommandLineResult.LoadRequested:
                    // After a successful load, any orphaned-save-instance message comes first,
                    // then the location and encounter are announced again; otherwise the load
                    // result is printed.
                    var loaded = session.LoadSavedGame();
                    if (loaded == GameEngine.LoadResult.Success)
                    {
                        if (session.LastLoadOrphanedSaveInstanceMessage is { Length: > 0 } orphaned) Console.WriteLine(orphaned);
                        session.AnnounceCurrentLocation();
                        session.AnnounceCurrentEncounter();
                    }
                    else Console.WriteLine($"The game could not be loaded ({loaded}).");
                    break;
            }
        }
    }
}
