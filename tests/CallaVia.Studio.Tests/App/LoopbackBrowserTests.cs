/*
 * Exercises the loopback sign-in browser used with OidcClient. A callback stands in for opening
 * the system browser, and the browser then waits on a local port for the provider's redirect. The
 * tests cover three cases: a redirect that completes the sign-in, no redirect before the timeout,
 * and a callback that reports it could not open. Each test first picks a free port for the
 * listener to bind.
 */
using System.Net;
using System.Net.Sockets;
using CallaVia.Studio.Auth;
using IdentityModel.OidcClient.Browser;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class LoopbackBrowserTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port; the port is read back and
    /// freed when the probe is disposed, so LoopbackBrowser can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task RedirectToTheLoopbackListenerCompletesTheSignIn()
    {
        var port = FreePort();
        using var http = new HttpClient();
        Task<HttpResponseMessage>? redirect = null;
        // The "system browser" here is the test itself following the provider's redirect.
        var browser = new LoopbackBrowser(port, _ =>
        {
            // The request is started but not awaited inside the synchronous callback; the task is
            // kept and awaited after InvokeAsync returns, to check the page the listener sent
            // back.
            redirect = http.GetAsync($"http://127.0.0.1:{port}/?code=abc&state=xyz");
            return true;
        });

        var result = await browser.InvokeAsync(
            new BrowserOptions("https://auth.example/authorize", browser.RedirectUri) { Timeout = TimeSpan.FromSeconds(10) },
            TestContext.Current.CancellationToken);

        Assert.Equal(BrowserResultType.Success, result.ResultType);
        // The whole redirect URL, query included, is reported as the response.
        Assert.Equal($"http://127.0.0.1:{port}/?code=abc&state=xyz", result.Response);
        using var page = await redirect!;
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }

    [Fact]
    public async Task NoRedirectWithinTheTimeoutReportsTimeout()
    {
        // The callback claims success, but nothing ever requests the port, so only the 300 ms
        // timeout can end the wait.
        var browser = new LoopbackBrowser(FreePort(), _ => true);

        var result = await browser.InvokeAsync(
            new BrowserOptions("https://auth.example/authorize", browser.RedirectUri) { Timeout = TimeSpan.FromMilliseconds(300) },
            TestContext.Current.CancellationToken);

        Assert.Equal(BrowserResultType.Timeout, result.ResultType);
    }

    [Fact]
    public async Task BrowserThatCannotOpenFailsWithoutWaiting()
    {
        // Returning false from the callback must produce UnknownError straight away; these options
        // set no Timeout.
        var browser = new LoopbackBrowser(FreePort(), _ => false);

        var result = await browser.InvokeAsync(
            new BrowserOptions("https://auth.example/authorize", browser.RedirectUri),
            TestContext.Current.CancellationToken);

        Assert.Equal(BrowserResultType.UnknownError, result.ResultType);
    }
}
