using Quantum.Data.Core.Attributes;
using Quantum.Data.SqlBuilder;

var select = new SqlBuilder()
    .Select("Id, FullName")
    .From("Customers")
    .Where("City", "=", "Madrid")
    .OrderBy("FullName")
    .Page(2, 10)
    .Build();
Print("SELECT", select);

var insert = new SqlBuilder()
    .InsertInto("Customers")
    .Values(new Customer { Name = "Ana López", City = "Madrid", Notes = "no se guarda" })
    .Build();
Print("INSERT", insert);

var uow = new UnitOfWork();
var customerId = new ScriptVariable("CustomerId", "INT");
uow.AddAndCaptureIdentity(customerId, b => b.InsertInto("Customers").Values(new Customer { Name = "Luis Gil", City = "Sevilla" }).Build());
uow.Add(b => b.InsertInto("Orders").Values(new Dictionary<string, object?> { { "CustomerId", customerId }, { "Total", 12.5m } }).Build());
Console.WriteLine("-- UnitOfWork --");
Console.WriteLine(uow.BuildTransactionalScript());

static void Print(string title, SqlCommandResult result)
{
    Console.WriteLine($"-- {title} --");
    Console.WriteLine(result.CommandText);
    foreach (var p in result.Parameters)
        Console.WriteLine($"   {p.ParameterName} = {p.Value}");
    Console.WriteLine();
}

/// <summary>
/// Cliente de ejemplo que se inserta a partir de un DTO.
/// </summary>
class Customer
{
    /// <summary>
    /// Nombre completo, guardado en la columna FullName.
    /// </summary>
    [ColumnName("FullName")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Ciudad del cliente.
    /// </summary>
    public string City { get; set; } = "";

    /// <summary>
    /// Notas que no se guardan en la base de datos.
    /// </summary>
    [Ignore]
    public string? Notes { get; set; }
}
