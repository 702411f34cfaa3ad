/*
 * Turns one typed player line into structured ParsedCommand values for the game to act on.
 * ExpandCommandLine splits the line into clauses with SplitChainedCommands, then runs three
 * rewrite passes in a fixed order: missing objects are borrowed from later clauses, verbless
 * clauses inherit an earlier verb, and runs of Press clauses share a trailing noun. Each pass
 * works out its decisions by calling Parse again on whole clauses. Parse classifies a single
 * clause by testing its first word against the static word sets in a fixed sequence, so an earlier
 * branch wins when a word belongs to several sets. Interpret and InterpretLine wrap the same path
 * for diagnostics, carrying the last mentioned noun from clause to clause for pronoun
 * substitution.
 */
using System.Text.RegularExpressions;

namespace Bratano.Core.Parsing;

/// <summary>
/// Holds no mutable state: every field is a read-only word table built once, so the public methods
/// can be called in any order.
/// </summary>
public static class CommandParser
{
    /// <summary>
    /// Words that count as movement only when a direction appears somewhere after them (see the
    /// check before route movement in Parse). "move" is also a manipulation verb, so "move north"
    /// becomes Move while "move crate" falls through to Manipulate.
    /// </summary>
    private static readonly HashSet<string> MovementVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "go", "move", "run", "walk", "jump", "crawl", "head", "travel", "proceed", "continue", "enter", "leave"
    };

    /// <summary>
    /// Verbs that become movement when any word after them is a route noun. "take" and "use" are
    /// included, so Parse excludes "use X with/on/into Y" and "take X from Y" from this route
    /// branch explicitly.
    /// </summary>
    private static readonly HashSet<string> RouteMovementVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "go", "walk", "run", "jump", "crawl", "head", "travel", "proceed", "enter", "leave", "take",
        "follow", "use", "cross", "climb", "clamber", "ascend", "descend", "step"
    };

    /// <summary>
    /// Any one of these among the words after a route verb is enough to turn the clause into
    /// movement through that route, e.g. "climb the ladder" becomes Move with Noun "ladder".
    /// </summary>
    private static readonly HashSet<string> RouteNouns = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "trail", "track", "way", "door", "doorway", "passage", "trapdoor",
        "portal", "gate", "arch", "opening", "tunnel", "drain", "culvert", "hatch",
        "ladder", "stairs", "steps", "staircase"
    };

    /// <summary>
    /// Matched only when the clause is this single word; "back" then becomes Move with Verb "back"
    /// and no direction.
    /// </summary>
    private static readonly HashSet<string> BackWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "back", "backtrack", "return"
    };

    /// <summary>
    /// Verbs parsed as Manipulate with an optional second object after "with", "on" or "into". For
    /// "use" and "lure" the two sides of that connector are swapped in the result.
    /// </summary>
    private static readonly HashSet<string> ManipulationVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "pull", "move", "lift", "drag", "shift", "cut", "chop", "hack", "clear", "use", "lure"
    };

    /// <summary>
    /// Verbs that act on a feature in the room; parsed as Manipulate with the whole remainder as
    /// Noun once one leading preposition is dropped.
    /// </summary>
    private static readonly HashSet<string> FeatureActionVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "knock", "smell", "sniff", "listen", "sit", "stand", "sleep"
    };

    /// <summary>
    /// Parsed as Use with the verb kept, so "drink potion" and "pour water into basin" share one
    /// command type and differ only in Verb and Target.
    /// </summary>
    private static readonly HashSet<string> ConsumableVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "drink", "quaff", "consume", "eat", "pour"
    };

    /// <summary>
    /// Also drives the look-at-self check, which turns "look at me" into the stats screen before
    /// any other look handling runs.
    /// </summary>
    private static readonly HashSet<string> LookVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "look", "examine", "inspect", "view", "x", "l"
    };

    /// <summary>
    /// "collect" is here too, but "collect production" is recognised earlier, in Parse, from the
    /// raw tokens.
    /// </summary>
    private static readonly HashSet<string> TakeVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "take", "get", "grab", "pick", "collect", "retrieve"
    };

    private static readonly HashSet<string> DropVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "drop", "discard"
    };

    private static readonly HashSet<string> EquipVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "equip", "wield", "ready", "wear", "don"
    };

    private static readonly HashSet<string> UnequipVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "unequip", "unwield", "sheathe", "stow", "remove", "doff"
    };

    /// <summary>
    /// Recognised only when it is the single word left in the noun position, so "take all" sets
    /// IsAll but "take all coins" does not.
    /// </summary>
    private static readonly HashSet<string> AllWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "everything"
    };

    /// <summary>
    /// Only a lone word opens the inventory; the one-letter "i" is also a typo-correction candidate
    /// for longer first words.
    /// </summary>
    private static readonly HashSet<string> InventoryWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "inventory", "inv", "i"
    };

    /// <summary>
    /// Matched as a lone word or as the last word after "show", e.g. "show my designs" with "my"
    /// already dropped as filler.
    /// </summary>
    private static readonly HashSet<string> DesignWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "designs", "design", "patterns", "designs", "formulas"
    };

    private static readonly HashSet<string> CraftVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "craft", "make", "build", "forge", "brew", "cook"
    };

    /// <summary>
    /// Not part of the typo-correction pool; recognised only as a lone word, as the last word after
    /// "show", or after "collect"/"claim" in the raw-token check at the top of Parse.
    /// </summary>
    private static readonly HashSet<string> ProductionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "production", "jobs", "queue", "orders"
    };

    private static readonly HashSet<string> GatherVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "gather", "mine", "harvest", "forage", "extract"
    };

    private static readonly HashSet<string> StatsWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "stats", "statistics", "attributes"
    };

    private static readonly HashSet<string> CastVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "cast", "invoke"
    };

    private static readonly HashSet<string> RechargeVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "recharge", "restore"
    };

    private static readonly HashSet<string> SearchVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "search", "rummage"
    };

    private static readonly HashSet<string> ShopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "wares", "shop", "browse"
    };

    private static readonly HashSet<string> BuyVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "buy", "purchase"
    };

    private static readonly HashSet<string> SellVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "sell", "trade"
    };

    private static readonly HashSet<string> PutVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "put", "place", "insert"
    };

    private static readonly HashSet<string> OpenVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "open"
    };

    private static readonly HashSet<string> CloseVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "close", "shut"
    };

    private static readonly HashSet<string> UnlockVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "unlock"
    };

    private static readonly HashSet<string> LockVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "lock"
    };

    private static readonly HashSet<string> LightVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "light", "ignite"
    };

    private static readonly HashSet<string> ReadVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "read", "peruse"
    };

    private static readonly HashSet<string> ExtinguishVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "extinguish", "snuff", "douse"
    };

    private static readonly HashSet<string> PressVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "press", "push", "touch", "activate"
    };

    private static readonly HashSet<string> AttackVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "attack", "punch", "kick", "hit", "strike", "stab", "slash", "smash"
    };

    private static readonly HashSet<string> FleeVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "flee", "escape", "retreat"
    };

    private static readonly HashSet<string> WaitVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "wait", "pause"
    };

    private static readonly HashSet<string> TalkVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "talk", "speak", "question", "greet"
    };

    private static readonly HashSet<string> SayVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "say"
    };

    private static readonly HashSet<string> NpcAboutVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "ask", "tell"
    };

    private static readonly HashSet<string> ByeVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "bye", "goodbye", "farewell"
    };

    /// <summary>
    /// Union of every command-word set; a word that sits in several sets appears once. Besides
    /// being the pool for typo repair, it is the test for "starts with a known command word" in
    /// ShouldKeepConnectorTargetAnd and ResolveSharedVerbs. Words outside it, such as "turn",
    /// "show", "claim", directions or route nouns, are never produced by typo repair and never
    /// count as a command word there.
    /// </summary>
    private static readonly HashSet<string> TypoCorrectableCommandWords = new(
        MovementVerbs
            .Concat(RouteMovementVerbs)
            .Concat(BackWords)
            .Concat(ManipulationVerbs)
            .Concat(FeatureActionVerbs)
            .Concat(ConsumableVerbs)
            .Concat(LookVerbs)
            .Concat(TakeVerbs)
            .Concat(DropVerbs)
            .Concat(EquipVerbs)
            .Concat(UnequipVerbs)
            .Concat(InventoryWords)
            .Concat(DesignWords)
            .Concat(CraftVerbs)
            .Concat(GatherVerbs)
            .Concat(StatsWords)
            .Concat(CastVerbs)
            .Concat(RechargeVerbs)
            .Concat(SearchVerbs)
            .Concat(ShopWords)
            .Concat(BuyVerbs)
            .Concat(SellVerbs)
            .Concat(PutVerbs)
            .Concat(OpenVerbs)
            .Concat(CloseVerbs)
            .Concat(UnlockVerbs)
            .Concat(LockVerbs)
            .Concat(LightVerbs)
            .Concat(ReadVerbs)
            .Concat(ExtinguishVerbs)
            .Concat(PressVerbs)
            .Concat(AttackVerbs)
            .Concat(FleeVerbs)
            .Concat(WaitVerbs)
            .Concat(TalkVerbs)
            .Concat(SayVerbs)
            .Concat(NpcAboutVerbs)
            .Concat(ByeVerbs),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Listed word by word rather than built from the other sets, so adding a verb to TakeVerbs or
    /// any other set does not by itself let it borrow a later clause's object in
    /// ResolveSharedObjects.
    /// </summary>
    private static readonly HashSet<string> ObjectBorrowingVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "take", "get", "grab", "pick", "drop", "discard", "equip", "wield", "ready",
        "unequip", "unwield", "sheathe", "stow", "put", "place", "insert", "unlock",
        "lock", "light", "ignite", "extinguish", "snuff", "douse", "open", "read",
        "peruse", "pull", "move", "lift", "drag", "shift", "cut", "chop", "hack",
        "clear", "use", "knock", "smell", "sniff", "listen", "sit", "sleep", "press",
        "push", "touch", "activate", "attack", "punch", "kick", "hit", "strike",
        "stab", "slash", "smash", "talk", "speak", "question", "greet", "craft", "make",
        "build", "forge", "brew", "cook", "gather", "mine", "harvest", "forage", "extract"
    };

    /// <summary>
    /// Parse splits a put clause at the first of these words: what comes before it is the item and
    /// what comes after it is the container.
    /// </summary>
    private static readonly HashSet<string> PutConnectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "in", "into", "on", "onto"
    };

    /// <summary>
    /// The first of these anywhere in a look clause makes it a container listing with the words
    /// after it as Target; words before it are discarded.
    /// </summary>
    private static readonly HashSet<string> LookInConnectors = new(StringComparer.OrdinalIgnoreCase)
    {
        // "show items in chest" is a container listing request, not an
        // inspect-the-contents compound.
        "in", "inside"
    };

    /// <summary>
    /// "inside" and "outside" count as directions, so "go inside" is Move. This set is also the
    /// candidate list for direction typo matching in TryResolveDirection.
    /// </summary>
    private static readonly HashSet<string> Directions = new(StringComparer.OrdinalIgnoreCase)
    {
        "north", "south", "east", "west",
        "northeast", "northwest", "southeast", "southwest",
        "up", "down", "inside", "outside"
    };

    /// <summary>
    /// Applied to every token in Parse by NormalizeToken, wherever the token sits, and to the word
    /// after "and" in ShouldKeepConnectorTargetAnd. A lone "s" or "e" inside an item phrase is
    /// therefore read as a direction too.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["n"] = "north",
        ["s"] = "south",
        ["e"] = "east",
        ["w"] = "west",
        ["ne"] = "northeast",
        ["nw"] = "northwest",
        ["se"] = "southeast",
        ["sw"] = "southwest",
        ["u"] = "up",
        ["d"] = "down",
        ["upstairs"] = "up",
        ["downstairs"] = "down"
    };

    /// <summary>
    /// Dropped after first-word typo repair but before branch selection, except for the "to" and
    /// "at" kept for say, sell and cast. "me" is filler, which is why the self-look check in Parse
    /// reads the unfiltered word list. "that" and "this" are also replaced as pronouns in
    /// SubstitutePronoun, which InterpretLine runs before Parse.
    /// </summary>
    private static readonly HashSet<string> FillerWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "to", "the", "exit", "towards", "toward", "at", "a", "an", "please", "can", "could", "would",
        "you", "that", "this", "these", "those", "some", "my", "me", "just", "now"
    };

    /// <summary>
    /// Only a clause that parses and begins with one of these verbs passes its verb on to a
    /// following verbless clause in ResolveSharedVerbs.
    /// </summary>
    private static readonly HashSet<string> VerbSharingVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "take", "get", "grab", "pick", "drop", "discard", "unlock", "lock", "light", "ignite",
        "extinguish", "snuff", "douse", "open", "look", "examine", "inspect", "view", "press", "push",
        "touch", "activate", "talk", "speak"
    };

    /// <summary>True when the token is a cardinal or special direction the player can travel.</summary>
    public static bool IsDirection(string token) => Directions.Contains(token);

    /// <summary>
    /// Splits new-verb chains while preserving verbs intentionally shared by
    /// the first member of the chain: "take candle and lantern".
    /// Commas and full stops also separate chained commands; periods are a
    /// player-friendly way to write a full stop without ending the line.
    /// </summary>
    public static List<string> SplitChainedCommands(string input, IEnumerable<string>? protectedPhrases = null)
    {
        // Compound item names, such as "bandages and antiseptic" or a task from
        // the richer practice script, act as opaque parser tokens while every
        // genuine connector around them remains eligible for normal handling.
        if (protectedPhrases is not null)
        {
            // Only phrases that contain " and " need masking. They are taken once each, ignoring
            // case, longest first: once a long phrase has had its "and" masked, a shorter phrase
            // inside it can no longer match there and split it differently.
            foreach (var phrase in protectedPhrases
                .Where(phrase => phrase.Contains(" and ", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(phrase => phrase.Length))
            {
                // The lookarounds stop a phrase from matching when a Unicode letter or digit
                // touches either end, so a phrase cannot match inside a longer word on either
                // side.
                var protectedAnd = @"(?<![\p{L}\p{N}])" + Regex.Escape(phrase) + @"(?![\p{L}\p{N}])";
                // Inside each match only whole-word "and" is replaced by the placeholder, so the
                // word loop below never sees it as a separate "and" token. The placeholder is
                // turned back into a lowercase "and" when a clause is emitted, so the original
                // casing of that word is lost.
                input = Regex.Replace(
                    input,
                    protectedAnd,
                    match => Regex.Replace(match.Value, @"\band\b", "__bratano_compound_and__", RegexOptions.IgnoreCase),
                    RegexOptions.IgnoreCase);
            }
        }

        var commands = new List<string>();

        // Commas and full stops split first and each piece is scanned separately. Empty pieces are
        // removed, so ",," or "..." contributes no clause.
        foreach (var sentence in input.Split([',', '.'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the space character only; other whitespace stays inside a word.
            var words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var current = new List<string>();

            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];

                // Only a standalone "and" token acts as a connector; "and," never reaches here
                // because commas were split off already.
                if (word.Equals("and", StringComparison.OrdinalIgnoreCase))
                {
                    if (ShouldKeepConnectorTargetAnd(current, words, i))
                    {
                        current.Add(word);
                        continue;
                    }

                    // A leading "and" or a doubled "and and" has nothing to flush, so no empty
                    // clause is produced.
                    if (current.Count > 0)
                    {
                        // Restores masked compound names before the clause leaves this method, so
                        // callers never see the placeholder.
                        commands.Add(string.Join(' ', current).Replace(
                            "__bratano_compound_and__",
                            "and",
                            StringComparison.Ordinal));
                        current.Clear();
                    }

                    continue;
                }

                current.Add(word);
            }

            if (current.Count > 0)
            {
                commands.Add(string.Join(' ', current).Replace(
                    "__bratano_compound_and__",
                    "and",
                    StringComparison.Ordinal));
            }
        }

        // The list is empty when the input is empty or consists only of spaces, separators and
        // "and"; ExpandCommandLine falls back to the raw input in that case.
        return commands;
    }

    /// <summary>
    /// Decides whether an "and" stays inside the current clause. The instrument word may sit
    /// anywhere earlier in the clause. For "unlock door with key and lever" the clause so far holds
    /// "with" and "lever" is not a command word, so "and" is kept. For "unlock door with key and
    /// open chest" the word "open" is a command word, so the clause splits.
    /// </summary>
    private static bool ShouldKeepConnectorTargetAnd(
        IReadOnlyList<string> current,
        IReadOnlyList<string> words,
        int andIndex)
    {
        // After "with" or "using", an "and" followed by a word that is not a
        // command word joins a second instrument instead of starting a new
        // command: "unlock door with key and lever".
        if (andIndex + 1 >= words.Count
            || !current.Any(word =>
                word.Equals("with", StringComparison.OrdinalIgnoreCase)
                || word.Equals("using", StringComparison.OrdinalIgnoreCase)))
        {
            // An "and" that ends the line, or a clause without "with" or "using", always splits.
            return false;
        }

        // Trim removes whitespace other than spaces, which can remain in a word because the split
        // above is on spaces only.
        var continuation = words[andIndex + 1].Trim();
        if (DirectionAbbreviations.TryGetValue(continuation, out var expanded))
            continuation = expanded;

        // A direction after "and" is a second player intention, so the
        // clause is split there.
        if (Directions.Contains(continuation))
            return false;

        // The next word is typo-repaired before the test, so "opne" counts as "open" when that is
        // its single close match, and the clause splits there.
        continuation = ResolveCommandWordTypo(continuation);
        return !TypoCorrectableCommandWords.Contains(continuation);
    }

    /// <summary>
    /// Lets a command without an object borrow the object of a following
    /// command: "take and light the torch" takes the torch before lighting it.
    /// A clause which already carries an object, a target or "all" is never
    /// rewritten.
    /// </summary>
    public static List<string> ResolveSharedObjects(List<string> subCommands)
    {
        // Works on a copy, so the caller's list is left unchanged.
        var resolved = new List<string>(subCommands);

        for (var i = 0; i < resolved.Count; i++)
        {
            // Normalized text is used only for the checks below; a clause that is rewritten
            // becomes just the verb plus the borrowed object, and clauses that are not rewritten
            // keep their original text.
            var normalized = NaturalLanguageNormalizer.NormalizeClause(resolved[i]);
            var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var verb = words.FirstOrDefault();
            // A one-word clause such as a lone misspelt verb is not repaired, so it is not found
            // in the borrowing set and borrows nothing.
            if (verb is not null && words.Length > 1)
            {
                // Typo repair runs only after clause normalization and only
                // for clauses of more than one word.
                verb = ResolveCommandWordTypo(verb);
            }

            // Skips clauses whose verb is not allowed to borrow, including empty clauses, where
            // the verb is null.
            if (verb is null || !ObjectBorrowingVerbs.Contains(verb))
                continue;

            // A clause that already has a Noun, a Target or IsAll keeps its own object.
            var command = Parse(normalized);
            if (command.Noun is not null
                || command.Target is not null
                || command.IsAll)
            {
                continue;
            }

            // Scans forward for the first later clause that has an object, skipping clauses that
            // have none, and prefers that clause's Target over its Noun. For "unlock and open
            // gate", "open gate" parses as Open with Target "gate", so the first clause becomes
            // "unlock gate".
            for (var lookAhead = i + 1; lookAhead < resolved.Count; lookAhead++)
            {
                var following = Parse(resolved[lookAhead]);
                var sharedObject = following.Target ?? following.Noun;
                if (sharedObject is null)
                    continue;

                // Uses the typo-repaired verb, so a misspelt verb is written back corrected in the
                // rewritten clause.
                resolved[i] = $"{verb} {sharedObject}";
                break;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Lets a chained clause which does not parse on its own reuse the earlier
    /// command's verb, so "take candle and lantern" becomes "take lantern" for
    /// the second clause. Clauses starting with a known command word are never
    /// prefixed, and follow-ups that still do not parse remain unknown.
    /// Shared-object bundles are resolved first so "take torch and light" is
    /// not completed as "take light" through this verb-sharing pass.
    /// </summary>
    public static List<string> ResolveSharedVerbs(List<string> subCommands)
    {
        // Works on a copy; clauses are only ever replaced, never inserted or removed.
        var resolved = new List<string>(subCommands);
        // The verb of the immediately preceding parsed clause. It is cleared after any clause that
        // does not qualify, so a verb never reaches across an unrelated command.
        string? sharedVerb = null;

        for (var i = 0; i < resolved.Count; i++)
        {
            var normalized = NaturalLanguageNormalizer.NormalizeClause(resolved[i]);
            var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var explicitVerb = words.FirstOrDefault();
            if (explicitVerb is not null && words.Length > 1)
            {
                // A mistyped command word still counts as that command, so it
                // does not inherit the previous verb.
                explicitVerb = ResolveCommandWordTypo(explicitVerb);
            }

            // Parse normalizes again internally; the result decides both whether this clause needs
            // a verb and whether it can pass one on.
            var command = Parse(normalized);

            // An unparsed clause inherits the previous verb, unless it begins
            // with a known command word.
            if (command.Type == CommandType.Unknown
                && sharedVerb is not null
                && normalized.Length > 0
                && (explicitVerb is null || !TypoCorrectableCommandWords.Contains(explicitVerb)))
            {
                // Built from the normalized text, not the raw clause.
                var inherited = $"{sharedVerb} {normalized}";
                // The prefixed clause is used only if it parses; otherwise the original clause is
                // left as it is and still parses as Unknown later.
                if (Parse(inherited).Type != CommandType.Unknown)
                {
                    // The continue below skips the sharedVerb update, so the verb keeps flowing.
                    // For "take candle and lantern and lamp" both "lantern" and "lamp" become take
                    // clauses.
                    resolved[i] = inherited;
                    continue;
                }
            }

            // Only a clause that parses and begins with a verb from VerbSharingVerbs starts a new
            // shared verb; every other clause clears it.
            sharedVerb = command.Type != CommandType.Unknown
                && explicitVerb is not null
                && VerbSharingVerbs.Contains(explicitVerb)
                ? explicitVerb
                : null;
        }

        return resolved;
    }

    /// <summary>
    /// Lets one explicit press command act as a search set, e.g.
    /// "press north and south exits" or "press exit and entrance buttons".
    /// Earlier Press commands with a one-word noun inherit the last word of
    /// the final Press noun.
    /// </summary>
    public static List<string> ResolveSharedPressNouns(List<string> subCommands)
    {
        // Works on a copy; only earlier members of a run are extended, never the last one.
        var resolved = new List<string>(subCommands);
        var start = 0;

        // Each pass of this loop handles one maximal run of consecutive Press clauses that begins
        // at start; a clause that is not Press forms a run of one and is skipped.
        while (start < resolved.Count)
        {
            var end = start;
            // The run grows only while both its first clause and the next clause parse as Press.
            while (end + 1 < resolved.Count
                && Parse(resolved[start]).Type == CommandType.Press
                && Parse(resolved[end + 1]).Type == CommandType.Press)
            {
                end++;
            }

            // A single Press clause has no partner to share a noun with.
            if (end > start)
            {
                // The last clause of the run supplies the shared word, and only when its noun has
                // at least two words.
                var canonical = Parse(resolved[end]).Noun;
                var canonicalNoun = canonical?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
                if (canonicalNoun.Length > 1)
                {
                    // For "press north and south exits" the verb pass has already made the clauses
                    // "press north" and "press south exits". The last word "exits" is appended to
                    // "press north", whose noun is one word, giving "press north exits". Nouns of
                    // two or more words are left alone.
                    var plural = canonicalNoun[^1];
                    for (var i = start; i < end; i++)
                    {
                        var noun = Parse(resolved[i]).Noun;
                        var nounWordCount = noun?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
                        if (nounWordCount == 1)
                            resolved[i] = $"{resolved[i]} {plural}";
                    }
                }
            }

            // Continues after the run, so each clause belongs to at most one run.
            start = end + 1;
        }

        return resolved;
    }

    /// <summary>
    /// The passes run in this order because the verb pass must not supply a verb to a clause that
    /// the object pass would have completed, and the press pass needs the Press verbs that the verb
    /// pass has filled in.
    /// </summary>
    public static List<string> ExpandCommandLine(string input, IEnumerable<string>? protectedPhrases = null)
    {
        var expanded = ResolveSharedPressNouns(ResolveSharedVerbs(ResolveSharedObjects(SplitChainedCommands(input, protectedPhrases))));
        // When splitting produced nothing but the input had content (for example a lone "and"),
        // the trimmed input is returned as one clause so callers still get a command to parse.
        if (expanded.Count == 0 && !string.IsNullOrWhiteSpace(input))
            expanded.Add(input.Trim());
        return expanded;
    }

    /// <summary>
    /// Replaces pronouns with the last noun which was "mentioned" in a prior command.
    /// Example: take key and put it in chest
    /// </summary>
    public static string SubstitutePronoun(string input, string? lastReferencedNoun)
    {
        // With no remembered noun the input is returned unchanged, without any whitespace cleanup.
        if (string.IsNullOrEmpty(lastReferencedNoun))
            return input;

        // Only whole space-separated words are compared, ignoring case, so "it." with punctuation
        // attached is not replaced. Every occurrence is replaced, the noun may be several words,
        // and the result is joined back with single spaces.
        var substituted = input
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Equals("it", StringComparison.OrdinalIgnoreCase) ||
                         w.Equals("him", StringComparison.OrdinalIgnoreCase) ||
                         w.Equals("her", StringComparison.OrdinalIgnoreCase) ||
                         w.Equals("them", StringComparison.OrdinalIgnoreCase) ||
                         w.Equals("that", StringComparison.OrdinalIgnoreCase) ||
                         w.Equals("this", StringComparison.OrdinalIgnoreCase)
                ? lastReferencedNoun
                : w);

        return string.Join(' ', substituted);
    }

    /// <summary>
    /// Trims only trailing ! ? ; : characters and then expands abbreviations, so "n!" becomes
    /// "north".
    /// </summary>
    private static string NormalizeToken(string token)
    {
        var cleaned = token.TrimEnd('!', '?', ';', ':');
        return DirectionAbbreviations.TryGetValue(cleaned, out var direction)
            ? direction
            : cleaned;
    }

    /// <summary>
    /// Branch order is significant: each check returns as soon as it matches, so a verb found in
    /// several sets is handled by the first branch that tests it.
    /// </summary>
    public static ParsedCommand Parse(string input)
    {
        // Raw tokens are checked before normalization.
        var everyToken = input.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('!', '?', '.', ',', ';', ':', '"', '\''))
            .ToList();

        // "collect production", "claim jobs":
        if (everyToken.Count >= 2 && (everyToken[0] == "collect" || everyToken[0] == "claim") &&
            ProductionWords.Contains(everyToken[^1]))
            return new ParsedCommand { Type = CommandType.CollectProduction };

        // Everything from here on works on the normalized clause.
        input = NaturalLanguageNormalizer.NormalizeClause(input);

        // Easter eggs: MUD password phrases (exact single-command match, and
        // nothing else may shadow them).
        var phraseOnly = input.Trim().TrimEnd('!', '?', '.', ',', ';', ':').ToLowerInvariant();
        if (phraseOnly is "xyzzy" or "plugh" or "plover" or "hello sailor")
            return new ParsedCommand { Type = CommandType.EasterEgg, Noun = phraseOnly };

        var everyWord = input.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('!', '?', '.', ',', ';', ':', '"', '\''))
            .ToList();

        // Profanity gets its own response, except inside say/ask/tell where
        // it is part of the spoken words.
        var hasProfanity = everyWord.Any(word =>
            word is "fuck" or "fucks" or "fucked" or "fucker" or "fuckers" or "fucking");
        // Uses the first word before typo repair, so only an exact say, ask or tell protects the
        // spoken words.
        var sayOrAbout = everyWord.Count > 0 && (SayVerbs.Contains(everyWord[0]) || NpcAboutVerbs.Contains(everyWord[0]));
        if (hasProfanity && !sayOrAbout)
            return new ParsedCommand { Type = CommandType.Profanity };

        // Lowercased, abbreviations expanded, and tokens that were only trimmed punctuation
        // removed.
        var words = input
            .Trim()
            .ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeToken)
            .Where(t => t.Length > 0)
            .ToList();

        // A one-word clause is not typo-repaired here; a lone direction typo is handled by
        // TryResolveDirection below, but a lone misspelt verb stays unknown.
        if (words.Count > 1)
            words[0] = ResolveCommandWordTypo(words[0]);

        var firstWord = words.FirstOrDefault();
        // Decided from the typo-repaired first word, before filler removal.
        var keepToForSayOrSell = firstWord is not null && (SayVerbs.Contains(firstWord) || SellVerbs.Contains(firstWord));
        var keepAtForCast = firstWord is not null && CastVerbs.Contains(firstWord);
        // Filler words are dropped. "to" is kept after say and sell so the listener or shopkeeper
        // can be split off, and "at" is kept after cast so the target can be split off.
        var tokens = words
            .Where(t => !FillerWords.Contains(t) || (keepToForSayOrSell && t.Equals("to", StringComparison.OrdinalIgnoreCase)) || (keepAtForCast && t.Equals("at", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Looking at yourself ("look at me", "examine myself") shows the
        // stats screen.
        if (words.Count >= 2
            && LookVerbs.Contains(words[0])
            && words.Skip(1).Any(token => token is "me" or "myself" or "self"))
        {
            // Verb is always "examine", whichever look word was typed.
            return new ParsedCommand { Type = CommandType.Stats, Verb = "examine" };
        }

        // A clause made only of filler words, such as "the", is Unknown.
        if (tokens.Count == 0)
            return new ParsedCommand { Type = CommandType.Unknown };

        // Bare direction, e.g. "north", "down", or the abbreviation "n".
        if (tokens.Count == 1 && TryResolveDirection(tokens[0], out var directionOnly))
            return new ParsedCommand
            {
                Type = CommandType.Move,
                Direction = directionOnly
            };

        // Bare "back"/"return" and bare "leave" are movement.
        if (tokens.Count == 1 && BackWords.Contains(tokens[0]))
            return new ParsedCommand { Type = CommandType.Move, Verb = "back" };

        // Bare "leave" is Move; "leave" with more words is handled by the route branches further
        // down.
        if (tokens.Count == 1 && tokens[0].Equals("leave", StringComparison.OrdinalIgnoreCase))
            return new ParsedCommand { Type = CommandType.Move, Verb = "leave" };

        // Bare inventory variants.
        if (tokens.Count == 1 && InventoryWords.Contains(tokens[0]))
            return new ParsedCommand
            {
                Type = CommandType.Inventory
            };

        // Bare designs variants, and "show designs".
        if (tokens.Count == 1 && DesignWords.Contains(tokens[0]))
            return new ParsedCommand
            {
                Type = CommandType.Designs
            };

        // "show" is in no command set, so it is recognised only here and in the production check
        // below.
        if (tokens.Count > 1
            && tokens[0] == "show"
            && DesignWords.Contains(tokens[^1]))
        {
            return new ParsedCommand
            {
                Type = CommandType.Designs
            };
        }

        // Bare production queue paging.
        if (tokens.Count == 1 && ProductionWords.Contains(tokens[0])
            || tokens.Count > 1
            && tokens[0] == "show"
            && ProductionWords.Contains(tokens[^1]))
        {
            // Because && binds tighter than ||, the condition above is a lone production word, or
            // "show" with a production word last.
            return new ParsedCommand
            {
                Type = CommandType.Production
            };
        }

        // Bare stats variants.
        if (tokens.Count == 1 && StatsWords.Contains(tokens[0]))
            return new ParsedCommand
            {
                Type = CommandType.Stats
            };

        // Bare shop listing.
        if (tokens.Count == 1 && ShopWords.Contains(tokens[0]))
            return new ParsedCommand
            {
                Type = CommandType.Shop
            };

        // The first token after filler removal and first-word typo repair decides every branch
        // below.
        var verb = tokens[0];
        // The first token after the verb that is a direction, or its single close typo. It is
        // computed for every clause but read only by the movement-with-direction check.
        string? resolvedDirectionFromVerbTail = tokens
            .Skip(1)
            .Select(token => TryResolveDirection(token, out var direction) ? direction : null)
            .FirstOrDefault(resolved => resolved is not null);

        // The whole remainder, connectors included, is passed on as the recipe name.
        if (CraftVerbs.Contains(verb))
        {
            var recipe = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Craft,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(recipe) ? null : recipe
            };
        }

        if (GatherVerbs.Contains(verb))
        {
            var resource = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Gather,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(resource) ? null : resource
            };
        }

        // "buy [N of] item": the whole remainder is passed on as the item.
        if (BuyVerbs.Contains(verb))
        {
            var item = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Buy,
                Noun = string.IsNullOrWhiteSpace(item) ? null : item
            };
        }

        // Only a one-word name after "to" is dropped: "sell sword to smith" sells "sword", while a
        // longer name after "to" stays part of the item.
        if (SellVerbs.Contains(verb))
        {
            // A trailing "to <shopkeeper>" is dropped from the item.
            var rest = tokens.Skip(1).ToList();
            if (rest.Count > 1
                && rest[^2].Equals("to", StringComparison.OrdinalIgnoreCase))
            {
                rest = rest.Take(rest.Count - 2).ToList();
            }

            var item = string.Join(' ', rest);
            return new ParsedCommand
            {
                Type = CommandType.Sell,
                Noun = string.IsNullOrWhiteSpace(item) ? null : item
            };
        }

        // "turn on/off [the] <device>" — switching a device is a Light or
        // Extinguish on it.
        if (verb.Equals("turn", StringComparison.OrdinalIgnoreCase) && tokens.Count > 1)
        {
            // "turn" without "on" or "off" after it falls through to the remaining checks.
            var state = tokens[1];
            if (state.Equals("on", StringComparison.OrdinalIgnoreCase))
            {
                var device = string.Join(' ', tokens.Skip(2));
                return new ParsedCommand
                {
                    Type = CommandType.Light,
                    Noun = string.IsNullOrWhiteSpace(device) ? null : device
                };
            }

            if (state.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                var device = string.Join(' ', tokens.Skip(2));
                return new ParsedCommand
                {
                    Type = CommandType.Extinguish,
                    Noun = string.IsNullOrWhiteSpace(device) ? null : device
                };
            }
        }

        // "light taper with holder": the part after "with" becomes the target.
        if (LightVerbs.Contains(verb))
        {
            // The search starts at index 1 so the verb itself is never treated as "with". For
            // "light taper with holder" the index is 2, so the device is "taper" and the target is
            // "holder"; without "with" the whole tail is the device.
            var withAt = tokens.FindIndex(1, t => t.Equals("with", StringComparison.OrdinalIgnoreCase));
            var device = string.Join(' ', tokens.Skip(1).Take(withAt < 0 ? tokens.Count - 1 : withAt - 1));
            var receptacle = withAt < 0 ? null : string.Join(' ', tokens.Skip(withAt + 1));
            return new ParsedCommand
            {
                Type = CommandType.Light,
                Noun = string.IsNullOrWhiteSpace(device) ? null : device,
                Target = string.IsNullOrWhiteSpace(receptacle) ? null : receptacle
            };
        }

        if (ReadVerbs.Contains(verb))
        {
            var item = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Read,
                Noun = string.IsNullOrWhiteSpace(item) ? null : item
            };
        }

        if (ExtinguishVerbs.Contains(verb))
        {
            var device = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Extinguish,
                Noun = string.IsNullOrWhiteSpace(device) ? null : device
            };
        }

        // A direction anywhere in the tail wins, e.g. "move crate north" is Move north, and this
        // runs before the manipulation branch that would otherwise take "move".
        if (MovementVerbs.Contains(verb) && resolvedDirectionFromVerbTail is not null)
            return new ParsedCommand
            {
                Type = CommandType.Move,
                Direction = resolvedDirectionFromVerbTail
            };

        // Strips route prepositions so "go through path" yields Noun "path".
        var routeMovementTokens = tokens
            .Skip(1)
            .Where(t => !t.Equals("through", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("along", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("into", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("over", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("across", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("onto", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Movement verbs which name a route item can intentionally move through,
        // such as "go through path" or "walk along tracks".
        if (RouteMovementVerbs.Contains(verb)
            && routeMovementTokens.Any(t => RouteNouns.Contains(t))
            && !(verb == "use" && tokens.Skip(1).Any(t => t is "with" or "on" or "into"))
            && !(TakeVerbs.Contains(verb) && FindTakeFromConnector(tokens.Skip(1).ToList()).fromIndex >= 0))
        {
            // Verb is kept so the movement handler can tell "climb" from "enter" for the same
            // route noun.
            return new ParsedCommand
            {
                Type = CommandType.Move,
                Noun = string.Join(' ', routeMovementTokens),
                Verb = verb
            };
        }

        // Generic movement verbs with a direction or route-word target.
        if ((verb.Equals("enter", StringComparison.OrdinalIgnoreCase)
             || verb.Equals("leave", StringComparison.OrdinalIgnoreCase)
             || verb.Equals("jump", StringComparison.OrdinalIgnoreCase))
            && routeMovementTokens.Count > 0)
        {
            // Any remaining word is accepted here, not only route nouns, so "enter cottage" is
            // Move with Noun "cottage".
            return new ParsedCommand
            {
                Type = CommandType.Move,
                Noun = string.Join(' ', routeMovementTokens),
                Verb = verb
            };
        }

        // Plain "use X" is a Use command; "use key on door" and "use key
        // with door" fall through to manipulation below.
        if (verb.Equals("use", StringComparison.OrdinalIgnoreCase))
        {
            // With "with", "on" or "into" present, "use" is not returned here and continues to the
            // manipulation branch.
            if (!tokens.Skip(1).Any(t => t.Equals("with", StringComparison.OrdinalIgnoreCase)
                || t.Equals("on", StringComparison.OrdinalIgnoreCase)
                || t.Equals("into", StringComparison.OrdinalIgnoreCase)))
            {
                var useTarget = string.Join(' ', tokens.Skip(1));
                return new ParsedCommand
                {
                    Type = CommandType.Use,
                    Verb = verb,
                    Noun = string.IsNullOrWhiteSpace(useTarget) ? null : useTarget
                };
            }
        }

        // "drink potion" / "pour water into basin".
        if (ConsumableVerbs.Contains(verb))
        {
            // The first "into", "in" or "on" splits the tail: "pour water into basin" gives Noun
            // "water" and Target "basin".
            var rest = tokens.Skip(1).ToList();
            var connectorIndex = rest.FindIndex(token =>
                token.Equals("into", StringComparison.OrdinalIgnoreCase)
                || token.Equals("in", StringComparison.OrdinalIgnoreCase)
                || token.Equals("on", StringComparison.OrdinalIgnoreCase));
            var subject = string.Join(' ', rest.Take(connectorIndex >= 0 ? connectorIndex : rest.Count));
            var container = connectorIndex < 0 ? null : string.Join(' ', rest.Skip(connectorIndex + 1));
            return new ParsedCommand
            {
                Type = CommandType.Use,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(subject) ? null : subject,
                Target = string.IsNullOrWhiteSpace(container) ? null : container
            };
        }

        // "knock door", "sit chair", etc. are manipulations of a feature.
        if (FeatureActionVerbs.Contains(verb))
        {
            // Runs before the manipulation branch, so these verbs never get a second object.
            var rest = tokens.Skip(1).ToList();

            // A leading "on", "in", "inside", "beside" or "near" is dropped:
            // "sit on the stool" sits the stool.
            if (rest.Count > 0
                && rest[0] is "on" or "in" or "inside" or "beside" or "near")
                rest.RemoveAt(0);

            var featureTarget = string.Join(' ', rest);
            return new ParsedCommand
            {
                Type = CommandType.Manipulate,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(featureTarget) ? null : featureTarget
            };
        }

        // "pull cord", "use lever on door", "move movable wall", etc.
        var pushShut = verb.Equals("push", StringComparison.OrdinalIgnoreCase)
                       && tokens.Count > 2
                       && (tokens[^1].Equals("closed", StringComparison.OrdinalIgnoreCase)
                           || tokens[^1].Equals("shut", StringComparison.OrdinalIgnoreCase));
        // "push" is not a manipulation verb; only "push X closed" or "push X shut" with at least
        // three tokens is handled here, and other push clauses reach the Press branch.
        if (ManipulationVerbs.Contains(verb) || pushShut)
        {
            var rest = tokens.Skip(1).ToList();
            // The first of the three connectors splits the tail into the two objects.
            var connectorIndex = rest.FindIndex(t =>
                t.Equals("with", StringComparison.OrdinalIgnoreCase)
                || t.Equals("on", StringComparison.OrdinalIgnoreCase)
                || t.Equals("into", StringComparison.OrdinalIgnoreCase));

            var beforeConnector = connectorIndex < 0
                ? rest
                : rest.Take(connectorIndex).ToList();

            var afterConnector = connectorIndex < 0
                ? new List<string>()
                : rest.Skip(connectorIndex + 1).ToList();

            // For "use key on door" the roles swap: Noun becomes "door", the thing acted on, and
            // Target becomes "key", the instrument.
            var rolesSwapped = (verb.Equals("use", StringComparison.OrdinalIgnoreCase)
                              || verb.Equals("lure", StringComparison.OrdinalIgnoreCase))
                             && connectorIndex >= 0;
            var manipulationNounTokens = rolesSwapped ? afterConnector : beforeConnector;

            // "pull hatch open" yields Noun "hatch"; the trailing state word is dropped only when
            // something remains before it.
            if (manipulationNounTokens.Count > 1 && verb.Equals("pull", StringComparison.OrdinalIgnoreCase) &&
                manipulationNounTokens[^1].Equals("open", StringComparison.OrdinalIgnoreCase))
                manipulationNounTokens.RemoveAt(manipulationNounTokens.Count - 1);

            // Likewise "push door shut" yields Noun "door".
            if (manipulationNounTokens.Count > 1 && verb.Equals("push", StringComparison.OrdinalIgnoreCase))
            {
                if (manipulationNounTokens[^1].Equals("closed", StringComparison.OrdinalIgnoreCase) ||
                    manipulationNounTokens[^1].Equals("shut", StringComparison.OrdinalIgnoreCase))
                    manipulationNounTokens.RemoveAt(manipulationNounTokens.Count - 1);
            }

            // Empty when there is no connector, which leaves Target null.
            var manipulationTargetTokens = connectorIndex < 0
                ? new List<string>()
                : rolesSwapped
                    ? beforeConnector
                    : afterConnector;

            var manipulationNounText = string.Join(' ', manipulationNounTokens);
            var manipulationTargetText = string.Join(' ', manipulationTargetTokens);
            return new ParsedCommand
            {
                Type = CommandType.Manipulate,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(manipulationNounText) ? null : manipulationNounText,
                Target = string.IsNullOrWhiteSpace(manipulationTargetText) ? null : manipulationTargetText
            };
        }

        if (LookVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();

            // Accept common natural wording:
            // "look through port", "look out window", as well as
            // ordinary "look into chest" and "look at chest".
            if (rest.Count > 1)
            {
                // The leading preposition is dropped only when more words follow, so a lone "look
                // out" keeps "out" as its target.
                if (rest[0].Equals("through", StringComparison.OrdinalIgnoreCase)
                    || rest[0].Equals("past", StringComparison.OrdinalIgnoreCase)
                    || rest[0].Equals("out", StringComparison.OrdinalIgnoreCase))
                    rest.RemoveAt(0);
            }

            // Because "in"/"inside" is checked before directions, a lone "look inside" becomes a
            // Look with a null Target rather than a directional look.
            var inIndex = rest.FindIndex(t => LookInConnectors.Contains(t));
            if (inIndex != -1)
            {
                var containerTokens = rest.Skip(inIndex + 1).ToList();
                var containerTarget = containerTokens.Count > 0 ? string.Join(' ', containerTokens) : null;
                return new ParsedCommand
                {
                    Type = CommandType.Look,
                    Target = containerTarget
                };
            }

            // A bare look describes the surroundings.
            if (rest.Count == 0)
                return new ParsedCommand
                {
                    Type = CommandType.Look
                };

            // "look north" or a single close typo of a direction becomes a directional Look.
            if (rest.Count == 1 && TryResolveDirection(rest[0], out var directionalLook))
                return new ParsedCommand
                {
                    Type = CommandType.Look,
                    Direction = directionalLook
                };

            var target = string.Join(' ', rest);
            // Any other tail becomes an Examine of the whole remaining phrase.
            return new ParsedCommand
            {
                Type = CommandType.Examine,
                Noun = target
            };
        }

        if (OpenVerbs.Contains(verb))
        {
            var target = string.Join(' ', tokens.Skip(1));
            // Open with nothing after it is Unknown rather than an Open with no target.
            if (!string.IsNullOrWhiteSpace(target))
                return new ParsedCommand
                {
                    Type = CommandType.Open,
                    Target = target
                };

            return new ParsedCommand
            {
                Type = CommandType.Unknown
            };
        }

        if (CloseVerbs.Contains(verb))
        {
            var target = string.Join(' ', tokens.Skip(1));
            // Same rule as Open: a bare close is Unknown.
            if (!string.IsNullOrWhiteSpace(target))
                return new ParsedCommand
                {
                    Type = CommandType.Close,
                    Target = target
                };

            return new ParsedCommand
            {
                Type = CommandType.Unknown
            };
        }

        if (TakeVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();

            // Finds "from" or "out of"; the returned length tells how many connector tokens to
            // skip.
            var (fromIndex, fromLength) = FindTakeFromConnector(rest);

            if (fromIndex == -1)
            {
                if (rest.Count == 1 && AllWords.Contains(rest[0]))
                    return new ParsedCommand
                    {
                        Type = CommandType.Take,
                        IsAll = true
                    };

                // "take 2 of apples": extract the quantity, singularize
                // so the generic name resolver matches one apple.
                var takeNoun = string.Join(' ', rest);
                // For "take 2 of apples", ExtractItemQuantity returns 2 and "apple". The null test
                // uses the joined text, while the returned noun is the singularized one.
                var (takeCount, singularTakeNoun) = ExtractItemQuantity(rest);
                return new ParsedCommand
                {
                    Type = CommandType.Take,
                    Noun = string.IsNullOrWhiteSpace(takeNoun) ? null : singularTakeNoun,
                    Quantity = takeCount
                };
            }

            // For "take 3 coins out of purse" the connector starts at index 2 with length 2, so
            // the noun tokens are "3 coins", giving quantity 3 and "coin", and the target is
            // "purse".
            var nounTokens = rest.Take(fromIndex).ToList();
            var sourceTokens = rest.Skip(fromIndex + fromLength).ToList();
            var (quantity, nounText) = ExtractItemQuantity(nounTokens);
            var noun = nounTokens.Count > 0 ? nounText : null;
            var target = sourceTokens.Count > 0 ? string.Join(' ', sourceTokens) : null;
            // "take all from chest" sets IsAll with Target "chest" and a null Noun.
            var isAll = nounTokens.Count == 1 && AllWords.Contains(nounTokens[0]);

            return new ParsedCommand
            {
                Type = CommandType.Take,
                Noun = isAll ? null : noun,
                Target = target,
                IsAll = isAll,
                Quantity = quantity
            };
        }

        if (DropVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            if (rest.Count == 1 && AllWords.Contains(rest[0]))
                return new ParsedCommand
                {
                    Type = CommandType.Drop,
                    IsAll = true
                };

            // Same quantity rule as take: "drop 2 coins" gives quantity 2 and Noun "coin".
            var (quantity, noun) = ExtractItemQuantity(rest);
            return new ParsedCommand
            {
                Type = CommandType.Drop,
                Noun = string.IsNullOrWhiteSpace(noun) ? null : noun,
                Quantity = quantity
            };
        }

        if (EquipVerbs.Contains(verb))
        {
            var noun = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Equip,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(noun) ? null : noun
            };
        }

        if (UnequipVerbs.Contains(verb))
        {
            var noun = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Unequip,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(noun) ? null : noun
            };
        }

        // Only reached by clauses that no earlier branch claimed, including every push clause
        // except "push X closed/shut".
        if (PressVerbs.Contains(verb))
        {
            var noun = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Press,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(noun) ? null : noun
            };
        }

        if (AttackVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            // "hit troll with club" gives Noun "troll" and Target "club".
            var withIndex = rest.FindIndex(token =>
                token == "with" || token == "using");
            var targetTokens = withIndex < 0 ? rest : rest.Take(withIndex);
            var noun = string.Join(' ', targetTokens);
            var target = withIndex < 0
                ? null
                : string.Join(' ', rest.Skip(withIndex + 1));

            return new ParsedCommand
            {
                Type = CommandType.Attack,
                Verb = verb,
                Noun = string.IsNullOrWhiteSpace(noun) ? null : noun,
                Target = string.IsNullOrWhiteSpace(target) ? null : target
            };
        }

        if (CastVerbs.Contains(verb))
        {
            // "cast firebolt" or "cast heal on guard": the words after "at"
            // or "on" name the target.
            var rest = tokens.Skip(1).ToList();
            // "at" survives filler removal only for cast verbs, so "cast firebolt at guard" splits
            // at "at" into Noun "firebolt" and Target "guard".
            var onIndex = rest.FindIndex(token =>
                token == "at" || token == "on");
            var subject = string.Join(' ', onIndex < 0
                ? rest
                : rest.Take(onIndex));
            var target = onIndex < 0
                ? null
                : string.Join(' ', rest.Skip(onIndex + 1));

            return new ParsedCommand
            {
                Type = CommandType.Cast,
                Noun = NullIfBlank(subject),
                Target = NullIfBlank(target),
                Verb = verb
            };
        }

        if (RechargeVerbs.Contains(verb))
        {
            // "recharge orb"
            var noun = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Recharge,
                Noun = NullIfBlank(noun),
                Verb = verb
            };
        }

        if (SearchVerbs.Contains(verb))
        {
            var noun = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Search,
                Noun = NullIfBlank(noun),
                Verb = verb
            };
        }

        // Any words after the verb are ignored.
        if (FleeVerbs.Contains(verb))
            return new ParsedCommand
            {
                Type = CommandType.Flee,
                Verb = verb
            };

        if (WaitVerbs.Contains(verb))
            return new ParsedCommand
            {
                Type = CommandType.Wait,
                Verb = verb
            };

        if (UnlockVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            // Only the lock target is kept; an instrument after "with" or "using" is dropped by
            // ParseLockTarget.
            var target = ParseLockTarget(rest);
            return new ParsedCommand { Type = CommandType.Unlock, Target = target };
        }

        if (LockVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            var target = ParseLockTarget(rest);
            return new ParsedCommand { Type = CommandType.Lock, Target = target };
        }

        if (PutVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            // The first of "in", "into", "on", "onto" splits item from container.
            var connectorIndex = rest.FindIndex(t => PutConnectors.Contains(t));
            if (connectorIndex == -1)
            {
                // Without a connector the whole tail is the item and Target stays null.
                var noun = rest.Count > 0 ? string.Join(' ', rest) : null;
                return new ParsedCommand
                {
                    Type = CommandType.Put,
                    Noun = noun
                };
            }

            var nounTokens = rest.Take(connectorIndex).ToList();
            var containerTokens = rest.Skip(connectorIndex + 1).ToList();
            var putNoun = nounTokens.Count > 0 ? string.Join(' ', nounTokens) : null;
            var container = containerTokens.Count > 0 ? string.Join(' ', containerTokens) : null;

            return new ParsedCommand
            {
                Type = CommandType.Put,
                Noun = putNoun,
                Target = container
            };
        }

        if (TalkVerbs.Contains(verb))
        {
            // "to" is filler for talk verbs, so "talk to guard" gives Noun "guard".
            var target = string.Join(' ', tokens.Skip(1));
            return new ParsedCommand
            {
                Type = CommandType.Talk,
                Noun = string.IsNullOrWhiteSpace(target) ? null : target
            };
        }

        if (SayVerbs.Contains(verb))
        {
            // "say hello" or "say hello to guard".
            var rest = tokens.Skip(1).ToList();
            // "to" survives filler removal for say, and the first "to" splits the words from the
            // listener: "say hello to guard" gives Noun "hello" and Target "guard".
            var toIdx = rest.FindIndex(t => t.Equals("to", StringComparison.OrdinalIgnoreCase));
            string? sayWords;
            string? sayTarget;
            if (toIdx == -1)
            {
                sayWords = rest.Count > 0 ? string.Join(' ', rest) : null;
                sayTarget = null;
            }
            else
            {
                var before = rest.Take(toIdx).ToList();
                var after = rest.Skip(toIdx + 1).ToList();
                sayWords = before.Count > 0 ? string.Join(' ', before) : null;
                sayTarget = after.Count > 0 ? string.Join(' ', after) : null;
            }

            return new ParsedCommand
            {
                Type = CommandType.Say,
                Noun = sayWords,
                Target = sayTarget,
                DialogueAct = DialogueAct.Say
            };
        }

        // "ask thief about X", "tell thief about X"
        if (NpcAboutVerbs.Contains(verb))
        {
            var rest = tokens.Skip(1).ToList();
            var aboutIdx = rest.FindIndex(t => t.Equals("about", StringComparison.OrdinalIgnoreCase));
            // Without "about", the first question word splits the listener from the topic: "ask
            // guard where the key is" gives Target "guard" and Noun "where key is", with "the"
            // already dropped as filler.
            if (aboutIdx == -1 &&
                rest.FindIndex(IsQuestionBoundary) is var boundaryIndex and >= 0)
            {
                var askedTokens = rest.Take(boundaryIndex).ToList();
                var topicStart = boundaryIndex;
                // A leading possessive is dropped from the topic, so "ask guard his name" gives
                // Noun "name".
                if (rest[boundaryIndex] is "his" or "her" or "their")
                    topicStart++;

                var topicTokens = rest.Skip(topicStart).ToList();
                var target = askedTokens.Count > 0 ? string.Join(' ', askedTokens) : null;
                var said = topicTokens.Count > 0 ? string.Join(' ', topicTokens) : null;
                return new ParsedCommand
                {
                    Type = CommandType.Say,
                    Noun = said,
                    Target = target,
                    DialogueAct = DialogueActFor(verb)
                };
            }

            if (aboutIdx == -1)
            {
                // "ask thief" / "tell thief" without a topic talks to the
                // target.
                var noun = rest.Count > 0 ? string.Join(' ', rest) : null;
                return new ParsedCommand
                {
                    Type = CommandType.Talk,
                    Noun = string.IsNullOrWhiteSpace(noun) ? null : noun
                };
            }

            // Words before "about" name the listener and words after it the topic; either side may
            // be empty and then becomes null.
            var targetTokens = rest.Take(aboutIdx).ToList();
            var subjectTokens = rest.Skip(aboutIdx + 1).ToList();

            var targetText = targetTokens.Count > 0 ? string.Join(' ', targetTokens) : null;
            var subjectText = subjectTokens.Count > 0 ? string.Join(' ', subjectTokens) : null;

            return new ParsedCommand
            {
                Type = CommandType.Say,
                Noun = subjectText,
                Target = targetText,
                DialogueAct = DialogueActFor(verb)
            };
        }

        if (ByeVerbs.Contains(verb))
        {
            return new ParsedCommand { Type = CommandType.Bye };
        }

        // Reached when the first token belongs to no handled set, or only to sets whose branches
        // above passed it on.
        return new ParsedCommand
        {
            Type = CommandType.Unknown
        };
    }

    private static bool IsQuestionBoundary(string token) => token is
        "why" or "who" or "how" or "his" or "her" or "what" or "when" or "that" or "where"
        or "their" or "whether" or "if";

    /// <summary>
    /// Returns Tell only for "tell"; every other verb, in practice "ask", maps to Ask.
    /// </summary>
    private static DialogueAct DialogueActFor(string verb) =>
        verb.Equals("tell", StringComparison.OrdinalIgnoreCase)
            ? DialogueAct.Tell
            : DialogueAct.Ask;

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    public static CommandInterpretation Interpret(
        string input)
    {
        // Normalizes once here so the result can report the normalized text; Parse normalizes
        // again internally.
        var normalized = NaturalLanguageNormalizer.NormalizeClause(input);
        var command = Parse(normalized);
        // Only non-null fields are listed, joined by " · ": "take key from chest" gives "Take ·
        // subject: key · target: chest". Quantity and Verb are not shown.
        var summary = command.Type == CommandType.Unknown
            ? "No safe interpretation was found. Nothing would be performed."
            : $"{command.Type}{(command.Direction is null ? "" : $" · direction: {command.Direction}")}{(command.Noun is null ? "" : $" · subject: {command.Noun}")}{(command.Target is null ? "" : $" · target: {command.Target}")}{(command.IsAll ? " · scope: everything" : "")}";
        return new CommandInterpretation(input, normalized, command, summary);
    }

    /// <summary>
    /// Diagnostic-only interpretation of one multi-command submitted line.
    /// Pronouns are resolved against prior command targets; no game action
    /// is performed.
    /// </summary>
    public static CommandLineInterpretation InterpretLine(string input, string? lastReferencedNoun = null)
    {
        // No protected phrases are passed, so a compound item name containing "and" is split like
        // any other line.
        var commands = ExpandCommandLine(input);
        var interpretations = new List<CommandInterpretation>();
        // The noun carried between clauses, starting from the caller's value.
        var lastNoun = lastReferencedNoun;
        foreach (var command in commands)
        {
            // Pronouns are replaced before parsing, so "take key and put it in chest" parses its
            // second clause as "put key in chest".
            var interpretation = Interpret(SubstitutePronoun(command, lastNoun));
            interpretations.Add(interpretation);
            // Target is preferred over Noun; when a clause has neither, the previous noun carries
            // on.
            lastNoun = interpretation.Command.Target ?? interpretation.Command.Noun ?? lastNoun;
        }
        return new CommandLineInterpretation(input, interpretations);
    }

    private static string? ParseLockTarget(List<string> tokens)
    {
        // Works on a copy so the caller's token list is left untouched.
        var filtered = tokens.ToList();

        var withIndex = filtered.FindIndex(t =>
            t.Equals("with", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("using", StringComparison.OrdinalIgnoreCase));

        // Everything from "with" or "using" onwards is the instrument and is dropped.
        if (withIndex >= 0)
            filtered = filtered.Take(withIndex).ToList();

        // "north door" resolves to the direction itself, so a door can be named by the exit it
        // sits in.
        if (filtered.Count == 2 &&
            filtered[^1].Equals("door", StringComparison.OrdinalIgnoreCase) &&
            TryResolveDirection(filtered[0], out var directionDoor))
            return directionDoor;

        // A lone direction, or its single close typo, is also returned as the direction.
        if (filtered.Count == 1 && TryResolveDirection(filtered[0], out var directionalTarget))
            return directionalTarget;

        var joined = string.Join(' ', filtered);
        // An empty remainder gives a null target.
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    private static (int fromIndex, int fromLength) FindTakeFromConnector(List<string> tokens)
    {
        for (var i = 0; i < tokens.Count; i++)
        {
            // The first "from" wins, with a connector length of one token.
            if (tokens[i].Equals("from", StringComparison.OrdinalIgnoreCase))
                return (i, 1);

            // "out" counts only when immediately followed by "of"; the pair is two tokens long.
            if (tokens[i].Equals("out", StringComparison.OrdinalIgnoreCase) &&
                i + 1 < tokens.Count &&
                tokens[i + 1].Equals("of", StringComparison.OrdinalIgnoreCase))
                return (i, 2);
        }

        // (-1, 0) means no source connector.
        return (-1, 0);
    }

    /// <summary>
    /// Splits a leading integer quantity from an item phrase: "3 apples"
    /// yields (3, "apple"), "2 of key" yields (2, "key"), while a plain
    /// item yields (1, items). The noun is singularized because matching
    /// resolves against singular item names.
    /// </summary>
    private static (int quantity, string items) ExtractItemQuantity(IReadOnlyList<string> tokens)
    {
        // Fewer than two tokens, a non-integer first token, a value too large for int, or a value
        // below 1 all give quantity 1 with the phrase unchanged.
        if (tokens.Count < 2 || !int.TryParse(tokens[0], out var number) || number < 1)
            return (1, string.Join(' ', tokens));

        var rest = tokens.Skip(1).ToList();
        // Drops an "of" and then a "the" after the number, in that order.
        if (rest.Count > 0 && rest[0].Equals("of", StringComparison.OrdinalIgnoreCase))
            rest.RemoveAt(0);
        // "1 of the postcards" (an on-screen count): the appositional
        // article after the quantity carries no meaning — drop it so the
        // noun is exactly what is shown.
        if (rest.Count > 0 && rest[0].Equals("the", StringComparison.OrdinalIgnoreCase))
            rest.RemoveAt(0);
        // "3 of" has nothing left after the connector, so it returns quantity 1 with the original
        // text.
        if (rest.Count == 0)
            return (1, string.Join(' ', tokens));

        // Singularize the head noun: the word before an inner "of"
        // ("2 bottles of wine"), otherwise the last word.
        var ofIndex = rest.FindIndex(token => token.Equals("of", StringComparison.OrdinalIgnoreCase));
        // For "2 bottles of wine" the inner "of" is at index 1, so "bottles" becomes "bottle" and
        // the result is "bottle of wine"; without an inner "of" the last word is singularized.
        var singularIndex = ofIndex > 0 ? ofIndex - 1 : rest.Count - 1;
        rest[singularIndex] = SingularizeQuantityWord(rest[singularIndex]);
        // Quantities are capped at 999.
        return (Math.Min(number, 999), string.Join(' ', rest));
    }

    private static string SingularizeQuantityWord(string word)
    {
        // "berries" becomes "berry"; words of three letters or fewer are left alone.
        if (word.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && word.Length > 3)
            return word[..^3] + "y";
        // Removes a final "s" unless the word ends in "ss", "us" or "is", so "coins" becomes
        // "coin" and "glass" is unchanged.
        if (word.EndsWith("s", StringComparison.OrdinalIgnoreCase)
            && !word.EndsWith("ss", StringComparison.OrdinalIgnoreCase)
            && !word.EndsWith("us", StringComparison.OrdinalIgnoreCase)
            && !word.EndsWith("is", StringComparison.OrdinalIgnoreCase)
            && word.Length > 3)
            return word[..^1];
        return word;
    }

    private static bool TryResolveDirection(string token, out string direction)
    {
        // An exact direction is returned as typed, which is already lowercase when called from
        // Parse.
        if (Directions.Contains(token))
        {
            direction = token;
            return true;
        }

        // A single close direction typo is accepted, while several plausible
        // directions remain unresolved.
        var close = Directions
            .Where(candidate => StringSimilarity.IsConservativeCommandWordTypoMatch(candidate, token))
            .ToList();
        // Zero candidates or several plausible ones both fail; only a single match is accepted.
        if (close.Count == 1)
        {
            direction = close[0];
            return true;
        }

        // The out value is null on failure, and callers read it only when the method returns true.
        direction = null!;
        return false;
    }

    private static string ResolveCommandWordTypo(string typed)
    {
        // A complete known command word must remain that command; otherwise
        // only an unambiguous close match is accepted.
        if (TypoCorrectableCommandWords.Contains(typed))
            return typed;

        // Two matches are enough to tell a unique match from an ambiguous one; since only a single
        // match is ever used, the set's iteration order does not change the result.
        var close = TypoCorrectableCommandWords
            .Where(expected => StringSimilarity.IsConservativeCommandWordTypoMatch(expected, typed))
            .Take(2)
            .ToList();

        // With no match or an ambiguous match the word is returned as typed, so the clause usually
        // ends as Unknown.
        if (close.Count != 1)
            return typed;

        return close[0];
    }
}
