/*
 * Reduces a free-form player sentence to a shorter canonical command phrase before it is parsed.
 * NormalizeClause lowercases the input, expands a few contractions and strips line breaks, outer
 * quotes and extra spaces. It then peels off conversational lead-ins, leading manner adverbs and
 * trailing courtesy words or punctuation. Whole-sentence inventory and surroundings questions
 * return "inventory" or "look" directly. Any other sentence passes through a fixed chain of
 * anchored regex rewrites, each seeing the previous one's output, that maps synonyms onto a
 * smaller verb set.
 */
using System.Text.RegularExpressions;

namespace Bratano.Core.Parsing;

public static partial class NaturalLanguageNormalizer
{
    /// <summary>
    /// Every entry ends with a space, so a prefix is stripped only when more text follows it; a
    /// bare "please" is left alone.
    /// </summary>
    private static readonly string[] ConversationalPrefixes =
    [
        "i would like to ",
        "i'd like to ",
        "i want to ",
        "i want you to ",
        "i think i should ",
        "i think i'll ",
        "i think i will ",
        "perhaps i should ",
        "maybe i should ",
        "let me ",
        "could i ",
        "can i ",
        "may i ",
        "would you ",
        "could you ",
        "can you ",
        "will you ",
        "please ",
        "then ",
        "next ",
        "after that "
    ];

    public static string NormalizeClause(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            // Null, empty and whitespace-only input all yield an empty string rather than null.
            return string.Empty;
        }

        var normalized = input.Trim().ToLowerInvariant()
            .Replace('’', '\'')
            .Replace("i'm", "i am")
            .Replace("i'll", "i will")
            .Replace("don't", "do not")
            .Replace("can't", "cannot");
        // Tabs and line breaks become spaces, while quotes are removed only at the very start or
        // end; the next line collapses the resulting spaces.
        normalized = OuterPunctuation().Replace(normalized, " ");
        normalized = Whitespace().Replace(normalized, " ").Trim();

        var changed = true;
        // The scan restarts after every strip so that stacked lead-ins peel off in turn: "please
        // could you then open door" becomes "could you then open door", then "then open door",
        // then "open door".
        while (changed)
        {
            changed = false;
            foreach (var prefix in ConversationalPrefixes)
            {
                if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                normalized = normalized[prefix.Length..].TrimStart();
                changed = true;
                break;
            }
        }

        // Manner words are removed only after the lead-ins, so "let me carefully open box" becomes
        // "open box"; lead-ins that follow a manner word are not stripped.
        normalized = LeadingMannerWords().Replace(normalized, string.Empty).TrimStart();
        // "open door please!" becomes "open door"; a trailing "please" with no final punctuation
        // survives.
        normalized = TrailingCourtesy().Replace(normalized, string.Empty).TrimEnd();

        // Both question checks require the whole remaining text to match, so "what do i have here"
        // does not count.
        if (InventoryQuestions().IsMatch(normalized))
        {
            return "inventory";
        }

        if (SurroundingsQuestions().IsMatch(normalized))
        {
            return "look";
        }

        // Order matters here: for example, "pick the lamp up" is caught before the "pick up" form,
        // and "get out" already becomes "leave" before the room-leaving rule runs.
        normalized = Regex.Replace(normalized, @"^(?:go back|head back|walk back|turn back|backtrack|return)(?: the way i came)?$", "back");
        normalized = Regex.Replace(normalized, @"^(?:run|get) away$", "flee");
        normalized = Regex.Replace(normalized, @"^get out$", "leave");
        normalized = Regex.Replace(normalized, @"^(?:get|step|walk) inside$", "go inside");
        normalized = Regex.Replace(normalized, @"^(?:step|walk) outside$", "go outside");
        // "who is the guard" becomes "examine guard".
        normalized = Regex.Replace(normalized, @"^(?:who|what) is (?:the )?(.+)$", "examine $1");
        normalized = Regex.Replace(normalized, @"^(?:have|take) (?:a )?(?:closer|good|proper) look at ", "examine ");
        normalized = Regex.Replace(normalized, @"^look (?:more )?closely at ", "examine ");
        normalized = Regex.Replace(normalized, @"^(?:check out|study|investigate|observe) ", "examine ");
        normalized = Regex.Replace(normalized, @"^(?:collect|retrieve) ", "take ");
        normalized = Regex.Replace(normalized, @"^remove (.+?) (?:from|out of) (.+)$", "take $1 from $2");
        normalized = Regex.Replace(normalized, @"^pick (.+) up$", "take $1");
        normalized = Regex.Replace(normalized, @"^pick up (.+)$", "take $1");
        normalized = Regex.Replace(normalized, @"^(?:leave|set) (.+) down$", "drop $1");
        normalized = Regex.Replace(normalized, @"^(?:climb|clamber) down (?:the )?(?:(?:wooden|stone|steep|narrow|rotting) )?(?:ladder|stairs|steps|staircase)$", "go down");
        normalized = Regex.Replace(normalized, @"^(?:descend|go down) (?:the )?(?:(?:wooden|stone|steep|narrow|rotting) )?(?:ladder|stairs|steps|staircase)$", "go down");
        normalized = Regex.Replace(normalized, @"^(?:climb|clamber|ascend|go up) (?:the )?(?:(?:wooden|stone|steep|narrow|rotting) )?(?:ladder|stairs|steps|staircase)$", "go up");
        // The verb is kept and only the direction word is dropped: "pull rug aside" becomes "pull
        // rug".
        normalized = Regex.Replace(normalized, @"^(pull|move|lift|drag|shift) (.+?) (?:aside|away|back)$", "$1 $2");
        normalized = Regex.Replace(normalized, @"^(?:switch|turn) (.+) on$", "light $1");
        normalized = Regex.Replace(normalized, @"^(?:switch|turn) on (.+)$", "light $1");
        normalized = Regex.Replace(normalized, @"^(?:switch|turn) (.+) off$", "extinguish $1");
        normalized = Regex.Replace(normalized, @"^(?:switch|turn) off (.+)$", "extinguish $1");
        normalized = Regex.Replace(normalized, @"^stand up$", "stand");
        normalized = Regex.Replace(normalized, @"^(?:sit down|take a seat)$", "sit");
        normalized = Regex.Replace(normalized, @"^go to sleep$", "sleep");
        // The tool is discarded: "use key to unlock door" becomes "unlock door".
        normalized = Regex.Replace(normalized, @"^use (.+?) to unlock (.+)$", "unlock $2");
        normalized = Regex.Replace(normalized, @"^use (.+?) to lock (.+)$", "lock $2");
        normalized = Regex.Replace(normalized, @"^(put|place|insert) (.+?) inside (.+)$", "$1 $2 in $3");
        normalized = Regex.Replace(normalized, @"^(?:chat|converse|talk|speak) with ", "talk ");
        normalized = Regex.Replace(normalized, @"^(?:enter|go into) (?:the )?(?:room|doorway|door|passage)?$", "go inside");
        normalized = Regex.Replace(normalized, @"^(?:leave|go out of) (?:the )?(?:room|doorway|door|passage)?$", "leave");
        normalized = Regex.Replace(normalized, @"^introduce myself to ", "talk ");
        normalized = Regex.Replace(normalized, @"^(?:show|check) (?:my )?(?:inventory|belongings|possessions)$", "inventory");
        normalized = Regex.Replace(normalized, @"^(?:describe|survey) (?:the )?(?:room|area|surroundings)$", "look");
        // Whitespace is collapsed once more in case any rewrite left doubled or trailing spaces.
        return Whitespace().Replace(normalized, " ").Trim();
    }

    [GeneratedRegex("[\\r\\n\\t]+|^[\"“”]+|[\"“”]+$")]
    private static partial Regex OuterPunctuation();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^(?:(?:carefully|quietly|slowly|quickly|gently|closely|really|just)\s+)+")]
    private static partial Regex LeadingMannerWords();

    /// <summary>
    /// The first branch removes trailing sentence punctuation along with an optional courtesy
    /// phrase before it; the second removes the courtesy phrases, except "please", when no
    /// punctuation follows.
    /// </summary>
    [GeneratedRegex(@"(?:\s+(?:please|for me|if you can|if possible))?[.!?]+$|\s+(?:for me|if you can|if possible)$")]
    private static partial Regex TrailingCourtesy();

    [GeneratedRegex(@"^(?:what (?:am i|are we) carrying|what do i have|what is in my inventory|show me what i have)$")]
    private static partial Regex InventoryQuestions();

    [GeneratedRegex(@"^(?:where am i|what is here|what can i see|describe where i am|look around)$")]
    private static partial Regex SurroundingsQuestions();
}
