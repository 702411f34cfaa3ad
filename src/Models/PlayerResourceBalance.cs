/*
 * Amount the player holds of one resource definition.
 */
namespace Bratano.Core.Models;

public class PlayerResourceBalance
{
    public int Id { get; set; }
    public int ResourceDefinitionId { get; set; }
    public int Amount { get; set; }
}
