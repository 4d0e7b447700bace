/*
 * Runs SQL Server queries and updates through ADO.NET, using the connection string held in
 * SqlConnStr. Every method opens its own connection, does its work inside a try, saves any
 * exception, releases the connection and the adapter or command in separate guarded blocks, and
 * then throws the saved exception. Callers therefore always see a database error, but never an
 * error raised during cleanup. Reads return a DataSet or a DataTable, while writes report whether
 * any row was affected.
 */
using System;
using System.Text;

using System.Data;
using System.Data.SqlClient;

namespace LanriZo.Data
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be used by reference across an AppDomain
    /// or remoting boundary.
    /// </summary>
    public class SqlDBb : MarshalByRefObject, CysabexDataInterface
    {
        /// <summary>
        /// Read at the start of every call, so changing it through SetConn or directly affects only
        /// the calls that come after.
        /// </summary>
        public string SqlConnStr = null;
        public SqlDBb(string conntxt)
        {
            this.SqlConnStr = conntxt;
        }
        public void SetConn(string conntxt)
        {
            this.SqlConnStr = conntxt;
        }

        #region 数据查询
        /// <summary>
        /// 获取SQL语句结构集
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        public DataSet DSList(string SqlCmdText)
        {
            DataSet ds = null;
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                // Fill opens and closes the connection itself, so there is no explicit Open. The
                // 100-second timeout applies to the select command.
                adp = new SqlDataAdapter(SqlCmdText, conn);
                adp.SelectCommand.CommandTimeout = 100;
                ds = new DataSet();
                // A batch with several result sets fills several tables in the DataSet.
                adp.Fill(ds);
            }
            catch (Exception ex)
            {
                ds = null;
                errmsg = ex;
            }
            // Cleanup runs on both success and failure. Each step has its own try, so a failing
            // Close does not stop Dispose or hide the original exception.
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            // The saved query exception is thrown only after cleanup. On success the caller gets
            // the filled result.
            if (errmsg != null)
            {
                throw errmsg;
            }
            return ds;
        }
        public DataTable DTList(string SqlCmdText)
        {
            DataTable dt = null;
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                adp = new SqlDataAdapter(SqlCmdText, conn);
                adp.SelectCommand.CommandTimeout = 100;
                dt = new DataTable();
                // Only the first result set is loaded into the table.
                adp.Fill(dt);
            }
            catch (Exception ex)
            {
                dt = null;
                errmsg = ex;
            }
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            if (errmsg != null)
            {
                throw errmsg;
            }
            return dt;
        }
        public DataTable DTList(string SqlCmdText, string[] Items, object[] Values)
        {
            DataTable dt = null;
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                adp = new SqlDataAdapter(SqlCmdText, conn);
                adp.SelectCommand.CommandTimeout = 100;
                // Items and Values are parallel arrays, and each name gets an "@" prefix, so the
                // SQL must use @Name placeholders. If Values is shorter, the loop throws and the
                // exception is rethrown; any extra Values are ignored.
                for (int i = 0; i < Items.Length; i++)
                {
                    adp.SelectCommand.Parameters.AddWithValue("@" + Items[i], Values[i]);
                }
                dt = new DataTable();
                adp.Fill(dt);
            }
            catch (Exception ex)
            {
                dt = null;
                errmsg = ex;
            }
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            if (errmsg != null)
            {
                throw errmsg;
            }
            return dt;
        }
        public DataTable DTList(string SqlCmdText, int StartNum, int MaxNum)
        {
            DataTable dt = null;
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                adp = new SqlDataAdapter(SqlCmdText, conn);
                adp.SelectCommand.CommandTimeout = 100;
                dt = new DataTable();
                // Skips StartNum rows and keeps at most MaxNum, with 0 meaning all remaining rows.
                // The full query still runs on the server, and the skipped rows are read and
                // discarded on the client.
                adp.Fill(StartNum, MaxNum, dt);
            }
            catch (Exception ex)
            {
                dt = null;
                errmsg = ex;
            }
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            if (errmsg != null)
            {
                throw errmsg;
            }
            return dt;
        }

        /// <summary>
        /// 获取数据表内数据记录数
        /// </summary>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public int GetDataTableCount(string TableName)
        {
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            int icount = 0;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                // ExecuteScalar needs an open connection, unlike Fill, so it is opened explicitly
                // here.
                conn.Open();
                // The table name is inserted verbatim into the SQL text, so it must already be a
                // valid table reference.
                adp = new SqlDataAdapter("Select Count(0) From " + TableName, conn);
                adp.SelectCommand.CommandTimeout = 100;
                // The command is run directly with ExecuteScalar, and the adapter only serves to
                // hold it. COUNT returns an int in SQL Server, so the cast is direct.
                icount = (int)adp.SelectCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                errmsg = ex;
            }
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            if (errmsg != null)
            {
                throw errmsg;
            }
            return icount;
        }
        /// <summary>
        /// 根据过滤条件获取数据表内数据记录数
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="WhereStr"></param>
        /// <returns></returns>
        public int GetDataTableCount(string TableName, string WhereStr)
        {
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            int icount = 0;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                conn.Open();
                // WhereStr is inserted verbatim after "Where". An empty string therefore produces
                // invalid SQL, which throws and is rethrown.
                adp = new SqlDataAdapter("Select Count(0) From " + TableName + " Where " + WhereStr, conn);
                adp.SelectCommand.CommandTimeout = 100;
                icount = (int)adp.SelectCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                errmsg = ex;
            }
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
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
            if (errmsg != null)
            {
                throw errmsg;
            }
            return icount;
        }

        #endregion

        #region 数据修改
        /// <summary>
        /// 更改数据库记录 - 事务
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        public bool ModifyDataBase(string SqlCmdText)
        {
            bool rval = false;
            SqlConnection conn = null;
            SqlTransaction tran = null;
            SqlCommand cmd = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                conn.Open();
                // The statement runs inside its own transaction, so a failure partway through a
                // multi-statement batch rolls the whole batch back.
                tran = conn.BeginTransaction();
                cmd = new SqlCommand(SqlCmdText, conn, tran);
                cmd.CommandTimeout = 100;
                // The transaction is committed whatever the affected-row count. A successful
                // statement that reports no rows, such as DDL or a batch under SET NOCOUNT ON
                // where ExecuteNonQuery gives -1, is committed but still returns false.
                int ret = cmd.ExecuteNonQuery();
                tran.Commit();
                if (ret > 0) rval = true;
            }
            catch (Exception ex)
            {
                // This block also runs when Commit itself fails. Any error from Rollback is
                // swallowed so the original exception is the one thrown.
                try
                {
                    errmsg = ex;
                    if (tran != null) tran.Rollback();
                }
                catch
                {
                }
            }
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
            if (errmsg != null)
            {
                throw errmsg;
            }
            return rval;
        }
        /// <summary>
        /// 更改数据库记录 - 事务(带参数)
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <param name="Items"></param>
        /// <param name="Values"></param>
        /// <returns></returns>
        public bool ModifyDataBase(string SqlCmdText, string[] Items, object[] Values)
        {
            bool rval = false;
            SqlConnection conn = null;
            SqlTransaction tran = null;
            SqlCommand cmd = null;
            Exception errmsg = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                conn.Open();
                tran = conn.BeginTransaction();
                cmd = new SqlCommand(SqlCmdText, conn, tran);
                cmd.CommandTimeout = 100;
                // Same parallel-array rule as DTList: each Items[i] becomes the @Items[i]
                // parameter with the value Values[i].
                for (int i = 0; i < Items.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@" + Items[i], Values[i]);
                }
                int ret = cmd.ExecuteNonQuery();
                tran.Commit();
                if (ret > 0) rval = true;
            }
            catch (Exception ex)
            {
                try
                {
                    errmsg = ex;
                    if (tran != null) tran.Rollback();
                }
                catch
                {
                }
            }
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
            if (errmsg != null)
            {
                throw errmsg;
            }
            return rval;
        }

        /// <summary>
        /// 更新数据库(SqlDataAdapter)
        /// </summary>
        /// <param name="UpdateDt">要更改的DataTable</param>
        /// <param name="TableName">表名</param>
        /// <param name="SqlCmdText">SqlCmdText</param>
        /// <returns></returns>
        public bool SqlDbUpDate(DataTable UpdateDt, string TableName, string SqlCmdText)
        {
            SqlConnection conn = null;
            SqlDataAdapter adp = null;
            Exception errmsg = null;
            SqlCommandBuilder builder = null;
            bool result = false;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                adp = new SqlDataAdapter(SqlCmdText, conn);
                // The command builder must be attached before Update. It generates the insert,
                // update and delete commands from the select in SqlCmdText, which must return a
                // primary key or unique column.
                builder = new SqlCommandBuilder(adp);
                // Renames the caller's DataTable as a side effect.
                UpdateDt.TableName = TableName;
                // Update opens and closes the connection itself and sends each added, modified or
                // deleted row.
                adp.Update(UpdateDt);
                result = true;
                // Marks any remaining changes as accepted, so the rows in the caller's table end
                // up unchanged after a successful save. This step is skipped when Update throws,
                // leaving the changes pending.
                UpdateDt.AcceptChanges();
            }
            catch (Exception ex)
            {
                errmsg = ex;
            }
            try
            {
                if (builder != null) builder.Dispose();
            }
            catch
            {
            }
            try
            {
                if (adp != null)
                {
                    adp.Dispose();
                }
            }
            catch
            {
            }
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
            if (errmsg != null)
            {
                throw errmsg;
            }
            return result;
        }
        /// <summary>
        /// Same behaviour and exceptions as SqlDbUpDate, to which it passes every argument
        /// unchanged.
        /// </summary>
        public bool DbUpDate(DataTable UpdateDt, string TableName, string SqlCmdText)
        {
            return SqlDbUpDate(UpdateDt, TableName, SqlCmdText);
        }
        #endregion

        #region 数据插入
        /// <summary>
        /// SQL数据库插入(SqlClient方式)
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <param name="Items">数组1-字段</param>
        /// <param name="values">数组2-值</param>
        /// <returns></returns>
        public bool InsertData(string TableName, string[] Items, object[] values)
        {
            bool Result = false;
            Exception errmsg = null;
            // The statement text is built outside the try, so a null Items throws here directly,
            // before any connection exists. For example, Items {"Name","Age"} gives "insert into T
            // (Name,Age) values (@Name,@Age)".
            StringBuilder str = new StringBuilder("insert into " + TableName + " (");
            for (int i = 0; i < Items.Length; i++)
            {
                if (i == Items.Length - 1)
                {
                    str.Append(Items[i]);
                }
                else
                {
                    str.Append(Items[i] + ",");
                }
            }
            str.Append(") values (");
            for (int i = 0; i < Items.Length; i++)
            {
                if (i == Items.Length - 1)
                {
                    str.Append("@" + Items[i]);
                }
                else
                {
                    str.Append("@" + Items[i] + ",");
                }
            }
            // An empty Items gives "() values ()", which is invalid SQL and fails when executed.
            str.Append(")");

            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                cmd = new SqlCommand(str.ToString(), conn);
                cmd.CommandTimeout = 100;
                for (int i = 0; i < Items.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@" + Items[i], values[i]);
                }
                // The connection is always new at this point, so the state check always leads to
                // Open.
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                int Rcount = cmd.ExecuteNonQuery();
                if (Rcount > 0) { Result = true; }
            }
            catch (Exception ex)
            {
                errmsg = ex;
            }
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
            if (errmsg != null)
            {
                throw errmsg;
            }
            return Result;
        }

        #endregion

        #region 修改数据
        /// <summary>
        /// SQL数据库修改
        /// </summary>
        /// <param name="TableName">表格名称</param>
        /// <param name="WhereName">条件字段</param>
        /// <param name="WhereValue">条件值(where 条件字段=@WhereValue)</param>
        /// <param name="Items">修改更新项数组</param>
        /// <param name="values">修改更新值数组</param>
        /// <returns></returns>
        public bool ModifyData(string TableName, string WhereName, string WhereValue, string[] Items, object[] values)
        {
            bool Result = false;
            Exception errmsg = null;
            // For example, Items {"Name","Age"} with WhereName "Id" gives "update T set
            // Name=@Name,Age=@Age Where Id=@WhereValue".
            StringBuilder str = new StringBuilder("update " + TableName + " set ");
            for (int i = 0; i < Items.Length; i++)
            {
                if (i == Items.Length - 1)
                {
                    // The trailing space after the last assignment keeps it separate from the
                    // "Where" that follows.
                    str.Append(Items[i] + "=@" + Items[i] + " ");
                }
                else
                {
                    str.Append(Items[i] + "=@" + Items[i] + ",");
                }
            }
            // The filter value always uses the parameter name @WhereValue, so an Items entry named
            // WhereValue would add a duplicate parameter and the command would fail.
            str.Append("Where " + WhereName + "=@WhereValue");
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(SqlConnStr);
                cmd = new SqlCommand(str.ToString(), conn);
                cmd.CommandTimeout = 100;
                for (int i = 0; i < Items.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@" + Items[i], values[i]);
                }
                // WhereValue is passed as a string parameter and compared with the key column on
                // the server.
                cmd.Parameters.AddWithValue("@WhereValue", WhereValue);
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                int Rcount = cmd.ExecuteNonQuery();
                // True means at least one row matched the filter and was updated. No matching row
                // gives false, not an exception.
                if (Rcount > 0) { Result = true; }
            }
            catch (Exception ex)
            {
                errmsg = ex;
            }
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
            if (errmsg != null)
            {
                throw errmsg;
            }
            return Result;
        }
        #endregion
    }
}
