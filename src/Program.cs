/*
 * Console host that serves the engine session over MCP until the operator quits. It starts the
 * server, prints its URL, token and config path, and then reads commands until "salir" or the end
 * of input. Each logged tool call is printed as ok or error. The process exits with 1 if the first
 * start fails.
 */
using Ply3D;
using Ply3D.Core;

// The session is disposed when the program ends, after the final Stop.
using var session = new Session();
var server = new McpServer(new McpTools(session).Handle);
server.Logged += (tool, args, ok) => Console.WriteLine($"[{(ok ? "ok" : "error")}] {tool} {args}");
server.Start();
// Start reports failure through IsRunning and LastError, not through an exception.
if (!server.IsRunning)
{
    Console.Error.WriteLine("No se pudo iniciar el servidor MCP: " + server.LastError);
    return 1;
}
Console.WriteLine($"Servidor MCP en {server.Url}");
Console.WriteLine($"Token: {server.Token}");
Console.WriteLine($"Configuración: {McpServer.ConfigPath}");
Console.WriteLine("Órdenes: token (nuevo token), parar, iniciar, salir");
// End of input gives null, which ends the loop just as "salir" does.
while (Console.ReadLine()?.Trim() is { } command && command != "salir")
{
    switch (command)
    {
        case "token":
            server.RegenerateToken();
            Console.WriteLine($"Token: {server.Token}");
            break;
        case "parar":
            server.Stop();
            Console.WriteLine("Servidor parado");
            break;
        case "iniciar":
            // After "parar", the same server object can be started again.
            server.Start();
            Console.WriteLine(server.IsRunning ? $"Servidor MCP en {server.Url}" : "No se pudo iniciar: " + server.LastError);
            break;
        default:
            Console.WriteLine("Orden desconocida: token, parar, iniciar o salir");
            break;
    }
}
server.Stop();
return 0;
