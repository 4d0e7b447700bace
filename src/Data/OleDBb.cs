/*
 * Runs SQL against an OLE DB data source, opening a new connection from SqlConnStr on every call
 * and closing it before returning, so no connection or transaction lasts past a method. Reads fill
 * a DataSet or DataTable through an adapter, counts use ExecuteScalar, writes run ExecuteNonQuery,
 * and DataTable changes are saved through a command builder. Each method stores the first
 * exception it hits and releases its connection, adapter or command in a finally block whose own
 * errors are swallowed. It then rethrows the stored exception, so callers get either a result or
 * the original failure. SqlConnStr must be set by the constructor or SetConn before any call.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;

namespace LanriZo.Data
{
    /// <summary>
    /// Oledb数据库操作类，此版本实现了简单的事物处理
    /// </summary>
    public class OleDBb : MarshalByRefObject, CysabexDataInterface
    {
        #region 属性
        /// <summary>
        /// 数据库连接串
        /// </summary>
        public string SqlConnStr;
        #endregion
        #region 构造函数
        /// <param name="conntxt">数据库连接串</param>
        public OleDBb(string conntxt)
        {
            // The string is not checked here; a bad one shows up as an exception from the first
            // query.
            SqlConnStr = conntxt;
        }
        #endregion
        #region 设置连接串
        /// <summary>
        /// 设置连接串
        /// </summary>
        public void SetConn(string conntxt)
        {
            // Later calls use the new string at once, because nothing is cached and each method
            // builds its own connection.
            SqlConnStr = conntxt;
        }
        #endregion
        #region 得到DataSet结果集
        /// <summary>
        /// 得到DataSet结果集
        /// </summary>
        /// <param name="SqlCmdText">SQL语句</param>
        public DataSet DSList(string SqlCmdText)
        {
            // Locals start as null so the finally block can tell which objects were created before
            // a failure.
            DataSet ds = null;
            OleDbConnection SqlConn = null;
            OleDbDataAdapter sda = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                sda = new OleDbDataAdapter(SqlCmdText,SqlConn);
                ds = new DataSet();
                // Fill opens the closed connection itself and closes it again, so no Open call is
                // needed. A batch that returns several result sets gives one table per set.
                sda.Fill(ds);
            }
            catch(Exception e)
            {
                ds = null;
                // The exception is held rather than rethrown here so the cleanup below runs first.
                // ds is reset, but that null is never returned, because er is thrown below.
                er = e;
            }
            finally
            {
                // Each release step is wrapped on its own, so an error while closing the
                // connection does not stop the adapter from being disposed, and neither step can
                // replace the query's exception.
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (sda != null)
                    {
                        sda.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                // Rethrows the exception object caught above. Reaching the return means the fill
                // succeeded and ds is not null.
                throw er;
            }
            return ds;
        }
        #endregion
        #region 得到DataTable结果集
        /// <summary>
        /// 得到DataTable结果集
        /// </summary>
        /// <param name="SqlCmdText">SQL语句</param>
        public DataTable DTList(string SqlCmdText)
        {
            DataTable dt = null;
            OleDbConnection SqlConn = null;
            OleDbDataAdapter sda = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                sda = new OleDbDataAdapter(SqlCmdText,SqlConn);
                dt = new DataTable();
                // Same flow as DSList, but fills a single table; when the SQL returns several
                // result sets, only the first goes into dt.
                sda.Fill(dt);
            }
            catch(Exception e)
            {
                dt = null;
                er = e;
            }
            finally
            {
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (sda != null)
                    {
                        sda.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                // Thrown only after the connection and adapter have been released.
                throw er;
            }
            return dt;
        }
        #endregion
        #region 得到DataTable结果集
        /// <summary>
        /// 得到DataTable结果集
        /// </summary>
        /// <param name="SqlCmdText">带参数的SQL语句</param>
        /// <param name="Items">参数集合</param>
        /// <param name="Values">参数的值</param>
        public DataTable DTList(string SqlCmdText,string[] Items,object[] Values)
        {
            DataTable dt = null;
            OleDbConnection SqlConn = null;
            OleDbDataAdapter sda = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                sda = new OleDbDataAdapter(SqlCmdText,SqlConn);
                // Items and Values are paired by index, so Values needs at least as many entries
                // as Items. A shorter array throws IndexOutOfRangeException, which is caught and
                // rethrown after cleanup.
                for (int i=0; i<Items.Length; i++) 
                {
                    // The OLE DB provider binds parameters by position, not by the "@" name built
                    // here. Items must therefore list names in the same order as their
                    // placeholders in SqlCmdText: Items {"Id","Name"} with Values {5,"a"} binds 5
                    // to the first placeholder and "a" to the second.
                    sda.SelectCommand.Parameters.AddWithValue("@" + Items[i],Values[i]); 
                }
                dt = new DataTable();
                sda.Fill(dt);
            }
            catch(Exception e)
            {
                dt = null;
                er = e;
            }
            finally
            {
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (sda != null)
                    {
                        sda.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
            return dt;
        }
        #endregion
        #region 得到DataTable结果集
        /// <summary>
        /// 得到DataTable结果集
        /// </summary>
        /// <param name="SqlCmdText">SQL语句</param>
        /// <param name="StartNum">开始行号</param>
        /// <param name="MaxNum">每次结果行数</param>
        public DataTable DTList(string SqlCmdText,int StartNum,int MaxNum)
        {
            DataTable dt = null;
            OleDbConnection SqlConn = null;
            OleDbDataAdapter sda = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                sda = new OleDbDataAdapter(SqlCmdText,SqlConn);
                dt = new DataTable();
                // Paging happens on the client. The adapter reads and skips the first StartNum
                // records of the full result, then adds at most MaxNum rows: StartNum 20 and
                // MaxNum 10 give the 21st through 30th records, or fewer if the result is shorter.
                sda.Fill(StartNum, MaxNum, dt);
            }
            catch(Exception e)
            {
                dt = null;
                er = e;
            }
            finally
            {
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (sda != null)
                    {
                        sda.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
            return dt;
        }
        #endregion
        #region 得到结果集行数
        /// <summary>
        /// 得到结果集行数
        /// </summary>
        /// <param name="TableName">表名</param>
        public int GetDataTableCount(string TableName)
        {
            OleDbConnection conn = null;
            OleDbDataAdapter dsa = null;
            Exception er = null;
            // Stays 0 only on the failure path, which rethrows, so a returned 0 means the count
            // really was zero.
            int result = 0;

            try
            {
                conn = new OleDbConnection(this.SqlConnStr);
                // ExecuteScalar, unlike Fill, needs an open connection, so it is opened before the
                // command runs.
                conn.Open();
                // The adapter is used only for its SelectCommand; TableName "Orders" gives "Select
                // Count(*) From Orders".
                dsa = new OleDbDataAdapter("Select Count(*) From " + TableName,conn);
                // The unboxing cast works only when the provider returns Count(*) as Int32. Any
                // other type throws InvalidCastException, which is rethrown below.
                result = (int)dsa.SelectCommand.ExecuteScalar();
            }
            catch(Exception e)
            {
                er = e;
            }
            finally
            {
                try
                {
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (dsa != null)
                    {
                        dsa.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }

            return result;

        }
        #endregion
        #region 得到结果集行数
        /// <summary>
        /// 得到结果集行数
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <param name="WhereStr">条件</param>
        public int GetDataTableCount(string TableName,string WhereStr)
        {
            OleDbConnection conn = null;
            OleDbDataAdapter dsa = null;
            Exception er = null;
            int result = 0;

            try
            {
                conn = new OleDbConnection(this.SqlConnStr);
                conn.Open();
                // WhereStr goes in as written after " Where "; "Orders" and "Qty>5" give "Select
                // Count(*) From Orders Where Qty>5".
                dsa = new OleDbDataAdapter("Select Count(*) From " + TableName + " Where "+WhereStr,conn);
                // Same Int32 unboxing as the single-argument overload.
                result = (int)dsa.SelectCommand.ExecuteScalar();
            }
            catch(Exception e)
            {
                er = e;
            }
            finally
            {
                try
                {
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (dsa != null)
                    {
                        dsa.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }

            return result;

        }
        #endregion
        #region 操作数据库
        /// <summary>
        /// 操作数据
        /// </summary>
        /// <param name="SqlCmdText">SQL命令</param>
        /// <returns>是否修改成功</returns>
        public bool ModifyDataBase(string SqlCmdText)
        {
            bool icheck = false;
            OleDbConnection SqlConn = null;
            OleDbTransaction transaction = null;
            OleDbCommand SqlCmd = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                SqlConn.Open();
                // The statement runs inside this transaction, so a failure while executing it is
                // rolled back in the catch block.
                transaction = SqlConn.BeginTransaction();
                // The command must carry the transaction, because OLE DB refuses to run a command
                // on a connection with a pending local transaction unless the command is enlisted
                // in it.
                SqlCmd = new OleDbCommand(SqlCmdText,SqlConn,transaction);
                int iy = SqlCmd.ExecuteNonQuery();
                transaction.Commit();
                // True only when at least one row was affected. A statement touching zero rows is
                // still committed but returns false.
                if (iy > 0)
                {
                    icheck = true;
                }
            }
            catch(Exception e)
            {
                er = e;
                // transaction is null when opening the connection or BeginTransaction failed, so
                // there is nothing to roll back.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (SqlCmd != null)
                    {
                        SqlCmd.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                // Thrown after the connection and command have been released.
                throw er;
            }

            return icheck;
        }
        #endregion
        #region 操作数据库
        /// <summary>
        /// 操作数据
        /// </summary>
        /// <param name="SqlCmdText">带参数的SQL语句</param>
        /// <param name="Items">参数的集合</param>
        /// <param name="Values">参数的值</param>
        /// <returns>是否修改成功</returns>
        public bool ModifyDataBase(string SqlCmdText,string[] Items,object[] Values)
        {
            bool icheck = false;
            OleDbConnection SqlConn = null;
            OleDbTransaction transaction = null;
            OleDbCommand SqlCmd = null;
            Exception er = null;
            try
            {
                SqlConn = new OleDbConnection(this.SqlConnStr);
                SqlConn.Open();
                transaction = SqlConn.BeginTransaction();
                SqlCmd = new OleDbCommand(SqlCmdText,SqlConn,transaction);
                // As in DTList, names are added in Items order and bound by position, and Values
                // is paired with Items by index.
                for (int i=0; i<Items.Length; i++) 
                {
                    SqlCmd.Parameters.AddWithValue("@" + Items[i],Values[i]); 
                }
                int iy = SqlCmd.ExecuteNonQuery();
                transaction.Commit();
                // True only when at least one row was affected; zero affected rows still commit
                // and return false.
                if (iy > 0)
                {
                    icheck = true;
                }
            }
            catch(Exception e)
            {
                er = e;
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                try
                {
                    if (SqlConn != null)
                    {
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (SqlCmd != null)
                    {
                        SqlCmd.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
          
            return icheck;
        }
        #endregion
        #region Oledb数据改动提交
        /// <summary>
        /// Oledb数据改动提交
        /// </summary>
        /// <param name="UpdateDt">需要改动的DataTable对象</param>
        /// <param name="TableName">需要改动的表名</param>
        /// <param name="SqlCmdText">查询SQL</param>
        /// <returns>改动是否成功</returns>
        public bool OleDbUpDate(DataTable UpdateDt,string TableName,string SqlCmdText)
        {
            OleDbConnection Conn = null;
            OleDbDataAdapter sda = null;
            Exception er = null;
            OleDbCommandBuilder OleCb = null;
            bool Isvalue = false;
            try
            {
                Conn = new OleDbConnection(this.SqlConnStr);
                sda = new OleDbDataAdapter(SqlCmdText,Conn);
                // The command builder attaches to sda and derives INSERT, UPDATE and DELETE
                // statements from the schema of SqlCmdText's SELECT. That SELECT must read one
                // table and return a key or unique column for updates and deletes to be generated.
                OleCb = new OleDbCommandBuilder(sda);
                UpdateDt.TableName = TableName;
                // Update sends one statement per added, modified or deleted row in UpdateDt
                // through the generated commands, opening and closing the connection itself.
                sda.Update(UpdateDt);
                // Set as soon as Update returns. A failure throws below instead, so the method
                // returns true or throws.
                Isvalue = true;
                // Marks every row Unchanged and removes deleted rows, so calling again with the
                // same table sends nothing.
                UpdateDt.AcceptChanges();
            }
            catch(Exception e)
            {
                er = e;
            }
            finally
            {
                // Builder and adapter are disposed before the connection they refer to.
                try
                {
                    if (OleCb != null)
                    {
                        OleCb.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (sda != null)
                    {
                        sda.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (Conn != null)
                    {
                        Conn.Close();
                        Conn.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
            return Isvalue;
        }
        #endregion
        #region Db数据改动提交
        /// <summary>
        /// Oledb数据改动提交
        /// </summary>
        /// <param name="UpdateDt">需要改动的DataTable对象</param>
        /// <param name="TableName">需要改动的表名</param>
        /// <param name="SqlCmdText">查询SQL</param>
        /// <returns>改动是否成功</returns>
        public bool DbUpDate(DataTable UpdateDt,string TableName,string SqlCmdText)
        {
           // Forwards unchanged, so callers using the general name take the OLE DB update path.
           return OleDbUpDate(UpdateDt,TableName,SqlCmdText);
        }
        #endregion
        #region 插入数据
        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <param name="Items">字段集</param>
        /// <param name="values">字段值</param>
        public bool InsertData(string TableName, string[] Items,object[] values)
        {
            bool result = false;
            Exception er = null;
            // Builds the column list and matching "@" placeholders from Items: TableName "Users"
            // with Items {"Name","Age"} gives "insert into Users (Name,Age) values (@Name,@Age)".
            System.Text.StringBuilder strSql = new System.Text.StringBuilder("insert into " + TableName + " (");

            for (int i=0; i<Items.Length; i++) 
            {
                // The last name gets no trailing comma, which closes the list cleanly.
                if (i == Items.Length - 1)
                {
                    strSql.Append(Items[i]);
                }
                else
                {
                    strSql.Append(Items[i] + ",");
                }
            }
            strSql.Append(") values (");
            for (int i=0; i<Items.Length; i++) 
            {
                if (i == Items.Length - 1)
                {
                    strSql.Append("@" + Items[i]);
                }
                else
                {
                    strSql.Append("@" + Items[i] + ",");
                }
            }
            strSql.Append(")");

            
            OleDbConnection conn = null;
            OleDbCommand cmd  = null;
            try
            {
                conn = new OleDbConnection(SqlConnStr);
                cmd = new OleDbCommand(strSql.ToString(),conn);
                for (int i=0; i<Items.Length; i++) 
                {
                    // Parameters are added in Items order, the same order as the placeholders.
                    // This matters because OLE DB binds by position. values is paired with Items
                    // by index.
                    cmd.Parameters.AddWithValue("@" + Items[i],values[i]); 
                }
                // A newly built connection is closed, so this opens it before ExecuteNonQuery,
                // which needs an open connection.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                // No transaction is used here, unlike ModifyDataBase. result becomes true when at
                // least one row was inserted.
                int count = cmd.ExecuteNonQuery();
                if (count > 0)
                {
                    result = true;
                }
            }
            catch(Exception e)
            {
                er = e;
            }
            finally
            {
                try
                {
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
            return result;
        }
        #endregion
        #region 修改数据
        /// <summary>
        /// 修改数据
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <param name="WhereName">条件字段名</param>
        /// <param name="WhereValue">条件字段值</param>
        /// <param name="Items">字段集</param>
        /// <param name="values">字段值</param>
        public bool ModifyData(string TableName,string WhereName,string WhereValue, string[] Items,object[] values)
        {
            bool result = false;
            Exception er = null;
            System.Text.StringBuilder strSql = new System.Text.StringBuilder("update " + TableName + " set ");

            // TableName "Users", Items {"Name","Age"} and WhereName "Id" build "update Users set
            // Name=@Name,Age=@Age Where Id=@WhereValue". The last item's trailing space separates
            // it from "Where".
            for (int i=0; i<Items.Length; i++) 
            {
                if (i == Items.Length - 1)
                {
                    strSql.Append(Items[i] + "=@" + Items[i] +" ");
                }
                else
                {
                    strSql.Append(Items[i] + "=@" + Items[i] + ",");
                }
            }

            // Only one equality condition is built. WhereName is inserted as written, and its
            // value is supplied as a parameter.
            strSql.Append("Where " + WhereName + "=@WhereValue");

            OleDbConnection conn = null;
            OleDbCommand cmd  = null;
            try
            {
                conn = new OleDbConnection(SqlConnStr);
                cmd = new OleDbCommand(strSql.ToString(),conn);
                for (int i=0; i<Items.Length; i++) 
                {
                    cmd.Parameters.AddWithValue("@" + Items[i],values[i]); 
                }
                // Added after all Items parameters because its placeholder is last in the
                // statement and binding is positional. WhereValue is passed as a string parameter.
                cmd.Parameters.AddWithValue("@WhereValue", WhereValue);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                int count = cmd.ExecuteNonQuery();
                // True when at least one row matched the condition and was updated.
                if (count > 0)
                {
                    result = true;
                }
            }
            catch(Exception e)
            {
                er = e;
            }
            finally
            {
                try
                {
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
                catch
                {
                }
            }
            if (er != null)
            {
                throw er;
            }
            return result;
        }
        #endregion
    }
}
