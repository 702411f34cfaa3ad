/*
 * Outcome of a combat and magic run; success means no failures are listed.
 */
namespace Bratano.Core.Session;

public sealed record CombatMagicRegressionResult(int Passed, int Total, IReadOnlyList<string> Failures)
{
    public bool IsSuccess => Failures.Count == 0;
}
