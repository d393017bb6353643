using Microsoft.UI.Xaml;

namespace Ply3D;

public sealed class FeatureItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Suppressed { get; set; }
    public bool RolledBack { get; set; }
    public string Error { get; set; } = "";

    /// <summary>Suprimida o por encima de la barra de retroceso: visualmente apagada.</summary>
    public double Opacity => Suppressed || RolledBack ? 0.45 : 1.0;
    /// <summary>
    /// Any non-empty error text shows the error mark.
    /// </summary>
    public Visibility ErrorVisibility => Error.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
