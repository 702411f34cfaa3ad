using Bratano.Core.Session;

namespace Bratano.Core.Tests;

public sealed class SessionTests
{
    [Fact]
    public void EncounterRegressionPasses() => Assert.Empty(EncounterRegression.Run().Failures);

    [Fact]
    public void CraftingRegressionPasses()
    {
        var f = CraftingRegression.Run().Failures;
        File.WriteAllText("/tmp/fail.txt", string.Join("\n####", f));
        Assert.Empty(f);
    }
}
