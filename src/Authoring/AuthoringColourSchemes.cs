using System.Collections.Generic;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

/// <summary>
/// Compile-time Global Colour Schemes for Universal orientation. The list order is the
/// chip / Tap order in the Orientation Index palette; <see cref="ActiveName"/> is the
/// scheme the engine booted with.
/// </summary>
/// <param name="ActiveName">The Global Colour Scheme activated at boot.</param>
/// <param name="Schemes">The palette, in chip order; must include the active scheme.</param>
public sealed record AuthoringColourSchemes(
    string ActiveName,
    IReadOnlyList<ColourScheme> Schemes)
{
}
