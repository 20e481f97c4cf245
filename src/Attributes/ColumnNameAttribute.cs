namespace Quantum.Data.Core.Attributes;

/// <summary>
/// Especifica el nombre de la columna SQL que corresponde a una propiedad.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ColumnNameAttribute : Attribute
{
    /// <summary>
    /// Obtiene el nombre de la columna.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="ColumnNameAttribute"/>.
    /// </summary>
    /// <param name="name">El nombre de la columna.</param>
    public ColumnNameAttribute(string name)
    {
        Name = name;
    }
}
