using System;
using System.Data;
using System.IO;
using DatabaseHelper;

// Uses both helpers as a caller would and prints what comes back.
class Program
{
    static void Main()
    {
        string file = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid() + ".db");
        var sqlite = new SQLiteHelper(file);
        sqlite.ExecuteSql("create table fruit (id integer, name text, price real)");
        sqlite.ExecuteSql("insert into fruit values (1, 'apple', 1.5), (2, 'pear', null), (3, 'plum', 0.25)");
        Print("SQLite GetDataTable", sqlite.GetDataTable("select * from fruit"));
        string[,] array = sqlite.GetDataTableToArray("select name, price from fruit");
        for (int row = 0; row < array.GetLength(0); row++)
        {
            Console.WriteLine("  array[{0}]: {1} | {2}", row, array[row, 0], array[row, 1]);
        }
        Console.WriteLine("SQLite GetAllTableInFile: " + string.Join(", ", sqlite.GetAllTableInFile()));
        Console.WriteLine("SQLite GetColumnNameFromTable: " + string.Join(", ", sqlite.GetColumnNameFromTable("fruit")));
        sqlite.Close();
        File.Delete(file);
    }

    static void Print(string title, DataTable table)
    {
        Console.WriteLine(title + ":");
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }
    }
}
