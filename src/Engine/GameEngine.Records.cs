/*
 * Result shapes the engine hands back to its callers: shop listings and trades, resource balances,
 * arrival effects and save-slot details.
 */
namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    public sealed record ShopListing(string SellerName, IReadOnlyList<ShopListingItem> Items);

    public sealed record ShopListingItem(
        int OfferId,
        string ItemName,
        string Description,
        int Price,
        int Remaining,
        int ResourceDefinitionId,
        string ResourceName,
        string PriceDisplay);

    /// <summary>
    /// Only Result is required; every other field defaults to null or zero, so an outcome can carry
    /// its result alone.
    /// </summary>
    public sealed record BuyOutcome(
        BuyResult Result,
        string? ItemName = null,
        string? SellerName = null,
        int Price = 0,
        string? ResourceName = null,
        string? PriceDisplay = null,
        IReadOnlyList<string>? Candidates = null);

    /// <summary>
    /// Shaped like BuyOutcome, with BuyerName where a purchase names the seller.
    /// </summary>
    public sealed record SellOutcome(
        SellResult Result,
        string? ItemName = null,
        string? BuyerName = null,
        int Price = 0,
        string? ResourceName = null,
        string? PriceDisplay = null,
        IReadOnlyList<string>? Candidates = null);

    public sealed record ResourceBalanceView(
        int ResourceId,
        string Name,
        string DisplayName,
        int Amount,
        bool IsDefault,
        string Category,
        int DisplayOrder);

    /// <summary>
    /// Damage and LayoutChanged come back with the arrival text in one result.
    /// </summary>
    public sealed record ArrivalTriggerResult(string Text, int Damage, bool LayoutChanged);

    /// <summary>
    /// Has the same fields as the SaveSlotMetadata columns of a save database, plus SavePath.
    /// </summary>
    public sealed record SaveSlotSummary(
        string SaveId,
        string DisplayName,
        string AdventureTitle,
        string WorldPath,
        string LocationName,
        DateTime SavedAtUtc,
        string SavePath);

    public sealed record SaveAdventureReference(string WorldPath, string AdventureTitle);
}
