using System.Globalization;
using ValvoNix.Connect.App.Services;

namespace ValvoNix.Connect.Tests.App;

public class WebPageZoomTests
{
    [Fact]
    public void ZoomStepsClampsAndReadsBackWhatItSet()
    {
        Assert.Equal(1.1, WebPageZoom.NextFactor(1.0, 1));
        Assert.Equal(0.9, WebPageZoom.NextFactor(1.0, -1));
        Assert.Equal(WebPageZoom.Minimum, WebPageZoom.NextFactor(0.3, -1));
        Assert.Equal(WebPageZoom.Maximum, WebPageZoom.NextFactor(4.95, 1));
        Assert.Equal(1.1, WebPageZoom.ParseFactor(1.1.ToString("R", CultureInfo.InvariantCulture)));
        Assert.Contains("String(1.1 / nativeZoom)", WebPageZoom.SetScript(1.1, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => WebPageZoom.SetScript(6, 2));
        Assert.Throws<InvalidOperationException>(() => WebPageZoom.ParseFactor("NaN"));
        Assert.Equal("110%", WebPageZoom.FormatPercentage(1.1, CultureInfo.InvariantCulture).Replace(" ", ""));
    }
}
