/*
 * Checks that UnitOfWork.BuildTransactionalScript turns queued builder commands into one T-SQL
 * script inside BEGIN TRY, a transaction and a CATCH that rolls back and rethrows. Script
 * variables are declared once at the top. The parameters of each command become DECLAREd locals
 * with literal values, suffixed by a counter that runs on across commands. A ScriptVariable passed
 * as a value is written by its name and takes no counter.
 */
using System.Data;
using System.Globalization;

namespace Quantum.Data.SqlBuilder.Tests;

/// <summary>
/// Pruebas del script transaccional que genera <see cref="UnitOfWork"/>.
/// </summary>
public class UnitOfWorkTests
{
    /// <summary>
    /// Captura de identidad y de parámetro de salida, variables usadas en WHERE y en EXEC, y formato de cada valor,
    /// que no depende de la cultura actual.
    /// </summary>
    [Fact]
    public void TransactionalScript_CapturesAndUsesVariables()
    {
        var uow = new UnitOfWork();
        var userId = new ScriptVariable("UserId", "INT");
        // A name given with @ is still declared once as @Code.
        var code = new ScriptVariable("@Code", "NVARCHAR(20)");
        var token = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

        // The insert is followed by SET @UserId = SCOPE_IDENTITY(). The quote in O'Brien is
        // doubled inside N'...', and NVARCHAR is sized to the 7 characters. True becomes BIT 1,
        // and 12.5m becomes DECIMAL(3,1) from its 3 digits and 1 decimal place.
        uow.AddAndCaptureIdentity(userId, b => b.InsertInto("Users").Values(new Dictionary<string, object?>
        {
            { "Name", "O'Brien" }, { "Active", true }, { "Born", new DateTime(2000, 1, 2, 3, 4, 5, 678) }, { "Total", 12.5m }
        }).Build());
        // The Guid is declared as quoted UNIQUEIDENTIFIER, the two bytes as VARBINARY(2) 0x01FF,
        // and null as NVARCHAR(MAX) = NULL. userId in the WHERE becomes @UserId directly.
        uow.Add(b => b.Update("Users").Set("Token", token).Set("Photo", new byte[] { 1, 255 }).Set("Note", null).Where("Id", "=", userId).Build());
        // The output parameter is added last to the EXEC as "@Code = @Code OUTPUT", and the userId
        // argument is passed as @UserId.
        uow.AddAndCaptureOutputParameter(code, "Code", b => b.StoredProcedure("dbo.MakeCode").WithParameter("UserId", userId).WithParameter("Prefix", "U").Build());

        // Under es-ES the decimal would print with a comma; the expected "12.5" and ISO date show
        // formatting ignores culture. The culture is restored in finally even if the build throws.
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        string script;
        try { script = uow.BuildTransactionalScript(); }
        finally { CultureInfo.CurrentCulture = previousCulture; }

        Assert.Equal("""
            BEGIN TRY
                BEGIN TRANSACTION;

                DECLARE @UserId INT;
                DECLARE @Code NVARCHAR(20);

                DECLARE @Name_0 NVARCHAR(7) = N'O''Brien';
                DECLARE @Active_1 BIT = 1;
                DECLARE @Born_2 DATETIME = '2000-01-02T03:04:05.678';
                DECLARE @Total_3 DECIMAL(3,1) = 12.5;
                INSERT INTO Users (Name, Active, Born, Total) VALUES (@Name_0, @Active_1, @Born_2, @Total_3);
                SET @UserId = SCOPE_IDENTITY();

                DECLARE @set_Token_4 UNIQUEIDENTIFIER = '0f8fad5b-d9cb-469f-a165-70867728950e';
                DECLARE @set_Photo_5 VARBINARY(2) = 0x01FF;
                DECLARE @set_Note_6 NVARCHAR(MAX) = NULL;
                UPDATE Users SET Token = @set_Token_4, Photo = @set_Photo_5, Note = @set_Note_6 WHERE Id = @UserId ;

                DECLARE @Prefix_7 NVARCHAR(1) = N'U';
                EXEC dbo.MakeCode @UserId = @UserId, @Prefix = @Prefix_7, @Code = @Code OUTPUT;

                COMMIT TRANSACTION;
            END TRY
            BEGIN CATCH
                IF @@TRANCOUNT > 0
                    ROLLBACK TRANSACTION;
                THROW;
            END CATCH

            """, script);
    }

    /// <summary>
    /// Sin comandos devuelve la línea de comentario; un parámetro de tabla no se puede declarar.
    /// </summary>
    [Fact]
    public void TransactionalScript_EmptyOrUnsupportedType()
    {
        // With no commands the result is only this comment line, with no TRY or transaction.
        Assert.Equal("-- No hay comandos para ejecutar en la transacción. --", new UnitOfWork().BuildTransactionalScript());

        var uow = new UnitOfWork();
        uow.Add(b => b.StoredProcedure("dbo.Save").WithTableValuedParameter("Items", new DataTable(), "dbo.ItemType").Build());
        // A table-valued parameter has no DECLARE literal form, so the exception comes from
        // BuildTransactionalScript, not from Add.
        Assert.Throws<NotSupportedException>(() => uow.BuildTransactionalScript());
    }
}
