namespace Ply3D.Core;

/// <summary>Error returned by the native layer (<c>ok: false</c>).</summary>
public sealed class Ply3DException : Exception
{
    /// <summary>
    /// The message is the engine's "error" text, or "Error" when none is given.
    /// </summary>
    public Ply3DException(string message) : base(message) { }
}
