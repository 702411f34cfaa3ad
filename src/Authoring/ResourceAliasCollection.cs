using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

internal static class ResourceAliasCollection
{
    /// <summary>True when a resource id is given but names no resource; a null id uses none and passes.</summary>
    public static bool HasInvalidAlias(IEnumerable<ResourceDefinition> resources, int? resourceDefinitionId) =>
        resourceDefinitionId is int id && resources.All(resource => resource.Id != id);
}
