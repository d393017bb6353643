/*
 * Answers JSON-RPC messages for the MCP server by mapping each method to a reply built from the
 * session's engine. Handle drops messages without an id, builds a reply that echoes the id, and
 * computes the result inside one lock, so engine calls never overlap. Tool results and engine
 * errors both come back as text content, flagged by isError.
 */
using System.Text.Json.Nodes;
using Ply3D.Core;

namespace Ply3D;

/// <summary>
/// Manejador de los mensajes JSON-RPC que recibe <see cref="McpServer"/>: responde a initialize, ping,
/// tools/list y tools/call con las herramientas del motor de la sesión, una llamada al motor a la vez.
/// </summary>
public sealed class McpTools
{
    private readonly Session session;
    private readonly object gate = new();

    public McpTools(Session session)
    {
        this.session = session;
    }

    /// <summary>Respuesta a un mensaje, o null para una notificación (sin id).</summary>
    public Task<JsonNode?> Handle(JsonObject message)
    {
        // A missing id, or a JSON null id, counts as a notification: nothing runs and no reply is
        // built.
        if (message["id"] is not { } id)
            return Task.FromResult<JsonNode?>(null);
        // A missing method becomes the empty string, which falls to the default branch and gets
        // error -32601.
        var method = message["method"]?.GetValue<string>() ?? "";
        var parameters = message["params"];
        // The id is cloned because a JsonNode can have only one parent, and it still belongs to
        // the incoming message.
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        // Handle can be called from several requests at once, and this lock runs only one of them
        // against the engine at a time.
        lock (gate)
        {
            switch (method)
            {
                case "initialize":
                    reply["result"] = new JsonObject
                    {
                        ["protocolVersion"] = parameters?["protocolVersion"]?.DeepClone(),
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = "Ply3D", ["version"] = "1.0" },
                    };
                    break;
                case "ping":
                    reply["result"] = new JsonObject();
                    break;
                case "tools/list":
                    reply["result"] = new JsonObject { ["tools"] = session.Call("list_tools")?.DeepClone() };
                    break;
                case "tools/call":
                    // Only Ply3DException becomes an isError result; any other exception leaves
                    // Handle uncaught.
                    try
                    {
                        var result = session.Call(parameters?["name"]?.GetValue<string>() ?? "", parameters?["arguments"]);
                        // The engine's result is serialised into one text item, and a null result
                        // becomes the text "null".
                        reply["result"] = Text(result?.ToJsonString() ?? "null", false);
                    }
                    catch (Ply3DException ex)
                    {
                        reply["result"] = Text(ex.Message, true);
                    }
                    break;
                default:
                    reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "método no encontrado: " + method };
                    break;
            }
        }
        return Task.FromResult<JsonNode?>(reply);
    }

    private static JsonObject Text(string text, bool isError) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError,
    };
}
