/*
 * Wraps HttpClient so that each test call carries what a settings page sends. It takes the session
 * token from the text after "#mbgw=" in StartUrl. It sends the connection revision once Desktop
 * has read it, and on POST it sends the last settings revision the server returned. Send hands
 * back the status, the JSON when the body is an object, and the raw text.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MbgwConfigurator.Tests;

/// <summary>
/// Calls the local server the way the settings pages do: the session token from StartUrl and the
/// connection and settings revisions in headers.
/// </summary>
internal sealed class Http(LocalServer server) : IDisposable
{
    private readonly HttpClient client = new() { BaseAddress = new Uri(server.Origin), Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// StartUrl must contain "#mbgw=". The token is the text that follows it.
    /// </summary>
    public string Token = server.StartUrl.Split("#mbgw=")[1];
    /// <summary>
    /// Stays null until Desktop runs, and while it is null no connection header is sent.
    /// </summary>
    public int? Connection;
    /// <summary>
    /// Taken from the X-MBGW-Config header of any response and sent back only on POST, so a save
    /// uses whatever revision the latest response carried.
    /// </summary>
    public string? Config;

    public async Task<(HttpStatusCode Code, JsonElement Json, string Text)> Send(HttpMethod method, string path, string? body = null, byte[]? bytes = null, string? host = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (Token != "") request.Headers.Add("X-MBGW-Session", Token);
        if (Connection != null) request.Headers.Add("X-MBGW-Connection", Connection.ToString());
        if (Config != null && method == HttpMethod.Post) request.Headers.Add("X-MBGW-Config", Config);
        if (host != null) request.Headers.Host = host;
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // When both body and bytes are given, the bytes replace the JSON content.
        if (bytes != null) request.Content = new ByteArrayContent(bytes);
        using var response = await client.SendAsync(request);
        if (response.Headers.TryGetValues("X-MBGW-Config", out var values)) Config = values.First();
        var text = await response.Content.ReadAsStringAsync();
        // Only a body that starts with '{' is parsed, so an HTML page leaves Json at default.
        // Clone keeps the element usable on its own after parsing.
        var json = text.StartsWith('{') ? JsonDocument.Parse(text).RootElement.Clone() : default;
        return (response.StatusCode, json, text);
    }

    public Task<(HttpStatusCode Code, JsonElement Json, string Text)> Get(string path) => Send(HttpMethod.Get, path);
    public Task<(HttpStatusCode Code, JsonElement Json, string Text)> Post(string path, object body) => Send(HttpMethod.Post, path, JsonSerializer.Serialize(body));

    /// <summary>Reads /api/desktop and keeps its revision, as a page does after a 409.</summary>
    public async Task<JsonElement> Desktop()
    {
        var desktop = (await Get("/api/desktop")).Json;
        Connection = desktop.GetProperty("revision").GetInt32();
        return desktop;
    }

    public void Dispose() => client.Dispose();
}
