/*
 * Checks DbDiffManager, which compares an entity class marked with [Table] against a SQLite
 * database and either scripts the difference or applies it. Each manager is pointed at a new file
 * in the temp folder named by a fresh GUID, so every test starts from an empty database. FarkModel
 * supplies a required 50-character string, a nullable decimal and a [NotMapped] property.
 * VwFarkModel stands for a view that carries its own CREATE statement.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GalbeLor.Helper.DbDiff;
using GalbeLor.Model.General.Entities;
using Telvenor.Exceptions;
using Xunit;

namespace GalbeLor.Helper.Tests;

[Table("TblFark")]
public class FarkModel : ModelCoreBase
{
    [Required, StringLength(50)]
    public string Kod { get; set; }

    public decimal? Miktar { get; set; }

    /// <summary>
    /// Gecici must never appear in a script because it is marked [NotMapped].
    /// </summary>
    [NotMapped]
    public string Gecici { get; set; }
}

[Table("VwFark")]
public class VwFarkModel
{
    /// <summary>
    /// The test below expects DbUpdateAll to create VwFark by running this text.
    /// </summary>
    public string CreateAlterSql => "CREATE VIEW IF NOT EXISTS VwFark AS SELECT 1 AS Kod";
}

public class DbDiffTests
{
    private readonly DbDiffManager manager = new($"Initial Catalog={Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())}");

    [Fact]
    public async Task DbDiff_scripts_the_missing_table_and_column_and_DbUpdate_adds_the_column()
    {
        var create = await manager.DbDiff(typeof(FarkModel));
        Assert.Contains("CREATE TABLE [dbo].[TblFark]", create);
        Assert.Contains("[Kod] varchar(50) NOT NULL", create);
        Assert.Contains("[Miktar] decimal NULL", create);
        Assert.DoesNotContain("Gecici", create);
        Assert.DoesNotContain("VergiKimlikNo", create);

        // Creating the table by hand with only Id and Kod leaves Miktar as the single difference,
        // so the next diff is exactly one ALTER line.
        await manager.dbContext.ExecuteAsync("CREATE TABLE TblFark (Id INTEGER PRIMARY KEY, Kod varchar(50) NOT NULL)");
        Assert.Equal("ALTER TABLE TblFark ADD Miktar decimal\n", await manager.DbDiff(typeof(FarkModel)));

        // Once the column is added, a further diff must return an empty string.
        Assert.Equal("Başarılı", await manager.DbUpdate(typeof(FarkModel)));
        var table = await manager.GetDbTable("TblFark");
        // Skip(1) passes over the Id key column, and each remaining column is compared as
        // name:type.
        Assert.Equal(new[] { "Kod:string", "Miktar:decimal" }, table.Columns.Skip(1).Select(c => $"{c.Name}:{c.PropType}"));
        Assert.Equal("", await manager.DbDiff(typeof(FarkModel)));
    }

    [Fact]
    public async Task DbUpdateAll_creates_the_view_from_its_own_sql_and_reports_types_without_Table()
    {
        // The namespace argument makes DbUpdateAll report on classes in this test assembly,
        // including DbDiffTests itself, which has no [Table] attribute and is reported with the
        // TableAttributeYok error.
        var all = new DbDiffManager($"Initial Catalog={Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())}", "GalbeLor.Helper.Tests");

        var result = await all.DbUpdateAll();

        Assert.Contains("GalbeLor.Helper.Tests.VwFarkModel - 0", result);
        Assert.Contains("GalbeLor.Helper.Tests.DbDiffTests - Hata - TableAttributeYok", result);
        Assert.Single(await all.dbContext.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type = 'view' AND name = 'VwFark'"));
    }

    [Fact]
    public void GetTable_refuses_a_model_without_Table()
    {
        // GetTable throws the coded exception for any type that lacks [Table], and the code is
        // checked on the exception.
        var refused = Assert.Throws<TelvenorException<HelperHataKods>>(() => DbDiffManager.GetTable(typeof(ModelCoreBase)));
        Assert.Equal(HelperHataKods.TableAttributeYok, refused.Code);
    }
}
