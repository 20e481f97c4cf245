namespace Quantum.Data.Core.Attributes;

/// <summary>
/// Indica que una propiedad debe omitirse al mapear un objeto a columnas o parámetros SQL.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class IgnoreAttribute : Attribute
{
}
