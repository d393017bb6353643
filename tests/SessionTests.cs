/*
 * Exercises Session directly: tool calls with object or JSON-string arguments, listing bodies,
 * errors that carry the engine's text, box meshes, and use after disposal.
 */
using System.Text.Json;
using Ply3D.Core;

namespace Ply3D.Tests;

public sealed class SessionTests
{
    [Fact]
    public void Add_box_returns_the_body_and_lists_it()
    {
        using var session = new Session();
        // Call takes an anonymous object here, and a raw JSON string in the error test.
        var body = session.Call("add_box", new { width = 2, height = 3, depth = 4 })!;
        Assert.Equal(24, body["volume"]!.GetValue<double>());

        // Web options let camelCase JSON fields bind to the BodyItem properties.
        var bodies = session.Call("list_bodies").Deserialize<BodyItem[]>(JsonSerializerOptions.Web)!;
        var listed = Assert.Single(bodies);
        Assert.Equal(body["id"]!.GetValue<string>(), listed.Id);
        Assert.Equal([2.0, 3.0, 4.0], listed.Size);
        Assert.True(listed.Visible);
    }

    [Fact]
    public void Engine_errors_throw_with_the_engine_text()
    {
        using var session = new Session();
        var ex = Assert.Throws<Ply3DException>(() => session.Call("add_box", """{"width":0,"height":1,"depth":1}"""));
        Assert.Contains("width", ex.Message);
        // An unknown tool name is an engine error whose message is exactly "unknown tool: nope".
        Assert.Equal("unknown tool: nope", Assert.Throws<Ply3DException>(() => session.Call("nope")).Message);
    }

    [Fact]
    public void Body_mesh_has_twelve_triangles_and_null_for_unknown_ids()
    {
        using var session = new Session();
        var id = session.Call("add_box", new { width = 1, height = 2, depth = 3 })!["id"]!.GetValue<string>();
        var mesh = session.BodyMesh(id)!;
        // Twelve triangles times three vertices times three floats gives 108 values, and the
        // largest coordinate is the depth of 3.
        Assert.Equal(108, mesh.Length);
        Assert.Equal(3f, mesh.Max());
        Assert.Null(session.BodyMesh("missing"));
    }

    [Fact]
    public void Call_after_dispose_throws()
    {
        var session = new Session();
        session.Dispose();
        // A second Dispose must not throw, but a later Call must throw ObjectDisposedException.
        session.Dispose();
        Assert.Throws<ObjectDisposedException>(() => session.Call("list_bodies"));
    }
}
