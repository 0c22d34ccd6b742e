/*
 * Serves an update feed from a local HttpListener and checks which answers Updater.CheckAsync
 * gives back. An offer appears only for a newer version whose download host is accepted, with its
 * notes and installer file name.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Normemex.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// Builds the feed JSON with a 64-character sha256 field and a single note.
    /// </summary>
    static string Feed(string version, string url) =>
        $$"""{"version": "{{version}}", "url": "{{url}}", "sha256": "{{new string('a', 64)}}", "notes": ["Faster search"]}""";

    [Fact]
    public async Task ANewerVersionOnTheTrustedAddressIsOfferedAndNothingElse()
    {
        // The feed is served on this machine, on the port the system gives.
        var probe = new TcpListener(IPAddress.Any, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // The server loop reads this variable on each request, so assigning it changes what the
        // next check receives.
        var feed = "";
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(feed));
                c.Response.Close();
            }
        });
        var url = $"http://localhost:{port}/update.json";
        var current = new Version(1, 4, 0);

        feed = Feed("1.5.0", "https://renratia.com/normemex/windows/Normemex-Setup-1.5.0.exe");
        var offer = await Updater.CheckAsync(current, url);
        Assert.Equal(("1.5.0", "Faster search"), (offer!.Version.ToString(3), Assert.Single(offer.Notes)));
        // The same version as the current one gives no offer.
        Assert.Null(await Updater.CheckAsync(new Version(1, 5, 0), url));
        // A two-part version is a whole one, down to its installer's name.
        feed = Feed("1.6", "https://renratia.com/normemex/windows/Normemex-Setup-1.6.0.exe");
        Assert.Equal("Normemex-Setup-1.6.0.exe", (await Updater.CheckAsync(current, url))!.FileName);
        // The host only starts with the expected name and belongs to another domain, so it is
        // refused.
        feed = Feed("1.5.0", "https://renratia.com.example.net/Normemex-Setup-1.5.0.exe");
        Assert.Null(await Updater.CheckAsync(current, url));
    }
}
