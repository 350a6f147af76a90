using Xunit;

/// <summary>The loft and revolve steps of build.</summary>
public class LoftRevolveTests
{
    readonly Worker worker = new();

    [Fact]
    public void PolylineLoftOfTwoSquaresIsAClosedFrustum()
    {
        var loft = worker.Add("""{"operation":"loft","sections":[[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],[[2,2,10],[8,2,10],[8,8,10],[2,8,10]]]}""");
        Assert.True(loft["solid"]!.GetValue<bool>());
        Assert.Equal([10, 10, 10], Worker.Numbers(loft["max"]));
        Assert.Equal(10.0 / 3 * (100 + 36 + 60), loft["volume"]!.GetValue<double>(), 6);
        Assert.True(worker.Result("export")["readback"]!["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void SmoothAndRoundedRectangleLoftsAreSolids()
    {
        var smooth = worker.Add("""{"operation":"loft","profileCurve":"smooth","sections":[[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],[[2,2,10],[8,2,10],[8,8,10],[2,8,10]]]}""");
        Assert.True(smooth["solid"]!.GetValue<bool>());
        // The smooth section passes through its points and bulges past the square between them.
        Assert.InRange(Worker.Numbers(smooth["max"])[0], 10.5, 12);
        var rounded = worker.Add("""{"operation":"loft","roundedRectangleSections":[{"center":[50,0,0],"width":40,"depth":20,"radius":5},{"center":[50,0,10],"width":30,"depth":16,"radius":4}]}""");
        Assert.True(rounded["solid"]!.GetValue<bool>());
        Assert.Equal([30, -10, 0], Worker.Numbers(rounded["min"]));
        Assert.Equal([70, 10, 10], Worker.Numbers(rounded["max"]));
        Assert.InRange(rounded["volume"]!.GetValue<double>(), 6000, 6400);
        Assert.Equal((1152, 808), Worker.PngSize(Convert.FromBase64String(worker.Result("preview")["data"]!.GetValue<string>())));
    }

    [Fact]
    public void RevolvingAProfileWithBothEndsOnTheAxisGivesASolid()
    {
        var revolved = worker.Add("""{"operation":"revolve","origin":[100,0,0],"points":[[100,0,0],[110,0,0],[110,0,10],[100,0,10]]}""");
        Assert.True(revolved["solid"]!.GetValue<bool>());
        Assert.Equal([90, -10, 0], Worker.Numbers(revolved["min"]));
        Assert.InRange(revolved["volume"]!.GetValue<double>(), 3100, Math.PI * 1000);
    }

    [Theory]
    [InlineData("""{"operation":"loft","profileCurve":"smooth","sections":[[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],[[0,0,5],[10,0,5],[5,12,5]]]}""", "Smooth loft sections need matching counts")]
    [InlineData("""{"operation":"loft","roundedRectangleSections":[{"center":[0,0,0],"width":20,"depth":10,"radius":5},{"center":[0,0,10],"width":20,"depth":10,"radius":2}]}""", "Rounded rectangle radius must leave four straight sides")]
    [InlineData("""{"operation":"loft","roundedRectangleSections":[{"center":[0,0,0],"width":20,"depth":10,"radius":2},{"center":[0,0,10],"width":20,"depth":10,"radius":2},{"center":[0,0,5],"width":20,"depth":10,"radius":2}]}""", "Rounded rectangle Z heights must be strictly ordered")]
    [InlineData("""{"operation":"box","size":[1,1,1],"profileCurve":"smooth"}""", "profileCurve is only supported for loft.")]
    public void LoftRulesRefuseTheStep(string arguments, string message) =>
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: " + message, worker.Error("build", arguments));
}
