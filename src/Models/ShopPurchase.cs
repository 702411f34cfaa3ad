/*
 * Records how many units were bought from one shop offer.
 */
namespace Bratano.Core.Models;

public class ShopPurchase
{
    public int Id { get; set; }
    public int ShopOfferId { get; set; }
    public int Quantity { get; set; }
}
