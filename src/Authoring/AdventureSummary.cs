namespace Bratano.Core.Authoring;

/// <summary>
/// Display model for the library and editor shell. It carries the path and title without loading
/// gameplay rows.
/// </summary>
public sealed record AdventureSummary(
    string Path,
    string Title,
    string Description,
    bool DeleteProtected,
    bool IsPlayerPackage = false,
    bool HasArtwork = false)
{
    /// <summary>
    /// For installed player packages, drops a trailing " (Imported)" or " (Imported n)" suffix from the
    /// title; every other title is shown as it is.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (!IsPlayerPackage)
            {
                return Title;
            }

            // The last occurrence is used, so an earlier " (Imported" inside the real title is
            // kept.
            int suffixStart = Title.LastIndexOf(" (Imported", StringComparison.OrdinalIgnoreCase);
            if (suffixStart < 0 || !Title.EndsWith(')'))
            {
                return Title;
            }

            // Only the text inside the parentheses is kept, for example "Imported 3" from "Cave
            // (Imported 3)".
            string suffix = Title[(suffixStart + 2)..^1];
            if (!suffix.Equals("Imported", StringComparison.OrdinalIgnoreCase) &&
                (!suffix.StartsWith("Imported ", StringComparison.OrdinalIgnoreCase) ||
                 !int.TryParse(suffix[9..], out _)))
            {
                return Title;
            }

            return Title[..suffixStart];
        }
    }

    public override string ToString() => DisplayTitle;
}
