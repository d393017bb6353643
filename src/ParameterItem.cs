namespace Ply3D;

public sealed class ParameterItem
{
    public string Name { get; set; } = "";
    public string Expression { get; set; } = "";
    public string Value { get; set; } = "";

    /// <summary>Lo que muestra la lista: el resultado al lado de la fórmula cuando difiere de ella.</summary>
    public string Display => Value.Length > 0 && Value != Expression
        ? $"{Name} = {Expression}  ({Value})"
        : Name + " = " + Expression;
}
