namespace Bratano.Core.Session;

/// <summary>
/// Total is the number of cases checked; Failures names the ones that failed.
/// </summary>
public sealed record SaveSlotRegressionResult(int Total, IReadOnlyList<string> Failures)
{
    /// <summary>Cases that did not fail, never below zero.</summary>
    public int Passed => Math.Max(0, Total - Failures.Count);

    /// <summary>No checked case failed.</summary>
    public bool IsSuccess => Failures.Count == 0;
}
