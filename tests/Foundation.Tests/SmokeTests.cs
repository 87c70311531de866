using Autodesk.Revit.DB;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Builds()
    {
        var m = new RevitHost.Model().Ready();
        Assert.NotNull(m.Doc);
    }
}
