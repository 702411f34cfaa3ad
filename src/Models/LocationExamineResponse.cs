/*
 * Examine text attached to a location by its id.
 */
namespace Bratano.Core.Models;

public class LocationExamineResponse
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string Text { get; set; } = string.Empty;
}
