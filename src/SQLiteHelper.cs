/*
 * Wraps one SQLite database file behind a single connection and a single reusable command, both
 * made in the constructor. Each public query method opens the connection through Connect, points
 * the shared command at the given SQL text, runs it, and closes the connection again in a finally
 * block through DisConnect. The connection is therefore open only while a call runs.
 * GetDataTableToArray, GetColumnNameFromTable and GetAllTableInFile all build on GetDataTable.
 * Because every call reuses the same command object, calls on one instance must not overlap. Close
 * disposes both objects, so it belongs at the end of the helper's use.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace DatabaseHelper
{
    public class SQLiteHelper
    {
        private string dataBaseFile = string.Empty; //数据库文件
        private string connectString = string.Empty; //连接串
        /// <summary>
        /// Created once and shared by every query; Connect rebinds the command to it each time it
        /// opens.
        /// </summary>
        private SQLiteConnection conn = null; //连接对象
        private SQLiteCommand cmd = null; //命令对象

        /// <param name="DBFile">数据库文件路径</param>
        public SQLiteHelper(string DBFile)
        {
            dataBaseFile = DBFile;
            // For a path of data.db this gives "DataSource=data.db;Version=3;Pooling=False;Max
            // Pool Size=100".
            connectString = "DataSource=" + dataBaseFile + ";Version=3;Pooling=False;Max Pool Size=100";
            conn = new SQLiteConnection(connectString);
            cmd = new SQLiteCommand(conn);
        }

        /// <summary>
        /// 执行非查询语句
        /// </summary>
        public void ExecuteSql(string Sql)
        {
            try
            {
                Connect();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure, including one from Connect, is rethrown as a plain Exception whose
                // message starts with "ExecuteSql Error:". The original exception type and stack
                // trace are not kept. The finally block still closes the connection.
                string exStr = "ExecuteSql Error:" + ex.Message;
                throw new Exception(exStr);
            }
            finally
            {
                DisConnect();
            }
        }

        /// <summary>
        /// 使用SQL语句获取数据集
        /// </summary>
        public DataTable GetDataTable(string Sql)
        {
            DataTable dt = new DataTable();
            SQLiteDataAdapter da = new SQLiteDataAdapter();
            try
            {
                Connect();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Sql;
                da.SelectCommand = cmd;
                // Fill runs the shared command on the connection that is already open. The table
                // is returned after DisConnect has closed the connection; this works because a
                // DataTable holds its rows in memory.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                string exStr = "ExecuteSql Error:" + ex.Message;
                throw new Exception(exStr);
            }
            finally
            {
                DisConnect();
            }
            return dt;
        }

        /// <summary>
        /// 直接从Sql语句中获取数据返回数组，使用数组可以提高数据加载和访问速度
        /// </summary>
        public string[,] GetDataTableToArray(string Sql)
        {
            try
            {
                DataTable dt = GetDataTable(Sql);
                // The array is sized from the table, so 3 rows of 2 columns give a [3,2] array. A
                // query with no rows gives [0,n].
                string[,] RetArr = new string[dt.Rows.Count, dt.Columns.Count];
                int RowIndex = 0;
                int ColumnsIndex = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    ColumnsIndex = 0;
                    foreach (Object item in dr.ItemArray)
                    {
                        // DBNull values become empty strings through ToString, so a NULL and an
                        // empty text look the same in the result.
                        RetArr[RowIndex, ColumnsIndex] = item.ToString();
                        ColumnsIndex++;
                    }
                    RowIndex += 1;
                }
                return RetArr;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 关闭数据库操作
        /// </summary>
        public void Close()
        {
            // An open connection is closed first. The command is then disposed before the
            // connection it uses.
            try
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 获取一个表的列名
        /// </summary>
        public string[] GetColumnNameFromTable(string TableName)
        {
            try
            {
                string sqlStr = string.Format("PRAGMA table_info('{0}')", TableName == null ? null : TableName.Replace("'", "''"));
                DataTable dt = GetDataTable(sqlStr);
                string[] arr = new string[dt.Rows.Count];
                int index = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    arr[index] = dr.ItemArray[1].ToString();
                    index++;
                }
                return arr;
            }
            catch (Exception err)
            {
                throw new Exception("获取字段名称失败:" + err.Message);
            }
        }

        /// <summary>
        /// 从数据文件中获取所有表名称
        /// </summary>
        public string[] GetAllTableInFile()
        {
            try
            {
                // Table names come back sorted alphabetically. Internal tables such as
                // sqlite_sequence are listed too when the file has them.
                string sqlStr = "select name from sqlite_master where type = 'table' order by name";
                DataTable dt = GetDataTable(sqlStr);
                string[] arr = new string[dt.Rows.Count];
                int index = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    arr[index] = dr.ItemArray[0].ToString();
                    index++;
                }
                return arr;
            }
            catch (Exception err)
            {
                throw new Exception("获取字段名称失败:" + err.Message);
            }
        }

        /// <summary>
        /// 建立连接
        /// </summary>
        private void Connect()
        {
            // Acts only on a Closed connection, when resetting ConnectionString is allowed.
            // Rebinding cmd keeps the shared command tied to this connection.
            if (conn.State == ConnectionState.Closed)
            {
                conn.ConnectionString = connectString;
                cmd.Connection = conn;
                conn.Open();
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        private void DisConnect()
        {
            // Runs from every finally block, so it has to be harmless when the connection is
            // already closed. The Open test skips that case.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
        }
    }
}
