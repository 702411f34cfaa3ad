namespace Bratano.Core.Parsing;

/// <summary>
/// Spelling distance rules for typed words: a plain edit distance for ranking, and the narrower
/// tests that decide whether a typed word may stand for a known word or name.
/// </summary>
public static class StringSimilarity
{
    /// <summary>
    /// The number of single-letter insertions, deletions and substitutions that turn one string
    /// into the other, ignoring case.
    /// </summary>
    public static int LevenshteinDistance(string a, string b)
    {
        a = a.ToLowerInvariant();
        b = b.ToLowerInvariant();
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }

    /// <summary>
    /// A typed command word stands for a known one only when both have at least four letters and
    /// they differ by one swap of neighbouring letters, one inserted letter or one dropped letter.
    /// A changed letter is never enough, so "green" or "torch" are not taken for other words.
    /// </summary>
    public static bool IsConservativeCommandWordTypoMatch(string expected, string typed)
    {
        if (expected.Length < 4 || typed.Length < 4 || expected.Equals(typed, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        expected = expected.ToLowerInvariant();
        typed = typed.ToLowerInvariant();
        if (expected.Length == typed.Length)
        {
            var differences = Enumerable.Range(0, expected.Length).Where(index => expected[index] != typed[index]).ToList();
            return differences.Count == 2
                && differences[1] == differences[0] + 1
                && expected[differences[0]] == typed[differences[1]]
                && expected[differences[1]] == typed[differences[0]];
        }

        return Math.Abs(expected.Length - typed.Length) == 1 && LevenshteinDistance(expected, typed) == 1;
    }

    /// <summary>
    /// A typed noun stands for a name when both have at least four letters, start with the same
    /// letter and are within one edit, or two for names of eight letters or more: "hoop stool"
    /// finds "hoop stone", while "sock" does not find "clock" nor "stopstone" "stone".
    /// </summary>
    public static bool IsConservativeTypoMatch(string name, string noun)
    {
        if (name.Length < 4 || noun.Length < 4 || char.ToLowerInvariant(name[0]) != char.ToLowerInvariant(noun[0]))
        {
            return false;
        }

        var allowed = Math.Min(name.Length, noun.Length) >= 8 ? 2 : 1;
        return LevenshteinDistance(name, noun) <= allowed;
    }

    /// <summary>
    /// The looser test for suggestions and references: within one edit for short words, and up to
    /// a third of the longer word's letters otherwise, so "flaslight" reads as "flashlight".
    /// </summary>
    public static bool IsLikelyPlayerTypo(string candidate, string typed)
    {
        if (candidate.Length < 3 || typed.Length < 3)
        {
            return false;
        }

        var allowed = Math.Max(1, Math.Max(candidate.Length, typed.Length) / 3);
        return LevenshteinDistance(candidate, typed) <= allowed;
    }
}
