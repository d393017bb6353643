/*
 * Wraps a native session handle so that tools can be called and body meshes fetched through
 * P/Invoke. The handle is created with the object and used by Call and BodyMesh. Dispose releases
 * it and zeroes it, so any later Call throws ObjectDisposedException. Call sends JSON arguments to
 * the native layer and reads back a UTF-8 JSON envelope, which it unwraps or turns into a
 * Ply3DException.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ply3D.Core;

/// <summary>Managed wrapper over the <c>ply3d_*</c> C ABI.</summary>
public sealed class Session : IDisposable
{
    private const string Lib = "Ply3DNative";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ply3d_session_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ply3d_session_free(nint session);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ply3d_call(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tool,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string args);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ply3d_body_mesh(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bodyId,
        float[]? output,
        int capacity);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ply3d_string_free(nint s);

    private nint handle = ply3d_session_new();

    /// <summary>Invoke a Ply3D tool and parse its JSON result.</summary>
    public JsonNode? Call(string tool, object? args = null)
    {
        ObjectDisposedException.ThrowIf(handle == nint.Zero, this);

        // A null argument becomes an empty object, and a string is passed through as
        // already-serialized JSON. Anything else is serialized with System.Text.Json.
        var json = args switch
        {
            null => "{}",
            string s => s,
            JsonNode n => n.ToJsonString(),
            _ => JsonSerializer.Serialize(args),
        };

        var ptr = ply3d_call(handle, tool, json);
        string raw;
        try
        {
            // If the pointer is null, "{}" is used instead, which has no ok field, so Call throws
            // with the message "Error".
            raw = Marshal.PtrToStringUTF8(ptr) ?? "{}";
        }
        finally
        {
            // The native string is copied first, then freed through the native free function even
            // if the copy throws.
            ply3d_string_free(ptr);
        }

        var env = JsonNode.Parse(raw)!;
        // Only an explicit ok: true passes; a missing or false ok is treated as an error.
        if (env["ok"]?.GetValue<bool>() != true)
        {
            throw new Ply3DException(env["error"]?.GetValue<string>() ?? "Error");
        }

        return env["result"];
    }

    /// <summary>
    /// Bulk mesh transfer for a body as a flat float[].
    /// Returns <c>null</c> on error.
    /// </summary>
    public float[]? BodyMesh(string bodyId)
    {
        // Query required capacity (pass null + 0 to get size).
        var needed = ply3d_body_mesh(handle, bodyId, null, 0);
        if (needed < 0) return null;
        var buf = new float[needed];
        ply3d_body_mesh(handle, bodyId, buf, needed);
        return buf;
    }

    public void Dispose()
    {
        if (handle != nint.Zero)
        {
            ply3d_session_free(handle);
        }

        // With the handle zeroed, a second Dispose frees nothing.
        handle = nint.Zero;
    }
}
