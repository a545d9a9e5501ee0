namespace DiagPC.Tests;

public class Smoke
{
    [Fact]
    public void BugCheckNames_names_known_code() => Assert.Contains("IRQL", BugCheckNames.Get(0xA));
}
