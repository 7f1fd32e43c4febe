/*
 * Checks SqlServerHelper against a server on 127.0.0.1. xUnit makes a new instance per test, and
 * each instance uses its own GUID-named database, so every test starts from a new people table
 * holding Ann (id 1) and Bob (id 2). The constructor uses the five-argument form with a timeout of
 * 30. The tests cover each constructor form, connection checks, row counts, the three read paths,
 * all-or-nothing transactions and the server, database, table and column lists.
 */
using System;
using System.Collections;
using System.Data;
using System.Net;
using DatabaseHelper;
using Xunit;

// Runs against the SQL Server stand-in in stubs/, which ./run.sh starts on 127.0.0.1:1433.
public class SqlServerHelperTests
{
    readonly string database = "test" + Guid.NewGuid().ToString("N");
    readonly SqlServerHelper db;

    public SqlServerHelperTests()
    {
        db = new SqlServerHelper("127.0.0.1", database, "tester", "secret", 30);
        db.ExecuteNonQuery("create table people (id integer primary key autoincrement, name text)");
        db.ExecuteNonQuery("insert into people (name) values ('Ann'), ('Bob')");
    }

    [Fact]
    public void EveryKindOfConstructorReachesTheServer()
    {
        // Port 1 has no listener, so the count below only succeeds if the later ConnectString
        // assignment, not the constructor's value, decides where calls go.
        var moved = new SqlServerHelper("Data Source=127.0.0.1,1");
        moved.ConnectString = db.ConnectString;
        var helpers = new[]
        {
            moved,
            new SqlServerHelper("127.0.0.1", database, "tester", "se;cret", 30),
            new SqlServerHelper("Data Source=127.0.0.1;Initial Catalog=" + database + ";User ID=tester;pwd=secret"),
            new SqlServerHelper("127.0.0.1", database, "tester", "secret"),
            new SqlServerHelper(database, true),
        };
        foreach (var helper in helpers)
        {
            // The count is expected as a long (2L) because the server reports integer columns as
            // bigint.
            Assert.Equal(2L, helper.ReturnDataTable("select count(*) from people").Rows[0][0]);
        }
        // With isLocal false and only a database name, the constructor is expected to throw at
        // once with this exact message.
        var error = Assert.Throws<Exception>(() => new SqlServerHelper(database, false));
        Assert.Equal("不在本地而是用了本地数据库访问方式，导致异常，请修改isLocal的值为True。", error.Message);
    }

    [Fact]
    public void ConnectTestSaysWhetherTheServerAnswers()
    {
        Assert.True(db.ConnectTest());
        // Port 1 with a two-second timeout fails quickly, and ConnectTest is expected to return
        // false rather than throw.
        Assert.False(new SqlServerHelper("Data Source=127.0.0.1,1;Connect Timeout=2;User ID=tester;pwd=secret").ConnectTest());
    }

    [Fact]
    public void ExecuteNonQueryReturnsTheRowsTouched()
    {
        Assert.Equal(2, db.ExecuteNonQuery("update people set name = upper(name)"));
    }

    [Fact]
    public void ReturnDataTableAndDataSetReadTheRows()
    {
        DataTable table = db.ReturnDataTable("select name from people order by id");
        Assert.Equal(new object[] { "Ann", "Bob" }, new[] { table.Rows[0][0], table.Rows[1][0] });
        // The DataSet's table is expected under the name Obj.
        Assert.Equal(2, db.ReturnDataSet("select * from people").Tables["Obj"].Rows.Count);
        Assert.True(db.ConnectTest());
    }

    [Fact]
    public void ReturnDataReaderReadsRowByRow()
    {
        using (var reader = db.ReturnDataReader("select name from people order by id"))
        {
            Assert.True(reader.Read());
            Assert.Equal("Ann", reader.GetString(0));
            Assert.True(reader.Read());
            Assert.False(reader.Read());
        }
    }

    [Fact]
    public void ExecuteSqlTranCommitsAllOrRollsBackAll()
    {
        // The final rows Bob and Cy show the test expects the "x" entry not to stop this list: its
        // insert and delete both take effect.
        db.ExecuteSqlTran(new ArrayList { "insert into people (name) values ('Cy')", "x", "delete from people where name = 'Ann'" });
        // The second list fails on its insert, so its delete must be rolled back and the
        // SqlException must reach the caller.
        Assert.Throws<System.Data.SqlClient.SqlException>(() =>
            db.ExecuteSqlTran(new ArrayList { "delete from people", "insert into nowhere values (1)" }));
        DataTable table = db.ReturnDataTable("select name from people order by id");
        Assert.Equal(new object[] { "Bob", "Cy" }, new[] { table.Rows[0][0], table.Rows[1][0] });
    }

    [Fact]
    public void GetServersFindsTheStandInThroughOdbc()
    {
        // The expected name is the host name that the server puts in its UDP browser reply.
        Assert.Equal(new[] { Dns.GetHostName() }, SqlServerHelper.GetServers());
    }

    [Fact]
    public void GetDataBasesListsUserDatabasesOnly()
    {
        string[] names = db.GetDataBases();
        Assert.Contains(database, names);
        // master is left out even though the server lists it among its databases.
        Assert.DoesNotContain("master", names);
        // An unreachable server is expected to give an empty array, not an exception.
        Assert.Empty(new SqlServerHelper("Data Source=127.0.0.1,1;Connect Timeout=2;User ID=tester;pwd=secret").GetDataBases());
    }

    [Fact]
    public void GetTablesListsUserTablesOnly()
    {
        // The autoincrement column makes SQLite add sqlite_sequence, so only people remains if
        // GetTables drops system tables.
        Assert.Equal(new[] { "people" }, db.GetTables());
    }

    [Fact]
    public void GetColumnsListsATablesColumns()
    {
        Assert.Equal(new[] { "id", "name" }, db.GetColumns("people"));
        // An unknown table gives an empty list rather than an error.
        Assert.Empty(db.GetColumns("nowhere"));
    }
}
