using Bratano.Core.Models;

namespace Bratano.Core.Session;

/// <summary>
/// Room prose for the exits that the direction list leaves out.
/// </summary>
internal static class DisplayEngine
{
    /// <summary>
    /// Named routes are missing from "You can go ...", so the room mentions them. Routes behind a
    /// door or a discovery flag are left to the door and discovery text.
    /// </summary>
    public static bool ShouldListExit(Exit exit) =>
        exit.IsNamedRoute && exit.DoorId == null && string.IsNullOrWhiteSpace(exit.DiscoveryFlag);

    public static string DescribeExit(Exit exit) =>
        !string.IsNullOrWhiteSpace(exit.OpenDescription) ? exit.OpenDescription
        : string.IsNullOrWhiteSpace(exit.RouteName) ? string.Empty
        : $"You can take the {exit.RouteName}.";
}
