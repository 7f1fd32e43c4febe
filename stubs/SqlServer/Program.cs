// Stand-in for SQL Server, for this project's tests and example only; not a SQL Server.
// Usage: SqlServer.exe [data folder (default: data)] [TCP port (default: 1433)]
// Speaks just the TDS that System.Data.SqlClient sends for SqlServerHelper's calls on 127.0.0.1 and
// answers SQL Server Resolution Protocol requests on UDP 1434. Every login is let in, no password is
// checked. Each database is the SQLite file <data folder>/<name>.db, which runs the SQL it is sent;
// the few catalog names that SqlServerHelper reads are views and rewrites over SQLite's own.
// No TLS, RPC, MARS or attention handling.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Program
{
    static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };
    static string dataFolder = "data";
    static int port = 1433;

    static void Main(string[] args)
    {
        if (args.Length > 0) dataFolder = args[0];
        if (args.Length > 1) port = int.Parse(args[1]);
        Directory.CreateDirectory(dataFolder);
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        new Thread(() => AnswerBrowsing(udp)) { IsBackground = true }.Start();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, data in {1}", port, Path.GetFullPath(dataFolder));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    // SSRP: CLNT_BCAST_EX (2) and CLNT_UCAST_EX (3) ask for every instance, CLNT_UCAST_INST (4) for one.
    static void AnswerBrowsing(UdpClient udp)
    {
        // The browser reply is fixed: one default instance on this TCP port with a set version,
        // while SQL Server lists the instances actually installed.
        byte[] data = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
        byte[] reply = new byte[] { 5, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] request = udp.Receive(ref from);
            if (request[0] == 2 || request[0] == 3 || request[0] == 4
                && Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            {
                udp.Send(reply, reply.Length, from);
            }
        }
    }

    public static IEnumerable<string> Databases()
    {
        return SystemDatabases.Concat(Directory.GetFiles(dataFolder, "*.db").Select(Path.GetFileNameWithoutExtension)
            .Except(SystemDatabases, StringComparer.OrdinalIgnoreCase));
    }

    public static string DatabaseFile(string name)
    {
        return Path.Combine(dataFolder, name + ".db");
    }
}

class Session
{
    const string Catalog =
        "CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, 'U' COLLATE NOCASE AS xtype FROM main.sqlite_master WHERE type = 'table';" +
        "CREATE TEMP VIEW syscolumns AS SELECT o.id, c.name FROM sysobjects o, pragma_table_info(o.name) c;" +
        "CREATE TEMP TABLE sysdatabases (name TEXT)";

    // SQL Server's names that SQLite lacks, rewritten into SQLite's own.
    static readonly KeyValuePair<Regex, string>[] Rewrites =
    {
        Rewrite(@"\bmaster\.\.", ""),
        Rewrite(@"\bobject_name\s*\(([^()]*)\)", "(SELECT name FROM main.sqlite_master WHERE rowid = $1)"),
        Rewrite(@"\bobjectproperty\s*\(([^(),]*),\s*'IsMSShipped'\)", "(SELECT name LIKE 'sqlite!_%' ESCAPE '!' FROM main.sqlite_master WHERE rowid = $1)"),
        Rewrite(@"\bobject_id\s*\(([^()]*)\)", "(SELECT rowid FROM main.sqlite_master WHERE name = $1)"),
    };

    readonly TcpClient client;
    readonly Stream stream;
    SQLiteConnection db;
    int packetSize = 4096;
    long transactions;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    static KeyValuePair<Regex, string> Rewrite(string pattern, string replacement)
    {
        return new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.IgnoreCase), replacement);
    }

    public void Run()
    {
        try
        {
            byte type;
            byte[] message;
            while ((message = Receive(out type)) != null)
            {
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply);
                int headers = BitConverter.ToInt32(message, 0); // ALL_HEADERS' length, in batch and transaction requests
                switch (type)
                {
                    case 0x12: Prelogin(w); break;
                    case 0x10: Login(message, w); break;
                    case 0x01: Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers), w); break;
                    case 0x0E: Transaction(BitConverter.ToUInt16(message, headers), w); break;
                    default: throw new NotSupportedException("TDS packet type " + type);
                }
                Send(reply.ToArray());
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("connection ended: " + e.Message);
        }
        finally
        {
            if (db != null) db.Dispose();
            client.Close();
        }
    }

    // One message: packets up to the one whose status has end of message (1).
    byte[] Receive(out byte type)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header)) return null;
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(body)) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        }
        return true;
    }

    // A tabular result (4), cut into packets of the negotiated size.
    void Send(byte[] payload)
    {
        int chunk = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(chunk, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
            stream.Write(payload, offset, length);
            offset += length;
        } while (offset < payload.Length);
    }

    // Version 15.0.2000, encryption not supported (2), instance accepted (0).
    static void Prelogin(BinaryWriter w)
    {
        w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0 });
    }

    void Login(byte[] m, BinaryWriter w)
    {
        packetSize = BitConverter.ToInt32(m, 8);
        string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        if (database.Length == 0) database = "master";
        // A database name with no file behind it gets a new, empty SQLite file when the connection
        // opens, so every name logs in; SQL Server refuses a login to a database that does not
        // exist.
        db = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = Program.DatabaseFile(database) }.ConnectionString);
        db.Open();
        Execute(Catalog);
        Token(w, 0xAD, t =>
        {
            t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(t, "SQL Server stand-in");
            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        EnvChange(w, 1, t => { BVarChar(t, database); BVarChar(t, "master"); });
        EnvChange(w, 4, t => { BVarChar(t, packetSize.ToString()); BVarChar(t, packetSize.ToString()); });
        Done(w, 0, 0, 0);
    }

    void Batch(string sql, BinaryWriter w)
    {
        try
        {
            // The rewrites apply to the whole batch text, string literals included, while SQL
            // Server runs the text as it was sent.
            foreach (var rewrite in Rewrites) sql = rewrite.Key.Replace(sql, rewrite.Value);
            if (sql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0) ListDatabases();
            using (var command = new SQLiteCommand(sql, db))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0) ResultSet(reader, w);
                } while (reader.NextResult());
                Done(w, reader.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(reader.RecordsAffected, 0));
            }
        }
        catch (Exception e)
        {
            Error(w, e.Message);
        }
    }

    void ListDatabases()
    {
        Execute("DELETE FROM temp.sysdatabases");
        using (var insert = new SQLiteCommand("INSERT INTO temp.sysdatabases VALUES (@name)", db))
        {
            foreach (string name in Program.Databases())
            {
                insert.Parameters.AddWithValue("@name", name);
                insert.ExecuteNonQuery();
            }
        }
    }

    // Transaction manager requests: begin (5), commit (7), rollback (8), with the ENVCHANGE replies
    // (8, 9, 10) that carry the transaction's descriptor.
    void Transaction(int request, BinaryWriter w)
    {
        try
        {
            bool begin = request == 5;
            // Any request other than begin (5) or commit (7) runs as ROLLBACK, so a save point
            // request would end the whole transaction here, unlike SQL Server, which keeps it
            // open.
            Execute(begin ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
            if (begin) transactions++;
            byte[] descriptor = BitConverter.GetBytes(transactions), none = new byte[0];
            EnvChange(w, begin ? 8 : request == 7 ? 9 : 10, t =>
            {
                foreach (byte[] value in begin ? new[] { descriptor, none } : new[] { none, descriptor })
                {
                    t.Write((byte)value.Length);
                    t.Write(value);
                }
            });
            Done(w, 0, 0, 0);
        }
        catch (Exception e)
        {
            Error(w, e.Message);
        }
    }

    void Execute(string sql)
    {
        using (var command = new SQLiteCommand(sql, db)) command.ExecuteNonQuery();
    }

    // COLMETADATA, ROWs and DONE (count, SELECT). A column's type is that of its values: integers as
    // bigint, reals as float, blobs as varbinary(max), anything else or a mix as nvarchar(max).
    static void ResultSet(SQLiteDataReader reader, BinaryWriter w)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var kinds = new char[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            var found = rows.Select(r => r[i]).Where(v => !(v is DBNull)).Select(Kind).Distinct().ToList();
            kinds[i] = found.Count == 1 ? found[0] : 's';
            w.Write(0);
            w.Write((ushort)1);
            switch (kinds[i])
            {
                case 'i': w.Write(new byte[] { 0x26, 8 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                case 'b': w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            BVarChar(w, reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                bool fixedLength = kinds[i] == 'i' || kinds[i] == 'f';
                if (value is DBNull)
                {
                    if (fixedLength) w.Write((byte)0);
                    else w.Write(ulong.MaxValue);
                }
                else if (fixedLength)
                {
                    w.Write((byte)8);
                    if (kinds[i] == 'i') w.Write(Convert.ToInt64(value));
                    else w.Write(Convert.ToDouble(value));
                }
                else
                {
                    // PLP: total length, one chunk, then the zero-length terminator.
                    byte[] bytes = kinds[i] == 'b' ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                }
            }
        }
        Done(w, 0x11, 0xC1, rows.Count);
    }

    static char Kind(object value)
    {
        if (value is byte[]) return 'b';
        if (value is double || value is float || value is decimal) return 'f';
        if (value is long || value is int || value is short || value is byte || value is bool) return 'i';
        return 's';
    }

    static void Error(BinaryWriter w, string message)
    {
        Token(w, 0xAA, t =>
        {
            // Every failure goes out as error number 50000, class 16, state 1, whatever SQLite
            // raised; SQL Server sends each error with its own number and class.
            t.Write(50000);
            t.Write(new byte[] { 1, 16 });
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, Dns.GetHostName());
            BVarChar(t, "");
            t.Write(1);
        });
        Done(w, 2, 0, 0);
    }

    static void Done(BinaryWriter w, int status, int command, long rows)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(rows);
    }

    static void EnvChange(BinaryWriter w, int type, Action<BinaryWriter> values)
    {
        Token(w, 0xE3, t =>
        {
            t.Write((byte)type);
            values(t);
        });
    }

    // A token whose body follows its two-byte length.
    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer));
        w.Write(token);
        w.Write((ushort)buffer.Length);
        w.Write(buffer.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
