/*
 * Stores a story flag by its string key.
 */
namespace Bratano.Core.Models;

public class StoryFlag
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
}
