namespace Quantum.Data.SqlBuilder;

/// <summary>
/// Representa una variable de script para capturar datos en operaciones transaccionales.
/// </summary>
public class ScriptVariable
{
    /// <summary>
    /// Obtiene el nombre de la variable.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Obtiene el tipo SQL de la variable.
    /// </summary>
    public string SqlType { get; }

    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="ScriptVariable"/>.
    /// </summary>
    /// <param name="name">El nombre de la variable.</param>
    /// <param name="sqlType">El tipo SQL de la variable.</param>
    public ScriptVariable(string name, string sqlType)
    {
        // Adds the "@" prefix only when it is missing, so "Id" and "@Id" both give Name "@Id", the
        // form used in DECLARE and in replaced command text.
        Name = name.StartsWith("@") ? name : "@" + name;
        SqlType = sqlType;
    }
}
