using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quantum.Data.SqlBuilder;

/// <summary>
/// Agrupa múltiples comandos SQL para su ejecución atómica en una única transacción.
/// </summary>
public class UnitOfWork
{
    private class CommandStep
    {
        public SqlCommandResult Command { get; init; } = new();
        public ScriptVariable? CaptureVariable { get; set; }
        public string? OutputParameterName { get; set; }
        public bool CaptureWithScopeIdentity { get; set; } // Lee la identidad con SCOPE_IDENTITY() al finalizar la consulta
    }

    private readonly List<CommandStep> _commandSteps = [];
    private readonly List<ScriptVariable> _declaredVariables = [];

    /// <summary>
    /// Agrega un comando a la unidad de trabajo.
    /// </summary>
    /// <param name="buildAction">Una función que construye el comando SQL.</param>
    public void Add(Func<SqlBuilder, SqlCommandResult> buildAction)
    {
        var commandResult = buildAction(new SqlBuilder());
        _commandSteps.Add(new CommandStep { Command = commandResult });
    }

    /// <summary>
    /// Agrega un comando y captura el ID generado a una variable.
    /// </summary>
    /// <param name="variable">La variable de script donde se capturará el ID.</param>
    /// <param name="buildAction">Una función que construye el comando SQL.</param>
    public void AddAndCaptureIdentity(ScriptVariable variable, Func<SqlBuilder, SqlCommandResult> buildAction)
    {
        // Contains compares references, so the same ScriptVariable instance is declared only once.
        // A second instance with the same name would be declared again.
        if (!_declaredVariables.Contains(variable)) _declaredVariables.Add(variable);
        var commandResult = buildAction(new SqlBuilder());
        _commandSteps.Add(new CommandStep { Command = commandResult, CaptureVariable = variable, CaptureWithScopeIdentity = true });
    }

    /// <summary>
    /// Agrega un comando y captura el valor de un parámetro de salida a una variable.
    /// </summary>
    /// <param name="variable">La variable de script donde se capturará el valor.</param>
    /// <param name="outputParameterName">El nombre del parámetro de salida en el SP.</param>
    /// <param name="buildAction">Una función que construye el comando SQL.</param>
    public void AddAndCaptureOutputParameter(ScriptVariable variable, string outputParameterName, Func<SqlBuilder, SqlCommandResult> buildAction)
    {
        if (!_declaredVariables.Contains(variable)) _declaredVariables.Add(variable);
        var commandResult = buildAction(new SqlBuilder());
        _commandSteps.Add(new CommandStep { Command = commandResult, CaptureVariable = variable, OutputParameterName = outputParameterName.StartsWith("@") ? outputParameterName : "@" + outputParameterName });
    }

    /// <summary>
    /// Genera el script T-SQL completo envuelto en un bloque de transacción TRY-CATCH.
    /// </summary>
    /// <returns>El script T-SQL listo para ser ejecutado.</returns>
    public string BuildTransactionalScript()
    {
        // With no steps the script is only a comment and runs nothing.
        if (!_commandSteps.Any()) return "-- No hay comandos para ejecutar en la transacción. --";

        var sb = new StringBuilder();
        sb.AppendLine("BEGIN TRY");
        sb.AppendLine("    BEGIN TRANSACTION;");
        sb.AppendLine();

        // All captured variables are declared at the top, so every step can assign or read them.
        foreach (var variable in _declaredVariables)
            sb.AppendLine($"    DECLARE {variable.Name} {variable.SqlType};");
        if (_declaredVariables.Any()) sb.AppendLine();

        int paramCounter = 0;
        foreach (var step in _commandSteps)
        {
            var commandResult = step.Command;
            var paramsToDeclare = commandResult.Parameters.Where(p => p.Value is not ScriptVariable).ToList();
            var paramsUsingVariables = commandResult.Parameters.Where(p => p.Value is ScriptVariable).ToList();
            var paramNameMap = new Dictionary<string, string>();

            foreach (var param in paramsToDeclare)
            {
                // One counter runs across all steps because the whole script is a single batch and
                // DECLARE names must be unique. With one parameter per step, @p0 in the first step
                // becomes @p0_0 and @p0 in the second becomes @p0_1.
                var newParamName = $"{param.ParameterName}_{paramCounter++}";
                paramNameMap[param.ParameterName] = newParamName;
                sb.AppendLine($"    DECLARE {newParamName} {MapToSqlTypeString(param)} = {FormatSqlValue(param.Value)};");
            }

            var finalCommandText = commandResult.CommandText;
            if (step.Command.Type == SqlCommandType.StoredProcedure)
            {
                var executeArgs = new List<string>();
                // Arguments keep the original names as the procedure's parameter names and take
                // their values from the renamed locals or the script variables, e.g. "@Id =
                // @Id_3".
                foreach (var param in commandResult.Parameters)
                {
                    if (param.Value is ScriptVariable varParam) // Si el valor es una variable, la usa directamente
                        executeArgs.Add($"{param.ParameterName} = {varParam.Name}");
                    else // Si no, usa la variable local que se declaró e inicializó
                        executeArgs.Add($"{param.ParameterName} = {paramNameMap[param.ParameterName]}");
                }

                // The output argument assigns directly into the capture variable, so later steps
                // can pass it on.
                if (step.CaptureVariable != null && !string.IsNullOrEmpty(step.OutputParameterName))
                    executeArgs.Add($"{step.OutputParameterName} = {step.CaptureVariable.Name} OUTPUT");

                sb.AppendLine($"    EXEC {finalCommandText} {string.Join(", ", executeArgs)};");
            }
            else
            {
                var replacements = new Dictionary<string, string>(paramNameMap);
                foreach (var param in paramsUsingVariables) replacements[param.ParameterName] = ((ScriptVariable)param.Value).Name;
                // Only names found in the map are replaced; any other @ token stays as written.
                finalCommandText = Regex.Replace(finalCommandText, @"@\w+", m => replacements.TryGetValue(m.Value, out var replacement) ? replacement : m.Value);
                sb.AppendLine($"    {finalCommandText};");
            }

            // SCOPE_IDENTITY() is read right after the statement and in the same scope, so it
            // returns the identity that statement generated.
            if (step.CaptureWithScopeIdentity && step.CaptureVariable != null)
                sb.AppendLine($"    SET {step.CaptureVariable.Name} = SCOPE_IDENTITY();");

            sb.AppendLine();
        }

        sb.AppendLine("    COMMIT TRANSACTION;");
        sb.AppendLine("END TRY");
        sb.AppendLine("BEGIN CATCH");
        // When an error is caught there may be no open transaction, so ROLLBACK runs only when
        // @@TRANCOUNT is above zero. THROW then re-raises the original error.
        sb.AppendLine("    IF @@TRANCOUNT > 0");
        sb.AppendLine("        ROLLBACK TRANSACTION;");
        sb.AppendLine("    THROW;");
        sb.AppendLine("END CATCH");

        return sb.ToString();
    }

    private string MapToSqlTypeString(SqlParameter param)
    {
        // Checked before SqlDbType, so any bool value is declared as BIT.
        if (param.Value is bool) return "BIT";
        // A Decimal parameter without an explicit precision takes it from its value, so 123.45m
        // gives DECIMAL(5,2). Types not listed, such as Structured table parameters, throw.
        return param.SqlDbType switch
        {
            SqlDbType.NVarChar => $"NVARCHAR({(param.Size > 0 ? param.Size.ToString() : "MAX")})",
            SqlDbType.VarChar => $"VARCHAR({(param.Size > 0 ? param.Size.ToString() : "MAX")})",
            SqlDbType.Int => "INT",
            SqlDbType.BigInt => "BIGINT",
            SqlDbType.SmallInt => "SMALLINT",
            SqlDbType.Bit => "BIT",
            SqlDbType.DateTime => "DATETIME",
            SqlDbType.Date => "DATE",
            SqlDbType.Decimal when param.Precision == 0 && param.Value is decimal d => $"DECIMAL({new SqlDecimal(d).Precision},{new SqlDecimal(d).Scale})",
            SqlDbType.Decimal => $"DECIMAL({param.Precision},{param.Scale})",
            SqlDbType.UniqueIdentifier => "UNIQUEIDENTIFIER",
            SqlDbType.TinyInt => "TINYINT",
            SqlDbType.Float => "FLOAT",
            SqlDbType.Real => "REAL",
            SqlDbType.Money => "MONEY",
            SqlDbType.SmallMoney => "SMALLMONEY",
            SqlDbType.DateTime2 => "DATETIME2",
            SqlDbType.Time => "TIME",
            SqlDbType.SmallDateTime => "SMALLDATETIME",
            SqlDbType.DateTimeOffset => "DATETIMEOFFSET",
            SqlDbType.Char => $"CHAR({param.Size})",
            SqlDbType.NChar => $"NCHAR({param.Size})",
            SqlDbType.VarBinary => $"VARBINARY({(param.Size > 0 ? param.Size.ToString() : "MAX")})",
            SqlDbType.Xml => "XML",
            _ => throw new NotSupportedException($"El tipo {param.SqlDbType} no está soportado.")
        };
    }

    private string FormatSqlValue(object? value)
    {
        if (value is null || value == DBNull.Value) return "NULL";
        if (value is bool b) return b ? "1" : "0";
        // Invariant culture keeps "." as the decimal separator, so 1.5m is written as 1.5 under
        // any thread culture.
        if (value is int or long or decimal or double or float or byte) return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        // Bytes become a hex literal, so {0x0A, 0xFF} gives 0x0AFF and an empty array gives 0x.
        if (value is byte[] bytes)
        { if (bytes.Length == 0) return "0x"; var sb = new StringBuilder(bytes.Length * 2 + 2); sb.Append("0x"); foreach (byte by in bytes) sb.Append(by.ToString("X2")); return sb.ToString(); }
        // SQL Server reads this ISO form with "T" the same way under any language or DATEFORMAT
        // setting. Precision stops at milliseconds.
        if (value is DateTime dt) return $"'{dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}'";
        if (value is Guid guid) return $"'{guid}'";
        // Any other value is written as a Unicode literal with its quotes doubled, so it's becomes
        // N'it''s'.
        return $"N'{value.ToString()!.Replace("'", "''")}'";
    }
}
