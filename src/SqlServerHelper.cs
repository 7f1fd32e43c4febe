/*
 * Runs SQL against SQL Server through one SqlConnection held per instance, and lists servers,
 * databases, tables and columns. The constructors only set the connection string and the command
 * timeout; nothing connects until a method runs. ExecuteNonQuery, ReturnDataSet and ExecuteSqlTran
 * each open the shared connection with Open and close it with Close, also on failure.
 * ReturnDataReader leaves the connection open until the caller closes the reader. GetDataBases
 * works on a connection of its own. The two static server lists need no instance: one browses
 * through the native ODBC driver, the other uses the SqlClient data source enumerator.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Data.Common;

namespace DatabaseHelper
{
    /// <summary>
    /// 读取本机SQLServer相关 
    /// </summary>
    public class SqlServerHelper
    {
        #region ODBC API
        /// <summary>
        /// Native ODBC entry points, used only by GetServers to ask the SQL Server driver which
        /// servers it can browse.
        /// </summary>
        [DllImport("odbc32.dll")]
        private static extern short SQLAllocHandle(short hType, IntPtr inputHandle, out IntPtr outputHandle);

        [DllImport("odbc32.dll")]
        private static extern short SQLSetEnvAttr(IntPtr henv, int attribute, IntPtr valuePtr, int strLength);

        [DllImport("odbc32.dll")]
        private static extern short SQLFreeHandle(short hType, IntPtr handle);

        /// <summary>
        /// The Ansi charset matches the non-wide ODBC function, so the StringBuilder buffers pass
        /// as single-byte text.
        /// </summary>
        [DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
        private static extern short SQLBrowseConnect(
            IntPtr hconn,
            StringBuilder inString,
            short inStringLength,
            StringBuilder outString,
            short outStringLength,
            out short outLengthNeeded);

        private const short SQL_HANDLE_ENV = 1;

        private const short SQL_HANDLE_DBC = 2;

        private const int SQL_ATTR_ODBC_VERSION = 200;

        private const int SQL_OV_ODBC3 = 3;

        private const short SQL_SUCCESS = 0;

        /// <summary>
        /// SQLBrowseConnect returns this while it still has attributes to offer. GetServers treats
        /// it as the successful outcome.
        /// </summary>
        private const short SQL_NEED_DATA = 99;

        /// <summary>
        /// Starting capacity of the browse output buffer. GetServers grows it when the driver
        /// reports a longer result.
        /// </summary>
        private const short DEFAULT_RESULT_SIZE = 1024;

        private const string SQL_DRIVER_STR = "DRIVER=SQL SERVER";

        #endregion

        /// <summary>
        ///数据库连接字符串
        /// </summary>
        private string connectstring = "Data Source=127.0.0.1;Initial Catalog=AdventureWorksDW;Integrated Security=True";

        /// <summary>
        /// Each set builds a new SqlConnection from the value and replaces the old connection
        /// object. Change it between calls, not while a reader from ReturnDataReader is still open.
        /// </summary>
        public string ConnectString
        {
            get { return connectstring; }
            set { connectstring = value; connect = new SqlConnection(value); }
        }

        /// <summary>
        /// The connection is shared by every instance method except GetDataBases. The command field
        /// holds the last command made and is replaced on each call.
        /// </summary>
        private SqlConnection connect = null;
        private SqlCommand command = null;
        /// <summary>
        /// Stored by every constructor and given to every command this class makes.
        /// </summary>
        int CommandTimeOut = 30;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ConStr">连接字符串</param>
        /// <param name="TimeOut">超时时间</param>
        public SqlServerHelper(string ConStr, int TimeOut)
        {
            ConnectString = ConStr;
            // Setting ConnectString, here or later, gives the helper a new connection with it.

            CommandTimeOut = TimeOut;
        }

        /// <------------------默认构造-------------------->

        #region  构造函数

        ///<summary>
        /// 构造函数，默认超时时间为30秒
        ///</summary>
        ///<param name="ConStr">用户自定义连接字符串</param>
        public SqlServerHelper(string ConStr)
        {
            // Same as the two-argument form, with the timeout fixed at 30 seconds.
            ConnectString = ConStr;
            CommandTimeOut = 30;
        }


        ///<summary>
        /// 构造函数
        ///</summary>
        ///<param name="DataServer">服务器名</param>
        ///<param name="DataBase">数据库名称</param>
        ///<param name="UserID">用户名</param>
        ///<param name="Pwd">密码</param> 
        ///<param name="TimeOut">查询数据库超时</param>
        public SqlServerHelper(string DataServer, string DataBase, string UserID, string Pwd, int TimeOut)
        {
            //亲测：如果数据库实例名称DataServer带有实例信息，在局域网的机械上不会出错，添加实例名称能够支持不同数据库同名问题，对于连接远程数据库必须要添加实例名称信息；
            //不添加实例名称就可以不需要再设计页面输入时，让用户输入实例名称信息了。
            ConnectString = new SqlConnectionStringBuilder { DataSource = DataServer, InitialCatalog = DataBase, UserID = UserID, Password = Pwd }.ConnectionString;

            CommandTimeOut = TimeOut;
        }


        ///<summary>
        /// 构造函数,默认超时时间为30秒
        ///</summary>
        ///<param name="DataServer">服务器名</param>
        ///<param name="DataBase">数据库名称</param>
        ///<param name="UserID">用户名</param>
        ///<param name="Pwd">密码</param>
        public SqlServerHelper(string DataServer, string DataBase, string UserID, string Pwd)
        {
            //亲测：如果数据库实例名称DataServer带有实例信息，在局域网的机械上不会出错，添加实例名称能够支持不同数据库同名问题，对于连接远程数据库必须要添加实例名称信息；
            //不添加实例名称就可以不需要再设计页面输入时，让用户输入实例名称信息了。
            ConnectString = new SqlConnectionStringBuilder { DataSource = DataServer, InitialCatalog = DataBase, UserID = UserID, Password = Pwd }.ConnectionString;

            CommandTimeOut = 30;
        }

        ///<summary>
        /// 默认构造，连接本地数据库
        ///</summary>
        ///<param name="database">数据库名称</param>
        public SqlServerHelper(string database, bool isLocal, int TimeOut)
        {
            // Only a local call is accepted; passing false throws before any field is set.
            if (!isLocal)
            {
                throw new Exception("不在本地而是用了本地数据库访问方式，导致异常，请修改isLocal的值为True。");
            }
            connectstring = string.Format("Data Source=127.0.0.1;Initial Catalog={0};Integrated Security=True", database);

            connect = new SqlConnection(ConnectString);

            CommandTimeOut = TimeOut;
        }

        ///<summary>
        /// 默认的构造，连接本地数据库
        ///</summary>
        ///<param name="database">数据库名称</param>
        public SqlServerHelper(string database, bool isLocal)
        {
            if (!isLocal)
            {
                throw new Exception("不在本地而是用了本地数据库访问方式，导致异常，请修改isLocal的值为True。");
            }
            connectstring = string.Format("Data Source=127.0.0.1;Initial Catalog={0};Integrated Security=True", database);
            // Builds the connection the same way as the three-argument form, but keeps the
            // 30-second default timeout.
            connect = new SqlConnection(ConnectString);

            CommandTimeOut = 30;
        }


        #endregion
        #region  公用方法


        ///<summary>
        /// 打开数据库
        ///</summary>
        private void Open()
        {
            try
            {
                // The state check lets nested or repeated calls reuse a connection that is already
                // open. A failure is rethrown as a plain Exception that keeps only the message.
                if (connect.State != ConnectionState.Open)
                {
                    connect.Open();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


        }
        ///<summary>
        /// 关闭数据库
        ///</summary>
        private void Close()
        {
            try
            {
                // Any state other than Closed is closed here, so a connection left open by an
                // earlier call is also closed.
                if (connect.State != ConnectionState.Closed)
                {
                    connect.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        ///<summary>
        /// SQL测试数据库
        ///</summary>
        public bool ConnectTest()
        {
            try
            {
                // On success the connection stays open, and the next Open call finds it open and
                // reuses it.
                connect.Open();//打开数据库
            }
            catch
            {
                // On failure the connection is closed and false is returned. The exception itself
                // is discarded.
                connect.Close();
                return false;
            }
            return true;

        }

        ///<summary>
        /// 执行SqlString字符串（包括增加、删除数据表的行）
        ///</summary>
        ///<param name="sqlstr">对数据库执行增加、删除的SQL语句</param>
        public int ExecuteNonQuery(string sqlstr)
        {
            int val = 0;
            try
            {
                Open();
                // A new command is made for each call, bound to the shared connection and given
                // the stored timeout.
                command = new SqlCommand(sqlstr, connect);
                command.CommandTimeout = CommandTimeOut;
                val = command.ExecuteNonQuery();
                command.Parameters.Clear();


                // Close runs on both the success and the failure path. The bare throw keeps the
                // original exception and its stack trace.
                Close();
            }
            catch
            {
                Close();
                throw;
            }
            // Rows affected: an UPDATE that changes 3 rows returns 3, while statements such as
            // CREATE TABLE return -1.
            return val;
        }


        ///<summary>
        /// 返回DataSet (带参数)
        ///</summary>
        public DataSet ReturnDataSet(string sqlstr)
        {
            DataSet ds = new DataSet();//创建DataSet

            try
            {
                Open();//打开数据库
                SqlDataAdapter da = new SqlDataAdapter(sqlstr, connect);//创建da类
                // The first result set is stored as the table "Obj". Any further result sets of a
                // batch become Obj1, Obj2 and so on.
                da.SelectCommand.CommandTimeout = CommandTimeOut;
                // The adapter would open and close a closed connection by itself, but Open was
                // called first, so it is closed here.
                da.Fill(ds, "Obj");//填充
                Close();
            }
            catch (Exception)
            {
                Close();
                throw;
            }
            return ds;
        }

        public DataTable ReturnDataTable(string sqlstr)
        {
            // Only the first table is kept, so later result sets of a batch are dropped. A
            // statement that returns no result set leaves Tables empty, and the index then throws.
            return ReturnDataSet(sqlstr).Tables[0];
        }
        ///<summary>
        /// 简单的select语句,returnDataReader
        ///</summary>
        public SqlDataReader ReturnDataReader(string sqlstr)
        {

            try
            {
                Open();
                command = new SqlCommand(sqlstr, connect);
                command.CommandTimeout = CommandTimeOut;
                // With CloseConnection, closing the reader also closes the shared connection. The
                // caller must close or dispose the reader to release the connection.
                SqlDataReader rd = command.ExecuteReader(CommandBehavior.CloseConnection);

                command.Parameters.Clear();

                return rd;
            }
            catch (SqlException ex)
            {
                Close();
                throw new Exception(ex.Message);
            }

        }

        /// <summary>   
        /// 执行多条SQL语句，实现数据库事务。   
        /// </summary>   
        /// <param name="SQLStringList">多条SQL语句</param>   
        public void ExecuteSqlTran(ArrayList SQLStringList)
        {
            Open();
            command = new SqlCommand();
            command.Connection = connect;
            command.CommandTimeout = CommandTimeOut;
            // All statements share one transaction on the shared connection and one command whose
            // text is swapped for each statement.
            SqlTransaction tx = connect.BeginTransaction();
            command.Transaction = tx;
            try
            {
                for (int n = 0; n < SQLStringList.Count; n++)
                {
                    string strsql = SQLStringList[n].ToString();
                    // Entries whose trimmed text has one character or less are skipped, so " ; "
                    // is not run. A null entry throws on ToString inside the try, which rolls back
                    // the transaction.
                    if (strsql.Trim().Length > 1)
                    {
                        command.CommandText = strsql;
                        command.ExecuteNonQuery();
                    }
                }
                // Commit happens only after every statement has succeeded. The first failing
                // statement jumps to the catch, which rolls back the earlier ones before
                // rethrowing.
                tx.Commit();
                Close();
            }
            catch (Exception)
            {
                tx.Rollback();
                Close();
                throw;
            }
        }

        #endregion


        /// <summary>
        /// 查询本机SQL服务的实例名（合并之前记录)
        /// </summary>
        public static string[] GetServers()
        {
            string result = string.Empty;

            IntPtr henv = IntPtr.Zero;
            IntPtr hconn = IntPtr.Zero;

            StringBuilder inString = new StringBuilder(SQL_DRIVER_STR);
            StringBuilder outString = new StringBuilder(DEFAULT_RESULT_SIZE);

            short inStringLength = (short)inString.Length;
            short outLengthNeeded = 0;

            try
            {
                // The nested checks run the ODBC setup in order: environment handle, ODBC 3
                // version on it, connection handle, then browsing. Any step that does not return
                // SQL_SUCCESS skips the rest and leaves an empty result.
                if (SQLAllocHandle(SQL_HANDLE_ENV, henv, out henv) == SQL_SUCCESS)
                {
                    if (SQLSetEnvAttr(henv, SQL_ATTR_ODBC_VERSION, (IntPtr)SQL_OV_ODBC3, 0) == SQL_SUCCESS)
                    {
                        if (SQLAllocHandle(SQL_HANDLE_DBC, henv, out hconn) == SQL_SUCCESS)
                        {
                            // Browsing with only the driver keyword answers SQL_NEED_DATA and a
                            // string that lists the attributes it still needs. The offered server
                            // names appear inside braces.
                            if (SQL_NEED_DATA == SQLBrowseConnect(hconn, inString, inStringLength, outString, DEFAULT_RESULT_SIZE, out outLengthNeeded))
                            {
                                // When the 1024-character buffer was too small, the capacity is
                                // raised to the reported length and the call is repeated. A second
                                // result other than SQL_NEED_DATA throws, and the catch turns that
                                // into an empty result.
                                if (DEFAULT_RESULT_SIZE < outLengthNeeded)
                                {
                                    outString.Capacity = outLengthNeeded;
                                    if (!(SQL_NEED_DATA == SQLBrowseConnect(hconn, inString, inStringLength, outString, outLengthNeeded, out outLengthNeeded)))
                                    {
                                        throw new ApplicationException("Unabled to aquire SQL Servers from ODBC driver.");
                                    }
                                }

                                result = outString.ToString();

                                // Search for the list of servers within the string. 
                                int start = result.IndexOf("{") + 1;
                                // Takes the text between the first "{" and the first "}". For
                                // "X={a,b};Y", start is 3 and length is 3, giving "a,b". With no
                                // "{", IndexOf gives -1, start becomes 0, and the result is
                                // emptied.
                                int length = result.IndexOf("}") - start;

                                if (start > 0 && length > 0)
                                {
                                    result = result.Substring(start, length);
                                }
                                else
                                {
                                    result = string.Empty;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including the one thrown above, yields an empty result instead of
                // propagating.
                result = string.Empty;
            }
            finally
            {
                // Handles are freed in reverse order of allocation, connection before environment,
                // on every path.
                if (hconn != IntPtr.Zero)
                {
                    SQLFreeHandle(SQL_HANDLE_DBC, hconn);
                }

                if (henv != IntPtr.Zero)
                {
                    SQLFreeHandle(SQL_HANDLE_ENV, henv);
                }
            }

            // When no servers are found the method returns null, not an empty array. Otherwise the
            // names are split on commas, so "a,b" gives two entries.
            string[] serverList = null;

            if (result.Length > 0)
            {
                serverList = result.Split(',');
            }

            return serverList;
        }


        #region 获取服务器名称列表



        static public string[] GetServersBySqlClientFactory()
        {
            // The enumerator searches the network and returns a table whose ServerName and
            // InstanceName columns are read below.
            DataTable servers = SqlClientFactory.Instance.CreateDataSourceEnumerator().GetDataSources();

            DataColumn serverName = servers.Columns["ServerName"];
            DataColumn instanceName = servers.Columns["InstanceName"];

            DataRowCollection rows = servers.Rows;

            string[] serverList = new string[rows.Count];

            for (int i = 0; i < serverList.Length; i++)
            {
                string name = (rows[i][serverName] as string);
                string instance = (rows[i][instanceName] as string);

                // A missing or empty instance, or MSSQLSERVER, is listed by server name alone. A
                // named instance becomes server\instance, so HOST and SQLEXPRESS give
                // HOST\SQLEXPRESS. The final list is sorted.
                if (instance == null || instance.Length == 0 || instance == "MSSQLSERVER")
                {
                    serverList[i] = name;
                }
                else
                {
                    serverList[i] = name + "\\" + instance;
                }
            }

            Array.Sort(serverList);

            return serverList;
        }

        #endregion


        #region 获取数据库名列表


        /// <summary>
        /// 获取服务器数据库列表
        /// </summary>
        public string[] GetDataBases()
        {
            List<string> dbNames = new List<string>();

            // This connection is separate from the shared one, built from the current connection
            // string and closed in finally.
            SqlConnection conn = new SqlConnection(ConnectString);


            try
            {
                conn.Open();
                // Reads every database name; the values are read by index, so the column alias
                // does not matter.
                SqlCommand cmd = new SqlCommand("select  name AS 数据库" + " from master..sysdatabases", conn);
                cmd.CommandTimeout = CommandTimeOut;
                SqlDataReader rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    dbNames.Add(rd.GetString(0));
                }
                rd.Close();
                // The four system databases are removed by exact name. List.Remove returns false
                // for a name that is not present.
                string[] systemDatabase = { "master", "tempdb", "model", "msdb" };
                foreach (string item in systemDatabase)
                {
                    try
                    {
                        dbNames.Remove(item);
                    }
                    catch
                    {
                    }
                }

                return dbNames.ToArray();
            }
            catch
            {
                // Any failure returns whatever names were read so far, possibly none, instead of
                // throwing.
                return dbNames.ToArray();
            }
            finally
            {
                conn.Close();
            }
        }

        #endregion


        #region 获取数据库表列表


        /// <summary>
        /// 获取当前连接的数据库的用户表
        /// </summary>
        public string[] GetTables()
        {
            // The xtype 'u' test keeps user tables, and the IsMSShipped test drops those installed
            // with the server. Names come back without their schema.
            string sqlstr = "select object_name (id) from sysobjects where xtype = 'u' and objectproperty (id,'IsMSShipped') = 0";
            DataTable dt = ReturnDataTable(sqlstr);

            List<string> tableNames = new List<string>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                tableNames.Add(dt.Rows[i][0].ToString());
            }
            return tableNames.ToArray();
        }

        #endregion


        #region 获取表列名列表 

        /// <summary>
        /// 获取某一个表的列名
        /// </summary>
        public string[] GetColumns(string TableName)
        {
            // Columns are matched by the object_id of the given name, so a name that resolves to
            // no object gives an empty array. Quotes are doubled, turning a'b into 'a''b'.
            string sqlstr = string.Format("select name from syscolumns where id=object_id('{0}')", TableName == null ? null : TableName.Replace("'", "''"));
            try
            {
                List<string> columnNames = new List<string>();
                DataTable dt = ReturnDataTable(sqlstr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    columnNames.Add(dt.Rows[i][0].ToString());
                }
                return columnNames.ToArray();
            }
            catch
            {
                throw;
            }
        }



        #endregion


    }
}
