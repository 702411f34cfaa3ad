/*
 * Runs a fixed corpus of player sentences through CommandParser and reports every sentence whose
 * parse differs from the expected result. The first pass parses each single sentence on its own
 * and compares the parsed fields one by one. The second pass splits a whole command line into
 * clauses and parses each clause in order. Before each clause is parsed, "it" or "that" is
 * replaced with the referent left by the previous clause, and the results are compared as compact
 * "Type:Noun:Target" strings. Run keeps no state between calls; it reads only the two static lists
 * and returns the example count with the failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bratano.Core.Parsing;

/// <summary>
/// Holds the expected-parse data and the single entry point, Run, that checks CommandParser against
/// it.
/// </summary>
public static class ParserRegressionCorpus
{
    // Turn-by-turn checks mimic the player's pronoun memory without mutating
    // game state: each completed clause updates the prior target used by "it".
    public static ParserRegressionResult Run()
    {
        // Each failing example adds exactly one message, however many of its fields differ, so
        // failures.Count is the number of failing examples.
        var failures = new List<string>();
        foreach (var example in Examples)
        {
            // Single examples are parsed with no pronoun context, so a sentence here cannot rely
            // on an earlier one.
            var parsed = CommandParser.Parse(example.Sentence);
            // String fields go through Same, so case differences are ignored and two nulls count
            // as equal, while null against an empty string does not. Type, IsAll and Quantity must
            // match exactly. For example, a parsed noun "XYZZY" would still satisfy the expected
            // "xyzzy".
            if (parsed.Type != example.Type ||
                !Same(parsed.Noun, example.Noun) ||
                !Same(parsed.Target, example.Target) ||
                !Same(parsed.Direction, example.Direction) ||
                !Same(parsed.Verb, example.Verb) ||
                parsed.IsAll != example.IsAll ||
                parsed.Quantity != example.Quantity)
            {
                // The message shows the expectation and the actual parse side by side, with "-"
                // for null strings, so a maintainer can see which field drifted.
                failures.Add($"'{example.Sentence}' expected {example.DescribeExpected()}, got {Describe(parsed)}");
            }
        }

        // Each sequence example is a whole command line that may hold several clauses, optionally
        // with phrases passed to the splitter as protected.
        foreach (var example in SequenceExamples)
        {
            // The expected data pins the splitting rules. "examine flint and tinder and drop
            // torch" must yield two clauses, not three. "unlock and open the wooden box" must give
            // both verbs the same object. "press blue, green, white, red and yellow orb" must
            // yield five presses, each with "orb" attached.
            var clauses = CommandParser.ExpandCommandLine(example.Sentence, example.ProtectedPhrases);
            // The referent is reset for every example, so a pronoun in one command line never
            // resolves to an object from another.
            string? lastTarget = null;
            var actual = new List<string>();
            foreach (var clause in clauses)
            {
                // The substituted clause is parsed rather than the raw one. For "take the dagger
                // and drop it", the second clause only produces "Drop:dagger:-" because lastTarget
                // is "dagger" by then.
                var parsed = CommandParser.Parse(CommandParser.SubstitutePronoun(clause, lastTarget));
                // Only Type, Noun and Target are recorded here. Direction, Verb, IsAll and
                // Quantity are not checked for sequences, and the enum name is printed as is, e.g.
                // "Take".
                actual.Add($"{parsed.Type}:{parsed.Noun ?? "-"}:{parsed.Target ?? "-"}");
                // The target wins over the noun, and an empty clause keeps the old referent.
                // Tracing the first sequence: "take the battery" leaves "battery". "put it in the
                // flashlight" becomes Put battery into flashlight and leaves "flashlight", because
                // the target wins. "turn it on" then parses as Light:flashlight.
                lastTarget = parsed.Target ?? parsed.Noun ?? lastTarget;
            }

            // SequenceEqual is ordinal and order-sensitive, unlike Same in the first pass. An
            // extra or missing clause, a reordering, or a case change in a noun all fail the
            // example.
            if (!actual.SequenceEqual(example.Expected))
            {
                failures.Add($"'{example.Sentence}' expected [{string.Join(", ", example.Expected)}], got [{string.Join(", ", actual)}]");
            }
        }

        // The total counts every example in both lists, whether it passed or not. Passes can be
        // derived as the total minus failures.Count, because each example adds at most one
        // message.
        return new ParserRegressionResult(Examples.Count + SequenceExamples.Count, failures);
    }

    /// <summary>
    /// Case-insensitive ordinal comparison; string.Equals treats two nulls as equal and one null as
    /// unequal.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prints every field the first pass compares, substituting "-" for null strings so a missing
    /// value is visible in the failure text.
    /// </summary>
    private static string Describe(ParsedCommand command) =>
        $"{command.Type} noun={command.Noun ?? "-"} target={command.Target ?? "-"} direction={command.Direction ?? "-"} verb={command.Verb ?? "-"} all={command.IsAll} quantity={command.Quantity}";

    /// <summary>
    /// Each entry gives a sentence and its expected type; fields left out take the ParserExample
    /// constructor defaults. Misspelled verbs such as "tkae" and "opne" are expected to resolve to
    /// their commands, while "turn the flaslight on" expects the misspelled noun to pass through
    /// unchanged. Plural counts are expected to be singularised with a quantity, e.g. "take 5
    /// scrolls of resolve" gives noun "scroll of resolve" and quantity 5. Leading politeness,
    /// "please" and "could I" are expected to be stripped, and fragments like "green orb" or "torch
    /// target" must stay Unknown.
    /// </summary>
    public static IReadOnlyList<ParserExample> Examples { get; } = new List<ParserExample>
    {
        new("take torch", CommandType.Take, noun: "torch"),
        new("examien trapdoor", CommandType.Examine, noun: "trapdoor"),
        new("tkae torch", CommandType.Take, noun: "torch"),
        new("opne door", CommandType.Open, target: "door"),
        new("atack goblin", CommandType.Attack, noun: "goblin", verb: "attack"),
        new("loak wooden box", CommandType.Unknown),
        new("green orb", CommandType.Unknown),
        new("torch target", CommandType.Unknown),
        new("Please take the torch.", CommandType.Take, noun: "torch"),
        new("Could I pick up that torch?", CommandType.Take, noun: "torch"),
        new("I'd like to grab the rusty dagger", CommandType.Take, noun: "rusty dagger"),
        new("I think I'll collect the battery", CommandType.Take, noun: "battery"),
        new("pick the steel key up", CommandType.Take, noun: "steel key"),
        new("retrieve the battery from the wooden box", CommandType.Take, noun: "battery", target: "wooden box"),
        new("remove the battery out of the flashlight", CommandType.Take, noun: "battery", target: "flashlight"),
        new("get all from the desk", CommandType.Take, target: "desk", isAll: true),
        new("take 5 scrolls of resolve", CommandType.Take, noun: "scroll of resolve", quantity: 5),
        new("take 5 of the scrolls of strength", CommandType.Take, noun: "scroll of strength", quantity: 5),
        new("get 3 health potions from the chest", CommandType.Take, noun: "health potion", target: "chest", quantity: 3),
        new("set the dagger down", CommandType.Drop, noun: "dagger"),
        new("drop 5 scrolls of resolve", CommandType.Drop, noun: "scroll of resolve", quantity: 5),
        new("Could you drop everything for me?", CommandType.Drop, isAll: true),
        new("put the battery inside the flashlight", CommandType.Put, noun: "battery", target: "flashlight"),
        new("I want to place the box on the pressure plate", CommandType.Put, noun: "box", target: "pressure plate"),
        new("Have a closer look at the uneven floor", CommandType.Examine, noun: "uneven floor"),
        new("look more closely at the brass dial", CommandType.Examine, noun: "brass dial"),
        new("read the weathered letter", CommandType.Read, noun: "weathered letter"),
        new("peruse the old journal", CommandType.Read, noun: "old journal"),
        new("investigate the traveller", CommandType.Examine, noun: "traveller"),
        new("who is the hooded creature", CommandType.Examine, noun: "hooded creature"),
        new("what can I see?", CommandType.Look),
        new("describe where I am", CommandType.Look),
        new("look inside the wooden box", CommandType.Look, target: "wooden box"),
        new("look through the trapdoor", CommandType.Examine, noun: "trapdoor"),
        new("open the steel box", CommandType.Open, target: "steel box"),
        new("open the desk draws", CommandType.Open, target: "desk draws"),
        new("close the drawer", CommandType.Close, target: "drawer"),
        new("shut desk draws", CommandType.Close, target: "desk draws"),
        new("pull the rug aside", CommandType.Manipulate, noun: "rug", verb: "pull"),
        new("pull the trapdoor open", CommandType.Manipulate, noun: "trapdoor", verb: "pull"),
        new("push the trapdoor closed", CommandType.Manipulate, noun: "trapdoor", verb: "push"),
        new("push the cellar hatch shut", CommandType.Manipulate, noun: "cellar hatch", verb: "push"),
        new("move the old rug", CommandType.Manipulate, noun: "old rug", verb: "move"),
        new("lift the carpet", CommandType.Manipulate, noun: "carpet", verb: "lift"),
        new("chop the growth with the hand axe", CommandType.Manipulate, noun: "growth", target: "hand axe", verb: "chop"),
        new("use the hand axe on the growth", CommandType.Manipulate, noun: "growth", target: "hand axe", verb: "use"),
        new("use strength scroll", CommandType.Use, noun: "strength scroll", verb: "use"),
        new("drink the restorative cordial", CommandType.Use, noun: "restorative cordial", verb: "drink"),
        new("quaff cordial", CommandType.Use, noun: "cordial", verb: "quaff"),
        new("consume the medicine", CommandType.Use, noun: "medicine", verb: "consume"),
        new("eat the travel ration", CommandType.Use, noun: "travel ration", verb: "eat"),
        new("pour lamp oil into old torch", CommandType.Use, noun: "lamp oil", target: "old torch", verb: "pour"),
        new("knock on the oak door", CommandType.Manipulate, noun: "oak door", verb: "knock"),
        new("smell the flowers", CommandType.Manipulate, noun: "flowers", verb: "smell"),
        new("sniff the damp air", CommandType.Manipulate, noun: "damp air", verb: "sniff"),
        new("listen to the bell", CommandType.Manipulate, noun: "bell", verb: "listen"),
        new("sit on the wooden chair", CommandType.Manipulate, noun: "wooden chair", verb: "sit"),
        new("stand up", CommandType.Manipulate, verb: "stand"),
        new("sleep in the narrow bed", CommandType.Manipulate, noun: "narrow bed", verb: "sleep"),
        new("take a seat", CommandType.Manipulate, verb: "sit"),
        new("go to sleep", CommandType.Manipulate, verb: "sleep"),
        new("lure guardian into the fragment vault", CommandType.Manipulate, noun: "fragment vault", target: "guardian", verb: "lure"),
        new("what am I carrying?", CommandType.Inventory),
        new("stats", CommandType.Stats),
        new("examine me", CommandType.Stats, verb: "examine"),
        new("show my belongings", CommandType.Inventory),
        new("designs", CommandType.Designs),
        new("show my designs", CommandType.Designs),
        new("production", CommandType.Production),
        new("show production queue", CommandType.Production),
        new("collect production", CommandType.CollectProduction),
        new("craft bronze helm", CommandType.Craft, noun: "bronze helm", verb: "craft"),
        new("forge the bronze helm", CommandType.Craft, noun: "bronze helm", verb: "forge"),
        new("brew healing potion", CommandType.Craft, noun: "healing potion", verb: "brew"),
        new("mine copper vein", CommandType.Gather, noun: "copper vein", verb: "mine"),
        new("harvest the wheat", CommandType.Gather, noun: "wheat", verb: "harvest"),
        new("Could I walk through the doorway to the north?", CommandType.Move, direction: "north"),
        new("head towards the east exit", CommandType.Move, direction: "east"),
        new("I would like to go south", CommandType.Move, direction: "south"),
        new("soutth", CommandType.Move, direction: "south"),
        new("walk downstairs", CommandType.Move, direction: "down"),
        new("go upstairs", CommandType.Move, direction: "up"),
        new("climb ladder", CommandType.Move, direction: "up"),
        new("climb down the ladder", CommandType.Move, direction: "down"),
        new("ascend the wooden steps", CommandType.Move, direction: "up"),
        new("descend the stairs", CommandType.Move, direction: "down"),
        new("go through the trapdoor", CommandType.Move, noun: "trapdoor", verb: "go"),
        new("enter the cottage", CommandType.Move, noun: "cottage", verb: "enter"),
        new("enter the small cottage", CommandType.Move, noun: "small cottage", verb: "enter"),
        new("enter the medieval portal", CommandType.Move, noun: "medieval portal", verb: "enter"),
        new("jump into the silver portal", CommandType.Move, noun: "silver portal", verb: "jump"),
        new("jump over the chasm", CommandType.Move, noun: "chasm", verb: "jump"),
        new("jump north", CommandType.Move, direction: "north"),
        new("crawl through the stone drain", CommandType.Move, noun: "stone drain", verb: "crawl"),
        new("crawl into the drainage tunnel", CommandType.Move, noun: "drainage tunnel", verb: "crawl"),
        new("crawl through the concealed hatch", CommandType.Move, noun: "concealed hatch", verb: "crawl"),
        new("go through the portal to the old village", CommandType.Move, noun: "portal old village", verb: "go"),
        new("take the path", CommandType.Move, noun: "path", verb: "take"),
        new("follow the narrow trail", CommandType.Move, noun: "narrow trail", verb: "follow"),
        new("use the doorway", CommandType.Move, noun: "doorway", verb: "use"),
        new("go back", CommandType.Move, verb: "back"),
        new("return the way I came", CommandType.Move, verb: "back"),
        new("get out", CommandType.Move, verb: "leave"),
        new("go out of the room", CommandType.Move, verb: "leave"),
        new("step outside", CommandType.Move, direction: "outside"),
        new("get inside", CommandType.Move, direction: "inside"),
        new("enter the doorway", CommandType.Move, direction: "inside"),
        new("leave the room", CommandType.Move, verb: "leave"),
        new("use the small key to unlock the steel box", CommandType.Unlock, target: "steel box"),
        new("unlock door", CommandType.Unlock, target: "door"),
        new("unlock the bronze door", CommandType.Unlock, target: "bronze door"),
        new("unlock the narrow bronze door", CommandType.Unlock, target: "narrow bronze door"),
        new("unlock west with brass key", CommandType.Unlock, target: "west"),
        new("unlock the bronze door using the small key", CommandType.Unlock, target: "bronze door"),
        new("please lock the north door", CommandType.Lock, target: "north"),
        new("switch the flashlight on", CommandType.Light, noun: "flashlight"),
        new("turn the flaslight on", CommandType.Light, noun: "flaslight"),
        new("turn on the torch", CommandType.Light, noun: "torch"),
        new("light the old torch with flint", CommandType.Light, noun: "old torch", target: "flint"),
        new("light the old torch with flint and tinder", CommandType.Light, noun: "old torch", target: "flint and tinder"),
        new("switch the flashlight off", CommandType.Extinguish, noun: "flashlight"),
        new("gently press the red orb", CommandType.Press, noun: "red orb", verb: "press"),
        new("push the log", CommandType.Press, noun: "log", verb: "push"),
        new("touch the rose-shield", CommandType.Press, noun: "rose-shield", verb: "touch"),
        new("activate the dawn dial", CommandType.Press, noun: "dawn dial", verb: "activate"),
        new("chat with the traveller", CommandType.Talk, noun: "traveller"),
        new("speak with the traveller", CommandType.Talk, noun: "traveller"),
        new("question the stranger", CommandType.Talk, noun: "stranger"),
        new("greet the traveller", CommandType.Talk, noun: "traveller"),
        new("introduce myself to the stranger", CommandType.Talk, noun: "stranger"),
        new("I want to ask the traveller about the bridge", CommandType.Say, noun: "bridge", target: "traveller"),
        new("ask the traveller why they are standing there", CommandType.Say, noun: "why they are standing there", target: "traveller"),
        new("ask the cloaked figure what they are doing here", CommandType.Say, noun: "what they are doing here", target: "cloaked figure"),
        new("ask why they are here", CommandType.Say, noun: "why they are here"),
        new("ask the traveller their name", CommandType.Say, noun: "name", target: "traveller"),
        new("tell the traveller about the brass dial", CommandType.Say, noun: "brass dial", target: "traveller"),
        new("say hello to the traveller", CommandType.Say, noun: "hello", target: "traveller"),
        new("say fuck off to the guard", CommandType.Say, noun: "fuck off", target: "guard"),
        new("tell the guard about the fucking noise", CommandType.Say, noun: "fucking noise", target: "guard"),
        new("talk to everyone", CommandType.Talk, noun: "everyone"),
        new("ask everyone about the emergency", CommandType.Say, noun: "emergency", target: "everyone"),
        new("goodbye", CommandType.Bye),
        new("punch the goblin", CommandType.Attack, noun: "goblin", verb: "punch"),
        new("slash the goblin", CommandType.Attack, noun: "goblin", verb: "slash"),
        new("stab the creature", CommandType.Attack, noun: "creature", verb: "stab"),
        new("attack", CommandType.Attack, verb: "attack"),
        new("attack goblin with dagger", CommandType.Attack, noun: "goblin", target: "dagger", verb: "attack"),
        new("cast fireball at goblin 2", CommandType.Cast, noun: "fireball", target: "goblin 2", verb: "cast"),
        new("cast shield", CommandType.Cast, noun: "shield", verb: "cast"),
        new("recharge fireball", CommandType.Recharge, noun: "fireball", verb: "recharge"),
        new("search the room", CommandType.Search, noun: "room", verb: "search"),
        new("equip the hand axe", CommandType.Equip, noun: "hand axe", verb: "equip"),
        new("wield axe", CommandType.Equip, noun: "axe", verb: "wield"),
        new("wear iron helmet", CommandType.Equip, noun: "iron helmet", verb: "wear"),
        new("unequip weapon", CommandType.Unequip, noun: "weapon", verb: "unequip"),
        new("remove iron helmet", CommandType.Unequip, noun: "iron helmet", verb: "remove"),
        new("retreat", CommandType.Flee, verb: "retreat"),
        new("run away", CommandType.Flee, verb: "flee"),
        new("wait", CommandType.Wait, verb: "wait"),
        new("pause for a moment", CommandType.Wait, verb: "pause"),
        new("fuck off", CommandType.Profanity),
        new("Oh, fucking hell!", CommandType.Profanity),
        new("XYZZY!", CommandType.EasterEgg, noun: "xyzzy"),
        new("plugh", CommandType.EasterEgg, noun: "plugh"),
        new("plover", CommandType.EasterEgg, noun: "plover"),
        new("hello sailor", CommandType.EasterEgg, noun: "hello sailor"),
    };
    /// <summary>
    /// Each entry pairs a command line with the ordered clause results Run builds, plus an optional
    /// third argument passed to ExpandCommandLine as protected phrases. Typos in the first clause
    /// are still expected to split correctly, as in "tkae the battery and flashlight". The last
    /// entry, "...", must still yield exactly one clause, parsed as Unknown, rather than an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<ParserSequenceExample> SequenceExamples { get; } = new List<ParserSequenceExample>
    {
        new("Could I take the battery, then put it in the flashlight and turn it on",
            new[] { "Take:battery:-", "Put:battery:flashlight", "Light:flashlight:-" }),
        new("I'd like to get the battery and flashlight and torch",
            new[] { "Take:battery:-", "Take:flashlight:-", "Take:torch:-" }),
        new("tkae the battery and flashlight", new[] { "Take:battery:-", "Take:flashlight:-" }),
        new("lgiht old torch with flint and tinder", new[] { "Light:old torch:flint and tinder" }),
        new("light old torch with flint and tinder and take coin",
            new[] { "Light:old torch:flint and tinder", "Take:coin:-" }),
        new("examine flint and tinder",
            new[] { "Examine:flint and tinder:-" },
            new[] { "Flint and tinder" }),
        new("examine flint and tinder and drop torch",
            new[] { "Examine:flint and tinder:-", "Drop:torch:-" },
            new[] { "Flint and tinder" }),
        new("unlock and open the wooden box", new[] { "Unlock:-:wooden box", "Open:-:wooden box" }),
        new("take the dagger and drop it", new[] { "Take:dagger:-", "Drop:dagger:-" }),
        new("examine the trapdoor and open that", new[] { "Examine:trapdoor:-", "Open:-:trapdoor" }),
        new("press blue, green, white, red and yellow orb",
            new[] { "Press:blue orb:-", "Press:green orb:-", "Press:white orb:-", "Press:red orb:-", "Press:yellow orb:-" }),
        new("...", new[] { "Unknown:-:-" }),
    };
}
