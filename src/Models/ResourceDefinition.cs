/*
 * Describes a kind of countable resource such as a currency or material, with display names, a
 * symbol, a category and an ordering. A resource can name a parent resource and how many of its
 * units make one parent unit.
 */
namespace Bratano.Core.Models;

public class ResourceDefinition
{
    /// <summary>
    /// The category constants are the named values for Category, which defaults to Currency.
    /// </summary>
    public const string CategoryCurrency = "Currency";
    public const string CategoryMaterial = "Material";
    public const string CategoryIngredient = "Ingredient";
    public const string CategoryReputation = "Reputation";
    public const string CategoryEnergy = "Energy";
    public const string CategoryQuest = "Quest";
    public const string CategoryCustom = "Custom";

    public int Id { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID in hyphenated form as its key.
    /// </summary>
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "Resource";
    public string SingularName { get; set; } = "unit";
    public string PluralName { get; set; } = "units";
    public string Symbol { get; set; } = string.Empty;
    public string Category { get; set; } = CategoryCurrency;
    public int DisplayOrder { get; set; }
    public bool IsDefault { get; set; }
    public int? ParentResourceDefinitionId { get; set; }
    /// <summary>
    /// Defaults to 1 whether or not a parent is set.
    /// </summary>
    public int UnitsPerParent { get; set; } = 1;
}
