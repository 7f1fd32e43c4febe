using System;
using System.Collections;
using System.Data;
using System.IO;
using DatabaseHelper;

// Uses both helpers as a caller would and prints what comes back.
class Program
{
    static void Main()
    {
        // The GUID gives each run a new file, so create table never meets a fruit table left from
        // an earlier run.
        string file = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid() + ".db");
        var sqlite = new SQLiteHelper(file);
        sqlite.ExecuteSql("create table fruit (id integer, name text, price real)");
        // Pear's null price shows how each read path renders a missing value.
        sqlite.ExecuteSql("insert into fruit values (1, 'apple', 1.5), (2, 'pear', null), (3, 'plum', 0.25)");
        Print("SQLite GetDataTable", sqlite.GetDataTable("select * from fruit"));
        string[,] array = sqlite.GetDataTableToArray("select name, price from fruit");
        // GetLength(0) is the row count, and columns 0 and 1 follow the select's order of name and
        // price.
        for (int row = 0; row < array.GetLength(0); row++)
        {
            Console.WriteLine("  array[{0}]: {1} | {2}", row, array[row, 0], array[row, 1]);
        }
        Console.WriteLine("SQLite GetAllTableInFile: " + string.Join(", ", sqlite.GetAllTableInFile()));
        Console.WriteLine("SQLite GetColumnNameFromTable: " + string.Join(", ", sqlite.GetColumnNameFromTable("fruit")));
        // The connection is closed before the delete because a file still held open cannot be
        // deleted on Windows.
        sqlite.Close();
        File.Delete(file);

        // Against the SQL Server stand-in that ./run.sh example starts on 127.0.0.1.
        var server = new SqlServerHelper("127.0.0.1", "example", "demo", "demo");
        server.ExecuteNonQuery("create table fruit (id integer, name text, price real)");
        Console.WriteLine("SQL Server ExecuteNonQuery: " + server.ExecuteNonQuery("insert into fruit values (1, 'apple', 1.5), (2, 'pear', null)") + " rows");
        Print("SQL Server ReturnDataTable", server.ReturnDataTable("select * from fruit"));
        using (IDataReader reader = server.ReturnDataReader("select name from fruit"))
        {
            while (reader.Read())
            {
                Console.WriteLine("SQL Server ReturnDataReader: " + reader[0]);
            }
        }
        server.ExecuteSqlTran(new ArrayList { "insert into fruit values (3, 'plum', 0.25)", "update fruit set price = 2 where id = 2" });
        Print("SQL Server after ExecuteSqlTran", server.ReturnDataTable("select * from fruit"));
        // string.Join throws on a null array, so a null from GetServers is printed as an empty
        // list.
        Console.WriteLine("SQL Server GetServers: " + string.Join(", ", SqlServerHelper.GetServers() ?? new string[0]));
        Console.WriteLine("SQL Server GetDataBases: " + string.Join(", ", server.GetDataBases()));
        Console.WriteLine("SQL Server GetTables: " + string.Join(", ", server.GetTables()));
        Console.WriteLine("SQL Server GetColumns: " + string.Join(", ", server.GetColumns("fruit")));
    }

    /// <summary>
    /// ItemArray gives a row's values in column order, and DBNull prints as empty text, so pear's
    /// row ends in "2 | pear | ".
    /// </summary>
    static void Print(string title, DataTable table)
    {
        Console.WriteLine(title + ":");
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }
    }
}
