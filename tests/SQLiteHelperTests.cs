/*
 * Checks SQLiteHelper against a fresh temporary file in every test. xUnit makes a new instance per
 * test, so the constructor always starts from a people table holding Ann (id 1) and a null name
 * (id 2), and Dispose deletes the file afterwards. The tests cover writing and reading back, the
 * error prefix on failing statements, nulls and empty results in the array form, table and column
 * listing, and use after Close.
 */
using System;
using System.IO;
using DatabaseHelper;
using Xunit;

public class SQLiteHelperTests : IDisposable
{
    readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    readonly SQLiteHelper db;

    public SQLiteHelperTests()
    {
        db = new SQLiteHelper(file);
        db.ExecuteSql("create table people (id integer, name text); insert into people values (1, 'Ann'), (2, null)");
    }

    public void Dispose()
    {
        File.Delete(file);
    }

    [Fact]
    public void ExecuteSqlChangesTheFileAndGetDataTableReadsIt()
    {
        db.ExecuteSql("update people set name = 'Bob' where id = 2");
        var table = db.GetDataTable("select name from people order by id");
        Assert.Equal(new object[] { "Ann", "Bob" }, new[] { table.Rows[0][0], table.Rows[1][0] });
    }

    [Fact]
    public void BadStatementsThrowWithThePrefix()
    {
        Assert.StartsWith("ExecuteSql Error:", Assert.Throws<Exception>(() => db.ExecuteSql("insert into nowhere values (1)")).Message);
        Assert.StartsWith("ExecuteSql Error:", Assert.Throws<Exception>(() => db.GetDataTable("select * from nowhere")).Message);
    }

    [Fact]
    public void GetDataTableToArrayGivesNullAsEmptyAndNoRowsAsZeroByN()
    {
        Assert.Equal(new[,] { { "1", "Ann" }, { "2", "" } }, db.GetDataTableToArray("select id, name from people order by id"));
        // A query with no rows still has two columns, so the expected array is 0 by 2.
        Assert.Equal(new string[0, 2], db.GetDataTableToArray("select id, name from people where id > 5"));
    }

    [Fact]
    public void GetAllTableInFileListsTablesByName()
    {
        db.ExecuteSql("create table animals (kind text)");
        Assert.Equal(new[] { "animals", "people" }, db.GetAllTableInFile());
    }

    [Fact]
    public void GetColumnNameFromTableKeepsQuotesInTheNameAndGivesEmptyForUnknownTables()
    {
        // The double quotes make O'Brien a valid identifier despite its apostrophe, while the
        // helper is given the bare name.
        db.ExecuteSql("create table \"O'Brien\" (first text, last text)");
        Assert.Equal(new[] { "first", "last" }, db.GetColumnNameFromTable("O'Brien"));
        Assert.Empty(db.GetColumnNameFromTable("nowhere"));
    }

    [Fact]
    public void CloseReleasesTheConnection()
    {
        db.Close();
        Assert.ThrowsAny<Exception>(() => db.ExecuteSql("delete from people"));
    }
}
