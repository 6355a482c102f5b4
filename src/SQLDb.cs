/*
 * Manages one SQL Server connection and runs plain-text SQL against it. The Connect overloads open
 * the public conn field, either from the stored connection string or from one built out of server,
 * login and database values. Every command method runs on that shared connection, so Connect must
 * come first. The data-set and data-view methods can also work before Connect, by building a
 * connection from ConnStr.
 */
using System.Data;
using System.Data.SqlClient;

namespace SQLAccess
{
    public class SQLDb
    {
        private string ConnStr;
        private string user;
        private string password;
        /// <summary>
        /// Stays null until Connect runs. Close does not reset it to null, so afterwards it still
        /// refers to the closed connection.
        /// </summary>
        public SqlConnection conn = null;
        public string ConnString
        {
            set { ConnStr = value; }
            get { return ConnStr; }
        }
        public string User
        {
            set { user = value; }
            get { return user; }
        }
        public string Password
        {
            set { password = value; }
        }
        //Constructor 1
        public SQLDb()
        {
            ConnStr = null;
        }
        //Constructor 2
        public SQLDb(string ConnStr)
        {
            this.ConnStr = ConnStr;
        }
        //方法 連線
        public void Connect()
        {
            // Closes any earlier connection before the field is given a new object, so that
            // connection is not left open.
            Close();
            conn = new SqlConnection();
            conn.ConnectionString = ConnStr;
            conn.Open();
        }
        //方法 連線
        public void Connect(string Datasource, string user, string password, string database)
        {
            // Null arguments are turned into empty strings. The built string replaces ConnStr, so
            // a later parameterless Connect, or the adapter fallback, reuses these values.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = Datasource ?? "";
            builder.UserID = user ?? "";
            builder.Password = password ?? "";
            builder.InitialCatalog = database ?? "";
            ConnStr = builder.ConnectionString;
            Close();
            conn = new SqlConnection();
            conn.ConnectionString = ConnStr;
            conn.Open();
        }
        //方法 取得連線Conn
        public SqlConnection GetConnection()
        {
            return conn;
        }
        //方法 執行命令 For INSERT,UPDATE,DELETE Statement
        public int ExecCommand(string sql)
        {
            // Needs an open conn. Returns the rows affected from ExecuteNonQuery, which is -1 for
            // statements such as DDL.
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = sql;
            myCommand.CommandType = CommandType.Text;
            myCommand.Connection = conn;
            return myCommand.ExecuteNonQuery();
        }
        public int ExecCommand(string sql, SqlTransaction trans)
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = sql;
            myCommand.CommandType = CommandType.Text;
            myCommand.Connection = conn;
            // The transaction must belong to conn, or ExecuteNonQuery throws.
            myCommand.Transaction = trans ;
            return myCommand.ExecuteNonQuery();
        }
        //Transaction的作用範圍只有一個Statement
        public int ExecCmdWithTransaction(string sql)
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = sql;
            myCommand.CommandType = CommandType.Text;
            myCommand.Connection = conn;
            using SqlTransaction trans = conn.BeginTransaction();
            myCommand.Transaction = trans ;
            int i = myCommand.ExecuteNonQuery();
            trans.Commit();
            return i;
        }
        //方法 執行命令 For SELECT Statement
        public SqlDataReader ExecQuery(string sql)
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = sql;
            myCommand.CommandType = CommandType.Text;
            myCommand.Connection = conn;
            // The caller owns the reader, and conn stays busy for other commands until the reader
            // is closed.
            return myCommand.ExecuteReader();
        }
        //方法 執行命令 For SELECT Statement
        public DataSet GetDataSet(string sql)
        {
            // When conn is null, the adapter gets a new connection from ConnStr. Fill opens a
            // closed connection and closes it again afterwards.
            SqlDataAdapter myCommand = new SqlDataAdapter(sql, conn ?? new SqlConnection(ConnStr));
            DataSet ds = new DataSet();
            myCommand.Fill(ds);
            return ds;
        }
        //方法 執行命令 For SELECT Statement
        public DataSet GetDataSet(string sql, string name)
        {
            SqlDataAdapter myCommand = new SqlDataAdapter(sql, conn ?? new SqlConnection(ConnStr));
            DataSet ds = new DataSet();
            // The filled table is named name rather than the default name.
            myCommand.Fill(ds, name);
            return ds;
        }
        //方法 執行命令 For SELECT Statement
        public DataView GetDataView(string sql)
        {
            SqlDataAdapter myCommand = new SqlDataAdapter(sql, conn ?? new SqlConnection(ConnStr));
            DataSet ds = new DataSet();
            myCommand.Fill(ds);
            // Returns a view over only the first result table; any later result sets are filled
            // but ignored.
            return ds.Tables[0].DefaultView;
        }
        //方法//釋放物件
        public void Close()
        {
	        if(conn != null)
                conn.Close();
        }
    }
}
