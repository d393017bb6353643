/*
 * Drives McpServer over real HTTP requests with the McpTools handler and a live Session. Each test
 * gets a fresh temporary data folder, a server that is already running, and a log of tool calls
 * taken from the Logged event. Post sends one request whose method, path, token and Host header
 * can each be changed. The tests cover the JSON-RPC answers, HTTP rejections, notifications and
 * batches, and how the token persists across server instances.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Ply3D.Core;

namespace Ply3D.Tests;

/// <summary>Over HTTP through McpServer on its fixed port, with the real handler and the engine stand-in.</summary>
public sealed class McpServerTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Session session = new();
    private readonly McpServer server;
    private readonly HttpClient http = new();
    private readonly List<(string Tool, bool Ok)> log = [];

    public McpServerTests()
    {
        // XDG_DATA_HOME is pointed at the temporary folder before any server is built, and Dispose
        // deletes that folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.folder);
        this.server = new McpServer(new McpTools(this.session).Handle);
        // The lock is needed because Logged may be raised from request threads while the tests
        // read the list.
        this.server.Logged += (tool, _, ok) => { lock (this.log) this.log.Add((tool, ok)); };
        this.server.Start();
        Assert.True(this.server.IsRunning, this.server.LastError);
    }

    public void Dispose()
    {
        this.server.Stop();
        this.session.Dispose();
        this.http.Dispose();
        Directory.Delete(this.folder, true);
    }

    /// <summary>
    /// Post sends a request to the loopback address on the default port. It attaches a JSON body
    /// only for POST and always sends a bearer token, which is the server's current token unless
    /// one is passed in. An empty response body gives null instead of a parse error.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonNode? Body)> Post(string body, string? token = null, string method = "POST", string path = "/mcp", string? host = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{McpServer.DefaultPort}{path}");
        if (method == "POST")
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // TryAddWithoutValidation lets deliberately wrong token values through without the client
        // checking the header.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (token ?? this.server.Token));
        if (host != null)
            request.Headers.Host = host;
        var response = await this.http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
    }

    [Fact]
    public async Task Answers_initialize_tools_list_and_tools_call()
    {
        var (status, init) = await Post("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, init!["id"]!.GetValue<int>());
        Assert.Equal("2025-06-18", init["result"]!["protocolVersion"]!.GetValue<string>());

        var (_, list) = await Post("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        var names = list!["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>());
        // The tool list must name exactly these two tools, in this order.
        Assert.Equal(["add_box", "list_bodies"], names);

        var (_, call) = await Post("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"add_box","arguments":{"width":2,"height":3,"depth":4}}}""");
        Assert.False(call!["result"]!["isError"]!.GetValue<bool>());
        var body = JsonNode.Parse(call["result"]!["content"]![0]!["text"]!.GetValue<string>())!;
        // A box of 2 by 3 by 4 must report a volume of 2*3*4 = 24.
        Assert.Equal(24, body["volume"]!.GetValue<double>());

        var (_, fail) = await Post("""{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"add_box","arguments":{"width":0}}}""");
        Assert.True(fail!["result"]!["isError"]!.GetValue<bool>());
        Assert.Contains("width", fail["result"]!["content"]![0]!["text"]!.GetValue<string>());
        // The log holds initialize and each tool call under the tool's name, but not tools/list.
        // The engine error is logged with ok set to false.
        Assert.Equal([("initialize", true), ("add_box", true), ("add_box", false)], this.log);

        var (_, unknown) = await Post("""{"jsonrpc":"2.0","id":5,"method":"resources/list"}""");
        // An unknown method gets the JSON-RPC "method not found" code in an error object, not an
        // isError result.
        Assert.Equal(-32601, unknown!["error"]!["code"]!.GetValue<int>());
    }

    [Fact]
    public async Task Rejects_bad_requests()
    {
        const string ping = """{"jsonrpc":"2.0","id":1,"method":"ping"}""";
        // Each request changes exactly one thing from a valid ping. The final valid ping returning
        // OK shows that each earlier rejection came from the changed part.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(ping, token: "wrong")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(ping, host: "example.com")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(ping, path: "/other")).Status);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Post(ping, method: "GET")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("{")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post(ping)).Status);
    }

    [Fact]
    public async Task Notifications_get_no_reply()
    {
        const string notification = """{"jsonrpc":"2.0","method":"notifications/initialized"}""";
        // A lone notification gets 202 Accepted and no body.
        Assert.Equal(HttpStatusCode.Accepted, (await Post(notification)).Status);
        // In a batch, the reply array leaves out the notification and keeps only the reply with id
        // 7.
        var (status, batch) = await Post($$"""[{"jsonrpc":"2.0","id":7,"method":"ping"},{{notification}}]""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(7, Assert.Single(batch!.AsArray())!["id"]!.GetValue<int>());
    }

    [Fact]
    public void Token_is_kept_in_mcp_json_and_regenerated_there()
    {
        // These extra servers are never started, so they do not compete for the port. A fresh
        // instance reading the same token, and then the regenerated one, shows that the token is
        // stored and reloaded.
        var again = new McpServer(_ => Task.FromResult<JsonNode?>(null));
        Assert.Equal(this.server.Token, again.Token);
        again.RegenerateToken();
        Assert.NotEqual(this.server.Token, again.Token);
        Assert.Equal(again.Token, new McpServer(_ => Task.FromResult<JsonNode?>(null)).Token);
    }
}
