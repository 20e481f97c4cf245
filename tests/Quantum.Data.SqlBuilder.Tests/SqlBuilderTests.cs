/*
 * Checks with xUnit facts the exact command text, command type and parameter list that SqlBuilder
 * produces for SELECT with joins, WHERE filters and groups, GROUP BY with HAVING, paging, INSERT,
 * UPDATE, DELETE and stored procedure calls. Each fact chains builder calls, calls Build, and
 * compares CommandText character by character, trailing and doubled spaces included. It then
 * compares parameter names and values, often flattened by Params. Filter values are expected as
 * @p0, @p1 and so on in the order they are added, and null values are expected as DBNull.Value.
 */
using Quantum.Data.Core.Attributes;
using System.Data;

namespace Quantum.Data.SqlBuilder.Tests;

/// <summary>
/// Pruebas de los comandos que construye <see cref="SqlBuilder"/>.
/// </summary>
public class SqlBuilderTests
{
    /// <summary>
    /// Shared by the insert and stored procedure facts: Name is expected under the column FullName,
    /// a null Age as DBNull, and Secret never appears as a column, parameter or table column.
    /// </summary>
    private class UserDto
    {
        [ColumnName("FullName")]
        public string Name { get; set; } = "";
        public int? Age { get; set; }
        [Ignore]
        public string Secret { get; set; } = "";
    }

    /// <summary>
    /// Flattens the parameters into ordered (name, value) tuples, so a whole list, order included,
    /// is checked by one Assert.Equal.
    /// </summary>
    private static (string, object)[] Params(SqlCommandResult result) =>
        result.Parameters.Select(p => (p.ParameterName, p.Value)).ToArray();

    /// <summary>
    /// SELECT con columnas, FROM y los tres tipos de JOIN.
    /// </summary>
    [Fact]
    public void Select_WithColumnsAndJoins()
    {
        // Join conditions are copied verbatim after ON and carry no values, so the parameter list
        // stays empty.
        var result = new SqlBuilder().Select("u.Id, r.Name").From("Users u")
            .InnerJoin("Roles r", "u.RoleId = r.Id")
            .LeftJoin("Teams t", "u.TeamId = t.Id")
            .RightJoin("Sites s", "u.SiteId = s.Id")
            .Build();

        Assert.Equal("SELECT u.Id, r.Name FROM Users u INNER JOIN Roles r ON u.RoleId = r.Id LEFT JOIN Teams t ON u.TeamId = t.Id RIGHT JOIN Sites s ON u.SiteId = s.Id", result.CommandText);
        Assert.Equal(SqlCommandType.Select, result.Type);
        Assert.Empty(result.Parameters);
    }

    /// <summary>
    /// Where, And, WhereIn, WhereIf y AndIf; OrWhere une toda la lista con OR; los grupos renombran sus parámetros.
    /// </summary>
    [Fact]
    public void Where_Filters()
    {
        var result = new SqlBuilder().Select().From("T")
            .Where("A", "=", 1).And("B", ">", 2).WhereIn("C", new[] { 3, 4 })
            .WhereIf(false, "D", "=", 5).AndIf(false, "D", "=", 5).AndIf(true, "E", "<", 6)
            .Build();
        // WhereIf and AndIf with false add no text and use no number, so after the two IN values
        // @p2 and @p3, E takes @p4.
        Assert.Equal("SELECT * FROM T WHERE A = @p0 AND B > @p1 AND C IN (@p2, @p3) AND E < @p4 ", result.CommandText);
        Assert.Equal([("@p0", 1), ("@p1", 2), ("@p2", 3), ("@p3", 4), ("@p4", (object)6)], Params(result));

        // A null value still gives "B = @p1" rather than IS NULL, and its parameter holds
        // DBNull.Value.
        var or = new SqlBuilder().Select().From("T").Where("A", "=", 1).OrWhere("B", "=", null).Build();
        Assert.Equal("SELECT * FROM T WHERE A = @p0 OR B = @p1 ", or.CommandText);
        Assert.Equal(DBNull.Value, or.Parameters[1].Value);

        // The numbering runs on through nested groups (@p0 to @p5), each group is wrapped in
        // parentheses, and the first condition inside a group has no connector.
        var groups = new SqlBuilder().Select().From("T").Where("A", "=", 1)
            .AndGroup(g => g.Where("B", "=", 2).OrWhere("C", "=", 3))
            .OrGroup(g => g.Where("D", "=", 4).And("E", "=", 5).OrGroup(h => h.Where("F", "=", 6)))
            .Build();
        Assert.Equal("SELECT * FROM T WHERE A = @p0 AND (B = @p1 OR C = @p2) OR (D = @p3 AND E = @p4 OR (F = @p5))", groups.CommandText);
        Assert.Equal([("@p0", 1), ("@p1", 2), ("@p2", 3), ("@p3", 4), ("@p4", 5), ("@p5", (object)6)], Params(groups));
    }

    /// <summary>
    /// Un WhereIn vacío no deja pasar ninguna fila; un grupo vacío no añade cláusula; un grupo como primera condición va sin operador.
    /// </summary>
    [Fact]
    public void Where_EmptyInAndGroups()
    {
        // An empty IN list becomes "1 = 0", which matches no row and adds no parameter. An empty
        // AndGroup adds nothing, not even "AND ()".
        var empty = new SqlBuilder().DeleteFrom("T").WhereIn("Id", Array.Empty<int>()).AndGroup(g => { }).Build();
        Assert.Equal("DELETE FROM T WHERE 1 = 0 ", empty.CommandText);
        Assert.Empty(empty.Parameters);

        // An OrGroup as the first condition loses its OR, and the later Where joins it with AND
        // instead of opening a second WHERE.
        var first = new SqlBuilder().Select().From("T").OrGroup(g => g.Where("A", "=", 1)).Where("B", "=", 2).Build();
        Assert.Equal("SELECT * FROM T WHERE (A = @p0) AND B = @p1 ", first.CommandText);
    }

    /// <summary>
    /// GROUP BY con varias columnas y HAVING con dos condiciones unidas por AND.
    /// </summary>
    [Fact]
    public void GroupBy_WithHaving()
    {
        var result = new SqlBuilder().Select("City, COUNT(Id)").From("Users")
            .Where("Active", "=", true).GroupBy("Country", "City")
            .Having("COUNT(Id)", ">", 5).Having("SUM(Total)", "<", 100)
            .Build();

        // The doubled space before GROUP BY comes from the trailing space of the WHERE text. The
        // second Having joins with AND, and HAVING values continue the numbering after WHERE's
        // @p0.
        Assert.Equal("SELECT City, COUNT(Id) FROM Users WHERE Active = @p0  GROUP BY Country, City HAVING COUNT(Id) > @p1 AND SUM(Total) < @p2", result.CommandText);
        Assert.Equal([("@p0", true), ("@p1", 5), ("@p2", (object)100)], Params(result));
    }

    /// <summary>
    /// ORDER BY descendente con la página 3 de 20.
    /// </summary>
    [Fact]
    public void OrderBy_WithPage()
    {
        var result = new SqlBuilder().Select("Id").From("Users").OrderBy("Name", descending: true).Page(3, 20).Build();

        // The offset is (pageNumber - 1) * pageSize, so page 3 of 20 skips (3 - 1) * 20 = 40 rows
        // and fetches the next 20.
        Assert.Equal("SELECT Id FROM Users ORDER BY Name DESC OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY", result.CommandText);
    }

    /// <summary>
    /// Page exige un ORDER BY previo y número y tamaño de página mayores que 0.
    /// </summary>
    [Fact]
    public void Page_InvalidUse_Throws()
    {
        // Page before OrderBy throws InvalidOperationException. A page number or size of 0 throws
        // ArgumentException naming the offending argument.
        Assert.Throws<InvalidOperationException>(() => new SqlBuilder().Select().From("T").Page(1, 10));
        Assert.Throws<ArgumentException>("pageNumber", () => new SqlBuilder().Select().From("T").OrderBy("Id").Page(0, 10));
        Assert.Throws<ArgumentException>("pageSize", () => new SqlBuilder().Select().From("T").OrderBy("Id").Page(1, 0));
    }

    /// <summary>
    /// INSERT desde un DTO con [Ignore] y [ColumnName], y desde un diccionario.
    /// </summary>
    [Fact]
    public void Insert_FromDtoAndDictionary()
    {
        // INSERT parameters are named after their columns (@FullName, @Age), not @pN. The null Age
        // is sent as DBNull.Value and Secret is left out.
        var dto = new SqlBuilder().InsertInto("Users").Values(new UserDto { Name = "Ana", Age = null, Secret = "x" }).Build();
        Assert.Equal("INSERT INTO Users (FullName, Age) VALUES (@FullName, @Age)", dto.CommandText);
        Assert.Equal([("@FullName", "Ana"), ("@Age", DBNull.Value)], Params(dto));
        Assert.Equal(SqlCommandType.Insert, dto.Type);

        // Dictionary keys become both the column and the parameter names, in the order the keys
        // were added.
        var dictionary = new SqlBuilder().InsertInto("Logs").Values(new Dictionary<string, object?> { { "Message", "hola" }, { "Level", 2 } }).Build();
        Assert.Equal("INSERT INTO Logs (Message, Level) VALUES (@Message, @Level)", dictionary.CommandText);
        Assert.Equal([("@Message", "hola"), ("@Level", (object)2)], Params(dictionary));
    }

    /// <summary>
    /// UPDATE con Set y Values, parámetros @set_ y WHERE.
    /// </summary>
    [Fact]
    public void Update_WithSetValuesAndWhere()
    {
        // Set and Values both feed the SET list under the @set_ prefix, which keeps them apart
        // from WHERE's @pN names. In the parameter list, @p0 comes before the SET parameters even
        // though SET comes first in the text.
        var result = new SqlBuilder().Update("Users").Set("Name", "Ana")
            .Values(new Dictionary<string, object?> { { "Age", 30 }, { "Note", null } })
            .Where("Id", "=", 7).Build();

        Assert.Equal("UPDATE Users SET Name = @set_Name, Age = @set_Age, Note = @set_Note WHERE Id = @p0 ", result.CommandText);
        Assert.Equal([("@p0", 7), ("@set_Name", "Ana"), ("@set_Age", 30), ("@set_Note", DBNull.Value)], Params(result));
    }

    /// <summary>
    /// DELETE con WHERE.
    /// </summary>
    [Fact]
    public void Delete_WithWhere()
    {
        var result = new SqlBuilder().DeleteFrom("Users").Where("Id", "=", 7).Build();

        Assert.Equal("DELETE FROM Users WHERE Id = @p0 ", result.CommandText);
        Assert.Equal([("@p0", (object)7)], Params(result));
        Assert.Equal(SqlCommandType.Delete, result.Type);
    }

    /// <summary>
    /// Procedimiento almacenado con parámetros nominativos, de DTO, de diccionario, posicional, de salida y de tabla.
    /// </summary>
    [Fact]
    public void StoredProcedure_WithAllParameterKinds()
    {
        // Parameters keep the order of the calls. The positional value is expected as @p4, its
        // zero-based index in the list. The key "@Flag", which already has @, is not given a
        // second one.
        var photo = new byte[] { 1, 2 };
        var result = new SqlBuilder().StoredProcedure("dbo.SaveUser")
            .WithParameter("Photo", photo)
            .WithParameters(new UserDto { Name = "Ana", Age = 30 })
            .WithParameters(new Dictionary<string, object?> { { "@Flag", null } })
            .AddPositionalParameter(9)
            .WithOutputParameter("Message", SqlDbType.NVarChar, 100)
            .WithTableValuedParameter("Items", new List<UserDto> { new() { Name = "A", Age = 1 }, new() { Name = "B" } }, "dbo.UserType")
            .Build();

        Assert.Equal("dbo.SaveUser", result.CommandText);
        Assert.Equal(SqlCommandType.StoredProcedure, result.Type);
        Assert.Equal(["@Photo", "@FullName", "@Age", "@Flag", "@p4", "@Message", "@Items"], result.Parameters.Select(p => p.ParameterName));

        var p = result.Parameters;
        // A byte array maps to VarBinary with Size -1, the SqlClient convention for MAX, and keeps
        // the same array as its value.
        Assert.Equal((SqlDbType.VarBinary, -1, (object)photo), (p[0].SqlDbType, p[0].Size, p[0].Value));
        Assert.Equal(["Ana", 30, DBNull.Value, 9], p.Skip(1).Take(4).Select(x => x.Value));
        Assert.Equal((ParameterDirection.Output, SqlDbType.NVarChar, 100), (p[5].Direction, p[5].SqlDbType, p[5].Size));

        // The table parameter is Structured with the given TypeName. Its DataTable follows the DTO
        // mapping: FullName and Age, with Secret dropped. Age is typed int, the type under int?,
        // and B's missing Age is stored as DBNull.
        Assert.Equal((SqlDbType.Structured, "dbo.UserType"), (p[6].SqlDbType, p[6].TypeName));
        var table = Assert.IsType<DataTable>(p[6].Value);
        Assert.Equal(["FullName", "Age"], table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(int), table.Columns["Age"]!.DataType);
        Assert.Equal([["A", 1], ["B", DBNull.Value]], table.Rows.Cast<DataRow>().Select(r => r.ItemArray));

        // An empty list still yields the columns taken from the element type, but no rows.
        var empty = new SqlBuilder().StoredProcedure("dbo.SaveUsers").WithTableValuedParameter("Items", new List<UserDto>(), "dbo.UserType").Build();
        var emptyTable = Assert.IsType<DataTable>(empty.Parameters[0].Value);
        Assert.Equal(["FullName", "Age"], emptyTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Empty(emptyTable.Rows);
    }
}
