/*
 * Serves JSON-RPC over hand-parsed HTTP/1.1 on the loopback interface. Start opens the listener
 * and an accept loop. Each connection is read as one request, and Respond checks its host, origin,
 * path, method and bearer token. The JSON body, a single message or a batch, then goes through
 * Handle to the delegate given to the constructor, and one response is written before the
 * connection closes. Start, Stop and RegenerateToken rewrite the port, token, URL and running
 * state to a JSON file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ply3D;

/// <summary>
/// Servidor MCP (Model Context Protocol) por Streamable HTTP, para que Claude Desktop, Claude Code u otro
/// agente pueda manejar Ply3D. Escucha solo en 127.0.0.1, exige un token bearer y solo responde en POST /mcp
/// (sin SSE ni sesiones: todos los mensajes que espera este cliente se resuelven por HTTP).
/// </summary>
public sealed class McpServer
{
    public const int DefaultPort = 47131;

    /// <summary>
    /// Receives each JSON-RPC object and returns the reply to send, or null when the message needs
    /// no reply.
    /// </summary>
    private readonly Func<JsonObject, Task<JsonNode?>> handle;
    private TcpListener? listener;
    private CancellationTokenSource? cancel;

    public McpServer(Func<JsonObject, Task<JsonNode?>> handle)
    {
        this.handle = handle;
        Port = DefaultPort;
        // Reuses the saved token so a configured client keeps working; a freshly made one reaches
        // disk only when WriteConfig next runs.
        Token = LoadOrCreateToken();
    }

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ply3D");

    public static string ConfigPath => Path.Combine(Folder, "mcp.json");

    public int Port { get; }
    public string Token { get; private set; }
    public bool IsRunning { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>URL pública del endpoint MCP.</summary>
    public string Url => $"http://127.0.0.1:{Port}/mcp";

    /// <summary>Herramienta (o método), argumentos y si tuvo éxito, de cada llamada atendida (para el panel).</summary>
    public event Action<string, string, bool>? Logged;

    private static string LoadOrCreateToken()
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(ConfigPath));
            var existing = root?["token"]?.GetValue<string>();
            // Any saved string of 32 or more characters is kept; a missing file, bad JSON or
            // non-string token ends in the empty catch and falls through to a new token.
            if (existing is { Length: >= 32 })
                return existing;
        }
        catch
        {
        }
        return NewToken();
    }

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, enough to pass the length check on the
    /// next load.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private void WriteConfig()
    {
        Directory.CreateDirectory(Folder);
        var cfg = new JsonObject
        {
            ["port"] = Port,
            ["token"] = Token,
            ["url"] = Url,
            ["running"] = IsRunning,
        };
        File.WriteAllText(ConfigPath, cfg.ToJsonString());
    }

    public void RegenerateToken()
    {
        // Respond compares against Token on every request, so the old token is refused from the
        // next request on.
        Token = NewToken();
        WriteConfig();
    }

    public void Start()
    {
        if (listener != null)
            return;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            IsRunning = true;
            LastError = null;
            cancel = new CancellationTokenSource();
            _ = AcceptLoop(listener, cancel.Token);
        }
        catch (Exception ex)
        {
            // Clearing the listener lets a later Start try again, while LastError keeps the
            // reason.
            listener = null;
            IsRunning = false;
            LastError = ex.Message;
        }
        // Runs after success and failure alike, so the file records running as false when the port
        // could not be opened.
        WriteConfig();
    }

    public void Stop()
    {
        // Cancelling and stopping the listener makes the pending accept throw, which ends
        // AcceptLoop.
        cancel?.Cancel();
        listener?.Stop();
        listener = null;
        IsRunning = false;
        WriteConfig();
    }

    private async Task AcceptLoop(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await l.AcceptTcpClientAsync(ct); } catch { break; }
            // Not awaited, so a slow client does not hold up the next accept.
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            // Any failure is swallowed; the client is then disposed and the connection closes with
            // no reply.
            try
            {
                using var stream = client.GetStream();
                var (method, path, headers, body) = await ReadRequest(stream);
                var response = await Respond(method, path, headers, body);
                await stream.WriteAsync(response);
            }
            catch
            {
            }
        }
    }

    private static async Task<(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)> ReadRequest(NetworkStream stream)
    {
        var buffer = new List<byte>();
        var chunk = new byte[65536];
        int headerEnd = -1;
        // Reads until the blank line ending the headers appears, refusing more than 8 MiB of
        // buffered data.
        while (headerEnd < 0)
        {
            int n = await stream.ReadAsync(chunk);
            if (n == 0) throw new IOException("closed");
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
            headerEnd = IndexOf(buffer, Encoding.ASCII.GetBytes("\r\n\r\n"));
            if (buffer.Count > 8 * 1024 * 1024) throw new IOException("too big");
        }
        var head = Encoding.UTF8.GetString(buffer.GetRange(0, headerEnd).ToArray()).Split("\r\n");
        var start = head[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lines with no colon, or with one at the start, are skipped; a repeated header keeps its
        // last value.
        foreach (var h in head.Skip(1))
        {
            int colon = h.IndexOf(':');
            if (colon > 0)
                headers[h[..colon].Trim()] = h[(colon + 1)..].Trim();
        }
        // A missing or non-numeric Content-Length counts as an empty body.
        int length = int.TryParse(headers.GetValueOrDefault("Content-Length"), out var l) ? l : 0;
        if (length > 8 * 1024 * 1024) throw new IOException("too big");
        // The body starts after the four bytes of the blank line.
        int bodyStart = headerEnd + 4;
        // With the terminator at index 120, the body starts at 124 and reading continues until the
        // buffer holds 124 plus length bytes; extra bytes are dropped.
        while (buffer.Count - bodyStart < length)
        {
            int n = await stream.ReadAsync(chunk);
            if (n == 0) throw new IOException("closed");
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
        }
        // Drops the query string, so POST /mcp?x=1 HTTP/1.1 yields the path /mcp.
        var path = start.Length > 1 ? start[1].Split('?')[0] : "/";
        return (start[0], path, headers, buffer.GetRange(bodyStart, length).ToArray());
    }

    private static int IndexOf(List<byte> data, byte[] pattern)
    {
        for (int i = 0; i + pattern.Length <= data.Count; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length && match; j++)
                match = data[i + j] == pattern[j];
            if (match)
                return i;
        }
        return -1;
    }

    private async Task<byte[]> Respond(string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        // Keeps only the part before the colon, so localhost:47131 checks as localhost; a missing
        // Host becomes empty and is refused.
        var host = headers.GetValueOrDefault("Host", "").Split(':')[0];
        if (host != "127.0.0.1" && host != "localhost")
            return Http(403, new JsonObject { ["error"] = "host no permitido" });
        // A request without Origin passes; one that has it must start with a loopback origin.
        if (headers.TryGetValue("Origin", out var origin) && !origin.StartsWith("http://127.0.0.1") && !origin.StartsWith("http://localhost"))
            return Http(403, new JsonObject { ["error"] = "origen no permitido" });
        if (path != "/mcp")
            return Http(404, new JsonObject { ["error"] = "not found" });
        if (method != "POST")
            return Http(405, new JsonObject { ["error"] = "usar POST" });
        if (headers.GetValueOrDefault("Authorization") != "Bearer " + Token)
        {
            Logged?.Invoke("auth", "token inválido", false);
            return Http(401, new JsonObject { ["error"] = "token inválido" });
        }
        JsonNode? req;
        // An empty body also fails to parse and gets the parse error, with a null id because none
        // could be read.
        try { req = JsonNode.Parse(body); }
        catch
        {
            return Http(400, new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = null,
                ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "JSON inválido" },
            });
        }
        // Non-object entries are skipped and messages without a reply are left out; if none
        // replies, 202 is sent with no body.
        if (req is JsonArray arr)
        {
            var replies = new JsonArray();
            foreach (var item in arr.OfType<JsonObject>())
            {
                var r = await Handle(item);
                if (r != null)
                    replies.Add(r);
            }
            return replies.Count == 0 ? Http(202, null) : Http(200, replies);
        }
        if (req is not JsonObject o)
            return Http(400, new JsonObject { ["error"] = "mensaje inválido" });
        var one = await Handle(o);
        return one == null ? Http(202, null) : Http(200, one);
    }

    private async Task<JsonNode?> Handle(JsonObject m)
    {
        var method = m["method"]?.GetValue<string>() ?? "";
        var toolName = method == "tools/call" ? m["params"]?["name"]?.GetValue<string>() ?? "" : method;
        try
        {
            var r = await handle(m);
            // Counts as a failure when the result carries isError true or the reply has an error
            // member.
            var error = r?["result"]?["isError"] is { } fail && fail.GetValue<bool>() || r?["error"] != null;
            if (method == "tools/call" || method == "initialize")
                Logged?.Invoke(toolName, method == "initialize" ? "" : m["params"]?["arguments"]?.ToJsonString() ?? "", !error);
            return r;
        }
        catch (Exception ex)
        {
            Logged?.Invoke(toolName, ex.Message, false);
            // A handler exception becomes an internal error with code -32603; the id is cloned
            // because a JSON node can have only one parent. Without an id the message is a
            // notification and gets no reply.
            return m["id"] != null
                ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = m["id"]!.DeepClone(), ["error"] = new JsonObject { ["code"] = -32603, ["message"] = ex.Message } }
                : null;
        }
    }

    private static byte[] Http(int status, JsonNode? json)
    {
        var body = json == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(json.ToJsonString());
        // Connection: close matches Serve closing the socket after one response, and Content-Type
        // is sent only with a body; a 202 with null is just the status line, Content-Length: 0,
        // Connection: close and the blank line.
        var head = $"HTTP/1.1 {status} {status switch { 200 => "OK", 202 => "Accepted", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" }}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n" + (json == null ? "" : "Content-Type: application/json\r\n") + "\r\n";
        var h = Encoding.ASCII.GetBytes(head);
        var all = new byte[h.Length + body.Length];
        Array.Copy(h, all, h.Length);
        Array.Copy(body, 0, all, h.Length, body.Length);
        return all;
    }
}
