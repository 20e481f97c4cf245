using Microsoft.Data.SqlClient;
using Quantum.Data.Core.Attributes;
using System.Data;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Quantum.Data.SqlBuilder;

/// <summary>
/// Proporciona una interfaz fluida para construir comandos SQL de forma programática.
/// </summary>
public class SqlBuilder
{
    private readonly List<string> _columns = [];
    private readonly Dictionary<string, object?> _values = [];
    private readonly List<string> _whereClauses = [];
    private readonly List<SqlParameter> _parameters = [];
    private readonly List<string> _joinClauses = [];
    private readonly List<string> _groupByClauses = [];
    private readonly List<string> _havingClauses = [];
    private SqlCommandType _commandType;
    private string? _tableName;
    private string? _procName;
    private string? _orderBy;
    private bool _useOrLogic;
    private int? _offset;
    private int? _fetch;

    /// <summary>
    /// Inicia la construcción de una sentencia SELECT.
    /// </summary>
    /// <param name="columns">Las columnas a seleccionar, separadas por comas.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Select(string columns = "*")
    {
        _commandType = SqlCommandType.Select;
        // Splits on every comma and trims each part, so "Id, Name" gives two columns. Repeated
        // calls append to the list.
        _columns.AddRange(columns.Split(',').Select(c => c.Trim()));
        return this;
    }

    /// <summary>
    /// Inicia la construcción de una sentencia INSERT INTO.
    /// </summary>
    /// <param name="tableName">El nombre de la tabla.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder InsertInto(string tableName)
    {
        _commandType = SqlCommandType.Insert;
        _tableName = tableName;
        return this;
    }

    /// <summary>
    /// Inicia la construcción de una sentencia UPDATE.
    /// </summary>
    /// <param name="tableName">El nombre de la tabla.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Update(string tableName)
    {
        _commandType = SqlCommandType.Update;
        _tableName = tableName;
        return this;
    }

    /// <summary>
    /// Inicia la construcción de una sentencia DELETE FROM.
    /// </summary>
    /// <param name="tableName">El nombre de la tabla.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder DeleteFrom(string tableName)
    {
        _commandType = SqlCommandType.Delete;
        _tableName = tableName;
        return this;
    }

    /// <summary>
    /// Inicia la construcción de una llamada a un procedimiento almacenado.
    /// </summary>
    /// <param name="procedureName">El nombre del procedimiento.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder StoredProcedure(string procedureName)
    {
        _commandType = SqlCommandType.StoredProcedure;
        _procName = procedureName;
        return this;
    }

    /// <summary>
    /// Especifica la tabla desde la cual se leerán los datos en una sentencia SELECT.
    /// </summary>
    /// <param name="tableName">El nombre de la tabla.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder From(string tableName)
    {
        _tableName = tableName;
        return this;
    }

    #region Cláusulas JOIN

    /// <summary>
    /// Agrega una cláusula INNER JOIN a la consulta.
    /// </summary>
    /// <param name="table">La tabla a unir.</param>
    /// <param name="onClause">La condición de la unión (ej. "T1.Id = T2.Id").</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder InnerJoin(string table, string onClause) => AddJoin("INNER", table, onClause);

    /// <summary>
    /// Agrega una cláusula LEFT JOIN a la consulta.
    /// </summary>
    /// <param name="table">La tabla a unir.</param>
    /// <param name="onClause">La condición de la unión.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder LeftJoin(string table, string onClause) => AddJoin("LEFT", table, onClause);

    /// <summary>
    /// Agrega una cláusula RIGHT JOIN a la consulta.
    /// </summary>
    /// <param name="table">La tabla a unir.</param>
    /// <param name="onClause">La condición de la unión.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder RightJoin(string table, string onClause) => AddJoin("RIGHT", table, onClause);

    #endregion

    #region Cláusulas WHERE y Agrupación

    /// <summary>
    /// Agrega una condición a la cláusula WHERE de la consulta.
    /// </summary>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="op">El operador de comparación (ej. "=", ">", "LIKE").</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Where(string column, string op, object? value)
    {
        // Parameter names come from the current list size, so Where, WhereIn, Having and
        // AddPositionalParameter share one sequence; after two conditions the next name is @p2. A
        // null value is sent as DBNull.
        var paramName = $"@p{_parameters.Count}";
        _whereClauses.Add($"{column} {op} {paramName}");
        _parameters.Add(new SqlParameter(paramName, value ?? DBNull.Value));
        return this;
    }

    /// <summary>
    /// Agrega una condición a la cláusula WHERE utilizando el operador lógico OR.
    /// </summary>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="op">El operador de comparación.</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder OrWhere(string column, string op, object? value)
    {
        // The flag applies to the whole builder, not just this condition. After one OrWhere, every
        // plain condition, including those added earlier with Where or And, is joined with OR at
        // build time.
        _useOrLogic = true;
        return Where(column, op, value);
    }

    /// <summary>
    /// Agrega una condición a la cláusula WHERE (alias de Where).
    /// </summary>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="op">El operador de comparación.</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder And(string column, string op, object? value) => Where(column, op, value);

    /// <summary>
    /// Agrega una condición a la cláusula WHERE IN.
    /// </summary>
    /// <typeparam name="T">El tipo de los valores de la colección.</typeparam>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="values">La colección de valores para la comparación.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WhereIn<T>(string column, IEnumerable<T> values)
    {
        var valueList = values.ToList();
        // An empty list would produce "IN ()", which is invalid SQL. The always-false "1 = 0"
        // makes the query return no rows instead.
        if (!valueList.Any()) { _whereClauses.Add("1 = 0"); return this; }
        var paramNames = new List<string>();
        foreach (var value in valueList)
        {
            var paramName = $"@p{_parameters.Count}";
            // Each element gets its own parameter, so three values give "Id IN (@p0, @p1, @p2)"
            // when no parameters were added before.
            _parameters.Add(new SqlParameter(paramName, value ?? (object)DBNull.Value));
            paramNames.Add(paramName);
        }
        _whereClauses.Add($"{column} IN ({string.Join(", ", paramNames)})");
        return this;
    }

    /// <summary>
    /// Agrega una condición a la cláusula WHERE solo si la condición se cumple.
    /// </summary>
    /// <param name="condition">La condición para añadir la cláusula.</param>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="op">El operador de comparación.</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WhereIf(bool condition, string column, string op, object? value)
    {
        return condition ? Where(column, op, value) : this;
    }

    /// <summary>
    /// Agrega una condición a la cláusula WHERE con un operador AND, solo si la condición se cumple.
    /// </summary>
    /// <param name="condition">La condición para añadir la cláusula.</param>
    /// <param name="column">La columna a comparar.</param>
    /// <param name="op">El operador de comparación.</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder AndIf(bool condition, string column, string op, object? value) => WhereIf(condition, column, op, value);

    /// <summary>
    /// Agrupa una serie de condiciones dentro de paréntesis, conectadas por AND.
    /// </summary>
    /// <param name="group">Una acción que construye el grupo de condiciones.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder AndGroup(Action<SqlBuilder> group) => WhereGroup(group, "AND");

    /// <summary>
    /// Agrupa una serie de condiciones dentro de paréntesis, conectadas por OR.
    /// </summary>
    /// <param name="group">Una acción que construye el grupo de condiciones.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder OrGroup(Action<SqlBuilder> group) => WhereGroup(group, "OR");

    /// <summary>
    /// Agrega una cláusula GROUP BY a la consulta.
    /// </summary>
    /// <param name="columns">Las columnas por las cuales agrupar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder GroupBy(params string[] columns)
    {
        // Columns are appended across calls, in call order.
        _groupByClauses.AddRange(columns);
        return this;
    }

    /// <summary>
    /// Agrega una condición a la cláusula HAVING.
    /// </summary>
    /// <param name="expression">La expresión de agregación (ej. "COUNT(Id)").</param>
    /// <param name="op">El operador de comparación.</param>
    /// <param name="value">El valor a comparar.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Having(string expression, string op, object? value)
    {
        var paramName = $"@p{_parameters.Count}";
        _havingClauses.Add($"{expression} {op} {paramName}");
        _parameters.Add(new SqlParameter(paramName, value ?? DBNull.Value));
        return this;
    }

    #endregion

    #region Modificadores de Datos y Ordenamiento

    /// <summary>
    /// Especifica la columna y la dirección para ordenar los resultados.
    /// </summary>
    /// <param name="column">La columna por la cual ordenar.</param>
    /// <param name="descending">Indica si el orden debe ser descendente (true) o ascendente (false).</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder OrderBy(string column, bool descending = false)
    {
        // Replaces any earlier ordering, so only one column can be ordered.
        _orderBy = $"ORDER BY {column} {(descending ? "DESC" : "ASC")}";
        return this;
    }

    /// <summary>
    /// Especifica los valores a insertar o actualizar a partir de un objeto DTO.
    /// </summary>
    /// <param name="dto">El objeto DTO cuyas propiedades se usarán como pares columna-valor. Las propiedades decoradas con [Ignore] se omiten.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Values(object dto)
    {
        return Values(GetObjectProperties(dto));
    }

    /// <summary>
    /// Especifica los valores a insertar o actualizar a partir de un diccionario.
    /// </summary>
    /// <param name="values">Un diccionario donde la clave es el nombre de la columna y el valor es el dato.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Values(Dictionary<string, object?> values)
    {
        // Later keys overwrite earlier ones. Set writes to the same dictionary, so Values and Set
        // can be mixed and the last value given for a column wins.
        foreach (var kvp in values)
            _values[kvp.Key] = kvp.Value;

        return this;
    }

    /// <summary>
    /// Establece un par columna-valor para una operación UPDATE.
    /// </summary>
    /// <param name="column">El nombre de la columna a actualizar.</param>
    /// <param name="value">El nuevo valor para la columna.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Set(string column, object? value)
    {
        _values[column] = value;
        return this;
    }

    /// <summary>
    /// Aplica paginación a los resultados mediante OFFSET y FETCH. Requiere haber especificado un ORDER BY.
    /// </summary>
    /// <param name="pageNumber">El número de página, comenzando en 1.</param>
    /// <param name="pageSize">La cantidad de registros por página.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder Page(int pageNumber, int pageSize)
    {
        if (pageNumber < 1) throw new ArgumentException("El número de página debe ser mayor que 0.", nameof(pageNumber));
        if (pageSize < 1) throw new ArgumentException("El tamaño de página debe ser mayor que 0.", nameof(pageSize));
        // This is checked when Page is called, not in Build, so OrderBy must come before Page in
        // the chain.
        if (string.IsNullOrEmpty(_orderBy)) throw new InvalidOperationException("Se debe especificar un ORDER BY antes de usar la paginación.");
        // Pages start at 1, so page 3 with size 20 skips 40 rows and fetches 20.
        _offset = (pageNumber - 1) * pageSize;
        _fetch = pageSize;
        return this;
    }

    #endregion

    #region Parámetros y Tipos de Salida

    /// <summary>
    /// Agrega un parámetro nominativo al comando.
    /// </summary>
    /// <param name="name">El nombre del parámetro.</param>
    /// <param name="value">El valor del parámetro.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithParameter(string name, object? value)
    {
        var param = new SqlParameter(name.StartsWith("@") ? name : "@" + name, value ?? DBNull.Value);
        // Size -1 declares VARBINARY(MAX), so the parameter length does not depend on the length
        // of this particular array.
        if (value is byte[]) { param.SqlDbType = SqlDbType.VarBinary; param.Size = -1; }
        _parameters.Add(param);
        return this;
    }

    /// <summary>
    /// Agrega un parámetro que es una variable de script, para uso en bloques T-SQL.
    /// </summary>
    /// <param name="name">El nombre del parámetro.</param>
    /// <param name="variable">La variable de script que se pasará como parámetro.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithParameter(string name, ScriptVariable variable)
    {
        var paramName = name.StartsWith("@") ? name : "@" + name;
        // The value is the variable object itself, not data. It has meaning only inside a
        // UnitOfWork script, which puts the variable name in its place.
        _parameters.Add(new SqlParameter(paramName, variable));
        return this;
    }

    /// <summary>
    /// Agrega múltiples parámetros a partir de un objeto DTO. Las propiedades se mapean a parámetros por su nombre.
    /// </summary>
    /// <param name="dto">El objeto DTO cuyas propiedades se usarán como parámetros.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithParameters(object dto)
    {
        return WithParameters(GetObjectProperties(dto));
    }

    /// <summary>
    /// Agrega múltiples parámetros a partir de un diccionario.
    /// </summary>
    /// <param name="parameters">Un diccionario con los nombres y valores de los parámetros a añadir.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithParameters(Dictionary<string, object?>? parameters)
    {
        // A null dictionary adds nothing. Each key goes through WithParameter, so the "@" prefix
        // and byte-array handling apply.
        if (parameters is null) return this;
        foreach (var kvp in parameters)
            WithParameter(kvp.Key, kvp.Value);
        return this;
    }

    /// <summary>
    /// Agrega un parámetro posicional al comando, útil para reemplazar comodines como '?' en llamadas clásicas a procedimientos.
    /// </summary>
    /// <param name="value">El valor del parámetro.</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder AddPositionalParameter(object? value)
    {
        // Shares the @pN sequence with WHERE conditions, so its name depends on how many
        // parameters were added before it.
        var paramName = $"@p{_parameters.Count}";
        _parameters.Add(new SqlParameter(paramName, value ?? DBNull.Value));
        return this;
    }

    /// <summary>
    /// Agrega un parámetro de salida a la operación.
    /// </summary>
    /// <param name="name">El nombre del parámetro.</param>
    /// <param name="type">El tipo de datos SQL del parámetro.</param>
    /// <param name="size">El tamaño del parámetro (si aplica).</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithOutputParameter(string name, SqlDbType type, int? size = null)
    {
        var param = new SqlParameter(name.StartsWith("@") ? name : "@" + name, type);
        if (size.HasValue) param.Size = size.Value;
        param.Direction = ParameterDirection.Output;
        _parameters.Add(param);
        return this;
    }

    /// <summary>
    /// Agrega un parámetro de tipo tabla (Table-Valued Parameter - TVP).
    /// El método mapea una colección de objetos DTO a un DataTable en memoria y lo añade como el parámetro especificado.
    /// </summary>
    /// <typeparam name="T">El tipo del objeto DTO. Debe ser una clase.</typeparam>
    /// <param name="name">El nombre del parámetro en el procedimiento almacenado.</param>
    /// <param name="values">La colección de objetos DTO a enviar.</param>
    /// <param name="sqlTypeName">El nombre del tipo de tabla definido por el usuario en SQL (ej. "dbo.IdentificationCodeType").</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithTableValuedParameter<T>(string name, IEnumerable<T> values, string sqlTypeName) where T : class
    {
        var dataTable = ToDataTable(values);
        return WithTableValuedParameter(name, dataTable, sqlTypeName);
    }

    /// <summary>
    /// Agrega un parámetro de tipo tabla (Table-Valued Parameter - TVP) a partir de un DataTable.
    /// </summary>
    /// <param name="name">El nombre del parámetro en el procedimiento almacenado.</param>
    /// <param name="value">La instancia de <see cref="DataTable"/> a enviar.</param>
    /// <param name="sqlTypeName">El nombre del tipo de tabla definido por el usuario en SQL (ej. "dbo.IdentificationCodeType").</param>
    /// <returns>La instancia actual de <see cref="SqlBuilder"/> para encadenar operaciones.</returns>
    public SqlBuilder WithTableValuedParameter(string name, DataTable value, string sqlTypeName)
    {
        // The "@" prefix is added when missing. sqlTypeName must name a user-defined table type
        // that exists in the database.
        var param = new SqlParameter(name.StartsWith("@") ? name : "@" + name, SqlDbType.Structured)
        {
            Value = value,
            TypeName = sqlTypeName
        };

        _parameters.Add(param);
        return this;
    }

    #endregion

    #region Lógica Privada de Ayuda

    private SqlBuilder AddJoin(string type, string table, string onClause)
    {
        _joinClauses.Add($"{type} JOIN {table} ON {onClause}");
        return this;
    }

    /// <summary>
    /// Builds the group's conditions in a separate builder, then copies only its WHERE clauses and
    /// their parameters into this one. Joins, HAVING and other state set inside the group are
    /// dropped, and an empty group adds nothing.
    /// </summary>
    private SqlBuilder WhereGroup(Action<SqlBuilder> group, string logicOperator)
    {
        var subBuilder = new SqlBuilder();
        group(subBuilder);

        if (subBuilder._whereClauses.Any())
        {
            // Re-parametriza para evitar colisiones
            var paramNameMap = new Dictionary<string, string>();
            foreach (var param in subBuilder._parameters)
            {
                // The sub-builder also numbers its parameters from @p0, so each one is renamed to
                // the next free outer name. For example, with three outer parameters the group's
                // @p0 and @p1 become @p3 and @p4.
                var newParamName = $"@p{_parameters.Count}";
                paramNameMap[param.ParameterName] = newParamName;
                _parameters.Add(new SqlParameter(newParamName, param.Value));
            }
            for (int i = 0; i < subBuilder._whereClauses.Count; i++)
                subBuilder._whereClauses[i] = Regex.Replace(subBuilder._whereClauses[i], @"@\w+", m => paramNameMap.TryGetValue(m.Value, out var mapped) ? mapped : m.Value);

            // Plain conditions inside the group are joined first and nested groups are appended
            // after them, which is the same ordering rule Build uses for the outer WHERE.
            var subClause = string.Join(subBuilder._useOrLogic ? " OR " : " AND ", subBuilder._whereClauses.Where(c => !StartsWithLogicOperator(c)));
            foreach (var nestedGroup in subBuilder._whereClauses.Where(StartsWithLogicOperator)) subClause += " " + nestedGroup;
            var groupClause = $"({subClause})";

            // The first clause gets no AND/OR prefix. Later groups keep their prefix, so Build
            // recognises them and places them after the plain conditions.
            if (_whereClauses.Any())
                _whereClauses.Add($"{logicOperator} {groupClause}");
            else
                _whereClauses.Add(groupClause);
        }

        return this;
    }

    /// <summary>
    /// A clause counts as a group only by its leading "AND " or "OR " text. Plain conditions are
    /// stored without such a prefix.
    /// </summary>
    private static bool StartsWithLogicOperator(string clause) => clause.Trim().StartsWith("AND ") || clause.Trim().StartsWith("OR ");

    private Dictionary<string, object?> GetObjectProperties(object dto)
    {
        var dictionary = new Dictionary<string, object?>();
        // A null DTO yields an empty dictionary, so Values(null) and WithParameters(null) add
        // nothing.
        if (dto is null) return dictionary;

        foreach (var prop in dto.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<IgnoreAttribute>() is null))
        {
            // [ColumnName] overrides the property name. If two properties map to the same name,
            // the one read last wins.
            var name = prop.GetCustomAttribute<ColumnNameAttribute>()?.Name ?? prop.Name;
            dictionary[name] = prop.GetValue(dto, null);
        }
        return dictionary;
    }

    private DataTable ToDataTable<T>(IEnumerable<T> values) where T : class
    {
        var dataTable = new DataTable();

        // Column order follows the property order returned by reflection, and SQL Server matches
        // the columns of a table type by position.
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                  .Where(p => p.GetCustomAttribute<IgnoreAttribute>() is null)
                                  .ToList();

        foreach (var prop in properties)
        {
            var name = prop.GetCustomAttribute<ColumnNameAttribute>()?.Name ?? prop.Name;
            // DataTable columns cannot have a Nullable<T> type, so an int? property becomes an int
            // column and its null values are stored as DBNull.
            var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            dataTable.Columns.Add(name, propType);
        }

        // An empty collection still yields a table with every column and no rows.
        foreach (var item in values)
        {
            var row = dataTable.NewRow();
            foreach (var prop in properties)
            {
                var name = prop.GetCustomAttribute<ColumnNameAttribute>()?.Name ?? prop.Name;
                row[name] = prop.GetValue(item) ?? DBNull.Value;
            }
            dataTable.Rows.Add(row);
        }
        return dataTable;
    }

    #endregion

    #region Construcción del Comando (Build)

    /// <summary>
    /// Construye y devuelve el objeto de resultado del comando SQL.
    /// </summary>
    /// <returns>Un objeto <see cref="SqlCommandResult"/> que contiene el texto del comando y los parámetros.</returns>
    public SqlCommandResult Build()
    {
        var sb = new StringBuilder();
        switch (_commandType)
        {
            case SqlCommandType.Select:
                // Joins follow the FROM table in the order they were added.
                sb.Append($"SELECT {string.Join(", ", _columns)} FROM {_tableName}");
                if (_joinClauses.Any()) sb.Append($" {string.Join(" ", _joinClauses)}");
                break;
            case SqlCommandType.Insert:
                // The column list and the VALUES list both come from _values.Keys, so they stay in
                // the same order.
                sb.Append($"INSERT INTO {_tableName} ({string.Join(", ", _values.Keys)}) ");
                sb.Append($"VALUES ({string.Join(", ", _values.Keys.Select(k => "@" + k))})");
                // Insert parameters are named "@" plus the column key and are created here, at
                // build time. Any existing parameter with the same name is removed first, so
                // calling Build again adds no duplicates.
                _parameters.RemoveAll(p => _values.Keys.Any(k => "@" + k == p.ParameterName));
                foreach (var kvp in _values) _parameters.Add(new SqlParameter("@" + kvp.Key, kvp.Value ?? DBNull.Value));
                break;
            case SqlCommandType.Update:
                sb.Append($"UPDATE {_tableName} SET ");
                var setClauses = new List<string>();
                foreach (var kvp in _values)
                {
                    // The "@set_" prefix keeps SET parameters apart from the @pN names used by
                    // WHERE; Set("Name", x) becomes "Name = @set_Name".
                    var pName = "@set_" + kvp.Key;
                    setClauses.Add($"{kvp.Key} = {pName}");
                    _parameters.RemoveAll(p => p.ParameterName == pName);
                    _parameters.Add(new SqlParameter(pName, kvp.Value ?? DBNull.Value));
                }
                sb.Append(string.Join(", ", setClauses));
                break;
            case SqlCommandType.Delete:
                sb.Append($"DELETE FROM {_tableName}");
                break;
            case SqlCommandType.StoredProcedure:
                // For stored procedures the text is only the procedure name; the arguments are
                // appended by the caller, as UnitOfWork does when it builds EXEC.
                sb.Append(_procName);
                break;
        }

        // Plain conditions are joined with OR if OrWhere was called anywhere on this builder,
        // otherwise with AND, and groups follow in the order they were added. For example,
        // Where(a), AndGroup(x), Where(b) produces "WHERE a = @p0 AND b = @p2 AND (x = @p1)".
        if (_whereClauses.Any())
        {
            var separator = _useOrLogic ? " OR " : " AND ";
            var initialClause = string.Join(separator, _whereClauses.Where(c => !StartsWithLogicOperator(c)));
            var subsequentClauses = string.Join(" ", _whereClauses.Where(StartsWithLogicOperator));
            sb.Append($" WHERE {initialClause} {subsequentClauses}");
        }

        if (_groupByClauses.Any()) sb.Append($" GROUP BY {string.Join(", ", _groupByClauses)}");
        // HAVING conditions are always joined with AND, whether or not OrWhere was used.
        if (_havingClauses.Any()) sb.Append($" HAVING {string.Join(" AND ", _havingClauses)}");

        if (!string.IsNullOrEmpty(_orderBy)) sb.Append($" {_orderBy}");
        // OFFSET/FETCH is emitted only after ORDER BY, which SQL Server requires together with it.
        // Page checks that ORDER BY was set.
        if (_offset.HasValue && _fetch.HasValue) sb.Append($" OFFSET {_offset} ROWS FETCH NEXT {_fetch} ROWS ONLY");

        // Parameters is this builder's own list, not a copy. Later calls on the builder change the
        // returned result, and Build itself adds the Insert and Update parameters to it.
        return new SqlCommandResult { CommandText = sb.ToString(), Parameters = _parameters, Type = _commandType };
    }

    #endregion
}

/// <summary>
/// Almacena el resultado de un comando generado por <see cref="SqlBuilder"/>.
/// </summary>
public class SqlCommandResult
{
    /// <summary>
    /// Obtiene o establece el tipo de comando SQL.
    /// </summary>
    public SqlCommandType Type { get; set; }

    /// <summary>
    /// Obtiene o establece el texto del comando SQL generado.
    /// </summary>
    public string CommandText { get; set; }

    /// <summary>
    /// Obtiene o establece la lista de parámetros asociados al comando.
    /// </summary>
    public List<SqlParameter> Parameters { get; set; }

    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="SqlCommandResult"/>.
    /// </summary>
    public SqlCommandResult()
    {
        CommandText = string.Empty;
        Parameters = [];
    }
}
