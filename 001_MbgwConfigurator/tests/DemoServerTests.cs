/*
 * Drives one LocalServer over real HTTP against DemoTransport and checks the rules a settings page
 * has to meet. The Host header and the session token are checked before any API answers, and a
 * stale connection revision or settings revision gets 409. Pages and scripts are served with the
 * desktop scripts added to the head. The Http helper carries the token and revisions from one call
 * to the next, so the steps must run in order: Desktop stores the connection revision that the
 * later snapshot calls send.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace MbgwConfigurator.Tests;

/// <summary>
/// The --demo job: LocalServer over HTTP with DemoTransport, as LinuxWindow.ConnectDemo joins them.
/// </summary>
public class DemoServerTests
{
    [Fact]
    public async Task DemoServerServesPagesAndSettings()
    {
        // The message callback does nothing and true selects demo mode. The last argument is what
        // /api/desktop later reports as the connection.
        using var server = new LocalServer(new DemoTransport(), _ => { }, true, "Демонстрация");
        Assert.StartsWith(server.Origin + "/settings.html#mbgw=", server.StartUrl);
        using var http = new Http(server);

        // A foreign Host header gets 403 even though the valid token is sent.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.Send(HttpMethod.Get, "/api/desktop", host: "evil.example:80")).Code);
        var token = http.Token;
        // With an empty token Send leaves out the session header, which also gets 403. The token
        // is put back afterwards.
        http.Token = "";
        Assert.Equal(HttpStatusCode.Forbidden, (await http.Get("/api/desktop")).Code);
        http.Token = token;

        var desktop = await http.Desktop();
        Assert.True(desktop.GetProperty("demo").GetBoolean());
        Assert.True(desktop.GetProperty("connected").GetBoolean());
        Assert.Equal("MBGW15", desktop.GetProperty("model").GetString());
        Assert.Equal("Демонстрация", desktop.GetProperty("connection").GetString());

        // Raising the connection revision one past the value Desktop stored makes the snapshot
        // call answer 409. Lowering it again restores the match.
        http.Connection++;
        Assert.Equal(HttpStatusCode.Conflict, (await http.Get("/api/desktop/config-snapshot")).Code);
        http.Connection--;

        var snapshot = (await http.Get("/api/desktop/config-snapshot")).Json.GetProperty("snapshot");
        var revision = snapshot.GetProperty("revision").GetInt32();
        Assert.Equal(17, snapshot.GetProperty("sections").EnumerateObject().Count());
        Assert.Equal("ixmevia-mbgw15", snapshot.GetProperty("sections").GetProperty("/api/network").GetProperty("hostname").GetString());

        // The save carries the snapshot's revision. Once the save succeeds that revision is out of
        // date, so the next post with the same revision gets 409 and an error status.
        var save = await http.Post("/api/desktop/config", new { revision, requests = new[] { new { path = "/api/network", data = new { hostname = "line-7" } } } });
        Assert.Equal(HttpStatusCode.OK, save.Code);
        var next = (await http.Get("/api/desktop/config-snapshot")).Json.GetProperty("snapshot");
        Assert.Equal("line-7", next.GetProperty("sections").GetProperty("/api/network").GetProperty("hostname").GetString());

        var stale = await http.Post("/api/desktop/config", new { revision, requests = new[] { new { path = "/api/network", data = new { hostname = "line-8" } } } });
        Assert.Equal(HttpStatusCode.Conflict, stale.Code);
        Assert.Equal("error", stale.Json.GetProperty("status").GetString());

        var page = await http.Get("/settings.html");
        Assert.Equal(HttpStatusCode.OK, page.Code);
        // The served page gains the two desktop scripts at the start of its head and the deferred
        // local-service script at its end.
        Assert.Contains("<head><script src='/desktop-firmware.js'></script><script src='/desktop-session.js'></script>", page.Text);
        Assert.Contains("<script src='/local-service.js' defer></script></head>", page.Text);
        Assert.Equal(HttpStatusCode.OK, (await http.Get("/local-service.js")).Code);
        Assert.Contains("data-firmware-updater", (await http.Get("/firmware.html")).Text);
        Assert.Equal(HttpStatusCode.NotFound, (await http.Get("/missing.html")).Code);
    }
}
