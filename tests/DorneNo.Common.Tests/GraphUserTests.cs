using Xunit;
using static DorneNo.Common.Tests.GraphFixture;

namespace DorneNo.Common.Tests;

[Collection("Graph")]
public class GraphUserTests(GraphFixture fx)
{
    [Fact]
    public async Task Me_IsTheSignedInUser() => Assert.Equal("Ada Admin", (await fx.V1.GetMe())!.DisplayName);
}
