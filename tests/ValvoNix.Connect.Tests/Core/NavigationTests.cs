using System.Net;
using System.Net.Http.Headers;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Stubs;

namespace ValvoNix.Connect.Tests.Core;

public class NavigationTests
{
    private static readonly EndpointDescriptor Endpoint = Documents.Endpoint("eu", "https://eu.valvonix.example", 1);
    private static readonly Dictionary<string, string> TerminalOrigins = new() { ["eu.valvonix.example"] = "trade.eu.valvonix.example" };

    private static ShellAdmission Admit(string url, bool gesture = false, bool storeHandoff = false) =>
        ShellNavigation.Admit(ShellNavigation.Evaluate(url, Endpoint, gesture, allowCTraderStoreHandoff: storeHandoff,
            terminalOrigins: TerminalOrigins), url);

    [Fact]
    public void ANavigationLoadsOnTheOriginAndIsRoutedHandedOutOrRefusedElsewhere()
    {
        Assert.Equal(new ShellAdmission(true, false), Admit("https://eu.valvonix.example/fa/dashboard"));
        Assert.Equal(new ShellAdmission(false, true, new Uri("https://trade.eu.valvonix.example/chart?s=1")),
            Admit("https://console.valvonixbrokers.com/chart?s=1"));
        Assert.Equal(new ShellAdmission(false, true, new Uri("https://eu.valvonix.example/fa/profile")),
            Admit("https://client.valvonixbrokers.com/fa/profile"));
        Assert.Equal(new ShellAdmission(true, false), Admit("https://news.example/article"));
        Assert.Equal(new ExternalHandoff(new Uri("https://wa.me/15550100000"), "https://wa.me/15550100000"),
            Admit("https://wa.me/15550100000", gesture: true).External);
        Assert.Equal(new ShellAdmission(true, false), Admit("https://wa.me/15550100000", gesture: false));
        Assert.True(Admit("market://details?id=com.valvonix.ct", storeHandoff: true).External!.IsStoreHandoff);
        Assert.Equal(new ShellAdmission(false, true), Admit("market://details?id=com.valvonix.ct"));
        Assert.Equal(new ShellAdmission(false, true), Admit("https://user:pass@eu.valvonix.example/"));
        Assert.Equal(new ShellAdmission(false, true), Admit("javascript:alert(1)"));
    }

    [Theory]
    [InlineData("application/pdf", null, DownloadResponseVerdict.Accept)]
    [InlineData("text/html", null, DownloadResponseVerdict.RefusedContentType)]
    [InlineData("image/png", DownloadPolicy.MaxBytes + 1, DownloadResponseVerdict.TooLarge)]
    public void ADownloadIsCheckedByTypeAndSize(string mediaType, long? length, DownloadResponseVerdict expected)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        response.Content.Headers.ContentLength = length;
        response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "../statement" };

        DownloadResponseCheck check = DownloadResponse.Check(response, new Uri("https://eu.valvonix.example/files/1"));

        Assert.Equal(expected, check.Verdict);
        Assert.Equal(expected == DownloadResponseVerdict.Accept ? "statement.pdf" : null, check.FileName);
        Assert.False(ShellNavigation.IsOwnOrigin(ShellNavigation.Evaluate("https://files.example/statement.pdf", Endpoint, true)));
    }

    [Fact]
    public void TheCameraIsForTheEndpointAndTheUserAgentCarriesTheSuffixOnce()
    {
        Assert.True(WebCameraPolicy.CanRequest("https://eu.valvonix.example", "https://eu.valvonix.example/fa/kyc", Endpoint.Origin));
        Assert.True(WebCameraPolicy.CanRequest("https://api.sumsub.com", "https://eu.valvonix.example/fa/kyc", Endpoint.Origin));
        Assert.False(WebCameraPolicy.CanRequest("https://eu.valvonix.example", "https://other.example/kyc", Endpoint.Origin));
        Assert.False(WebCameraPolicy.CanRequest("https://other.example", "https://eu.valvonix.example/fa/kyc", Endpoint.Origin));

        string? suffix = PortalUserAgent.Suffix("MacCatalyst", "1.2.3", ConfigChannel.Production);
        string agent = PortalUserAgent.Append("Mozilla/5.0 AppleWebKit", suffix)!;
        Assert.Equal("Mozilla/5.0 AppleWebKit valvoNixConnect/1.2.3 (maccatalyst; production)", agent);
        Assert.Equal(agent, PortalUserAgent.Append(agent, suffix));
        Assert.Null(PortalUserAgent.Suffix("Tizen", "1.2.3", ConfigChannel.Production));
    }
}
