namespace Quantum.Data.SqlBuilder;

/// <summary>
/// Define los tipos de comandos que el <see cref="SqlBuilder"/> puede construir.
/// </summary>
public enum SqlCommandType
{
    /// <summary>
    /// Comando SELECT para consultar datos.
    /// </summary>
    Select,

    /// <summary>
    /// Comando INSERT para añadir nuevos registros.
    /// </summary>
    Insert,

    /// <summary>
    /// Comando UPDATE para modificar registros existentes.
    /// </summary>
    Update,

    /// <summary>
    /// Comando DELETE para eliminar registros.
    /// </summary>
    Delete,

    /// <summary>
    /// Llamada a un procedimiento almacenado.
    /// </summary>
    StoredProcedure
}
