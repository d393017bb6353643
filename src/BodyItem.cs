/*
 * Plain data for one body: identifier, name, visibility, size values and volume.
 */
namespace Ply3D;

public sealed class BodyItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Visible { get; set; }
    public double[] Size { get; set; } = [];
    public double Volume { get; set; }
}
