/*
 * Wraps one OleDbConnection for running queries and writing rows. DataSet or DataTable results
 * come from adapter Fill. Rows are inserted, updated or deleted with SQL text built from column
 * captions. A DataTable can also be saved through a command builder. The connection is set by a
 * constructor or SetConn and is shared by every call. Single-row methods open and close it around
 * their own command and map database errors to "0", "1" or "2" result strings. Cmd is replaced on
 * each call, so it only holds the adapter of the latest operation.
 */
using System;
using System.Data.OleDb;
using System.Data;

namespace LanriZo
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be used by reference across application
    /// domain boundaries.
    /// </summary>
    public class OleDBb:MarshalByRefObject
    {
        /// <summary>
        /// Starts as an empty connection; constructors and SetConn replace it or give it a
        /// connection string before any query runs.
        /// </summary>
        public OleDbConnection Conn = new OleDbConnection();
        public OleDbDataAdapter Cmd;  
        DataTable Dt;
        DataSet Ds;

        public OleDBb()
        {
        }
        /// <summary>
        /// 实例化OleDb 并组合连接
        /// </summary>
        /// <param name="conntxt"></param>
        public OleDBb(string conntxt)
        {
            try
            {
                 // The default connection made by the field initializer is closed and disposed
                 // before being replaced.
                 Conn.Close();
                 Conn.Dispose();
                 Conn = new OleDbConnection(conntxt);
            }
            catch(Exception ex)
            {
                 throw ex;
            }
        }
        public OleDBb(string FilePath,bool ReadOnly)
        {
            try
            {
                Conn.Close();
                Conn.Dispose();
                using (System.IO.StreamReader so = new System.IO.StreamReader(FilePath))
                {
                    // Only the first line of the file is used, trimmed, as the connection string;
                    // an empty file would make ReadLine return null and Trim throw.
                    string TxT = so.ReadLine().Trim();
                    Conn = new OleDbConnection(TxT);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 实例化OleDb 并组合连接
        /// </summary>
        /// <param name="conntxt"></param>
        public void SetConn(string conntxt)
        {
            try
            {
                // The connection is closed first because an OleDbConnection's ConnectionString can
                // only be changed while it is closed.
                Conn.Close();
                Conn.ConnectionString = conntxt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// 返回数据集
        /// </summary>
        /// <param name="DbText"></param>
        /// <returns></returns>
        public DataSet DSList(string DbText)
        {
            try
            {
                Ds = new DataSet();
                Cmd = new OleDbDataAdapter(DbText, Conn);
                // Fill opens the connection itself if it is closed and returns it to that state,
                // so no Open call is needed.
                Cmd.Fill(Ds);
                Cmd.Dispose();
                return Ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 返回数据表
        /// </summary>
        /// <param name="DbText"></param>
        /// <returns></returns>

        public DataTable DTList(string DbText)
        {
            try
            {
                Dt = new DataTable();
                Cmd = new OleDbDataAdapter(DbText, Conn);
                Cmd.Fill(Dt);
                Cmd.Dispose();
                return Dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 多行删除
        /// </summary>
        /// <param name="Dt1">删除行集</param>
        /// <param name="TabName">表名</param>
        /// <param name="GJText">关健字</param>
        public void XDelDb(DataTable Dt1, string TabName, string GJText)
        {
            // Rows are read from a copy, and the result of each single-row delete is discarded, so
            // callers learn nothing of rows that fail.
            DataTable Dt = Dt1.Copy();
            for (int i = 0; i < Dt.Rows.Count; i++)
            {
                DelDb(Dt.Rows[i], TabName, GJText);
            }
        }

        /// <summary>
        /// 单行删除
        /// </summary>
        /// <param name="Trows">当前行</param>
        /// <param name="TabName">表名</param>
        /// <param name="GJText">关健字</param>
        /// <returns>成功返回0,失败返回1或2</returns>
        public string DelDb(DataRow Trows, string TabName, string GJText)
        {
            Cmd = new OleDbDataAdapter();
            // For table T and key Id this builds "DELETE from T Where Id=@Id", and the key value
            // comes from the row's Id column.
            string DbText = "DELETE from " + TabName + " Where " + GJText + "=@" + GJText;
            Cmd.DeleteCommand = new OleDbCommand(DbText, Conn);
            Cmd.DeleteCommand.Parameters.Add(new OleDbParameter("@" + GJText, Trows[GJText]));
            // The connection is opened outside the try, so a failure to open throws to the caller
            // rather than becoming a result code.
            Cmd.DeleteCommand.Connection.Open();
            try
            {
                Cmd.DeleteCommand.ExecuteNonQuery();
            }
            catch (OleDbException ex)
            {
                // Any OleDbException other than a constraint conflict (547) maps to "2"; exceptions of other types
                // are not caught and leave the connection open.
                if (ex.Errors.Count > 0 && ex.Errors[0].NativeError == 547)
                {
                    Cmd.DeleteCommand.Connection.Close();
                    return "1";//当该资料被资料库其他资料调用,产生约束, 请先删除资料库资料
                }
                else
                {
                    Cmd.DeleteCommand.Connection.Close();
                    return "2";
                }
            }
            Cmd.DeleteCommand.Connection.Close();
            return "0";
        }

        /// <summary>
        /// 多次新增
        /// </summary>
        /// <param name="Dt1">查询后TABLE</param>
        /// <param name="TabName">表名</param>
        /// <param name="PCS">无效字段</param>
        public void XInsDb(DataTable Dt1, string TabName, string PCS)
        {
            // Each row of the copy is inserted one at a time with its own open and close; the
            // per-row result strings are not collected.
            DataTable Dt = Dt1.Copy();
            for (int i = 0; i < Dt.Rows.Count; i++)
            {
                InsDb(Dt.Rows[i],TabName, PCS);
            }
        }
        /// <summary>
        /// 新增TABLE某行
        /// </summary>
        /// <param name="Trows">TABLE某行</param>
        /// <param name="TabName">表名</param>
        /// <param name="PCS">无效字段1,无效字段2</param>
        /// <returns></returns>
        public string InsDb(DataRow Trows, string TabName, string PCS)
        {
            Cmd = new OleDbDataAdapter();
            string DbText = "Insert into "+TabName+" (";
            string TText="";
            // Column captions are used as SQL column names and parameter names. Only a column
            // whose caption equals the whole PCS string is skipped, and the last column is always
            // written. For columns Id, Name, Tmp, Note with PCS "Tmp", the text becomes "Insert
            // into T (Id,Name,Note) values (@Id,@Name,@Note)".
            for (int i = 0; i < Trows.ItemArray.Length; i++)
            {
                if (i != Trows.ItemArray.Length - 1)
                {
                    if (Trows.Table.Columns[i].Caption != PCS)
                    {
                        DbText = DbText + Trows.Table.Columns[i].Caption + ",";
                        TText = TText + "@"+Trows.Table.Columns[i].Caption + ",";
                    }
                }
                else
                {
                    DbText = DbText + Trows.Table.Columns[i].Caption + ") values (";
                    TText = TText + "@"+Trows.Table.Columns[i].Caption + ")";  
                }
            }
            DbText = DbText + TText;
            Cmd.InsertCommand = new OleDbCommand(DbText, Conn);
            // A parameter is added for every column in the SQL text, in the same order, since OLE
            // DB binds by position.
            for (int i = 0; i < Trows.ItemArray.Length; i++)
            {
                // This test mirrors the one used to build the SQL text, so the parameters stay
                // aligned with the placeholders.
                if (i == Trows.ItemArray.Length - 1 || Trows.Table.Columns[i].Caption != PCS)
                {
                    Cmd.InsertCommand.Parameters.Add(new OleDbParameter("@" + Trows.Table.Columns[i].Caption, Trows[i]));
                }
            }
            Cmd.InsertCommand.Connection.Open();
            try
            {
                Cmd.InsertCommand.ExecuteNonQuery();
            }
            catch (OleDbException ex)
            {
                // Native error 2627 returns "1", as the comment below notes; any other
                // OleDbException returns "2".
                if (ex.Errors.Count > 0 && ex.Errors[0].NativeError == 2627)
                {
                    Cmd.InsertCommand.Connection.Close();
                    return "1";//资料重复性报错(KEY值重叠)
                }
                else
                {
                    Cmd.InsertCommand.Connection.Close();
                    return "2";//其他报错
                }
            }
            Cmd.InsertCommand.Connection.Close();
            return "0";//执行成功
        }
        /// <summary>
        /// 多次更新
        /// </summary>
        /// <param name="Dt1"></param>
        /// <param name="TabName"></param>
        /// <param name="GJText"></param> 
        public void XUpDataDB(DataTable Dt1, string TabName, string GJText)
        {
            // Each row of the copy is updated in turn; the per-row result strings are discarded.
            DataTable Dt = Dt1.Copy();
            for (int i = 0; i < Dt.Rows.Count; i++)
            {
                UpDataDB(Dt.Rows[i], TabName, GJText);
            }
        }
        /// <summary>
        /// 更新某行
        /// </summary>
        /// <param name="Trows"></param>
        /// <param name="TabName"></param>
        /// <param name="GJText"></param>
        /// <returns></returns>
        public string UpDataDB(DataRow Trows, string TabName, string GJText)
        {
            Cmd = new OleDbDataAdapter();
            string DbText = "UPDATE " + TabName + " SET ";
            // Every column except the key goes into SET, and the last column is always included.
            // For columns Id, Name, Qty with key Id this gives "UPDATE T SET Name= @Name,Qty= @Qty
            // WHERE Id=@Id". Columns[GJText] throws if the table has no column with that name.
            for (int i = 0; i < Trows.ItemArray.Length; i++)
            {
                if (i != Trows.ItemArray.Length - 1)
                {
                    if (Trows.Table.Columns[i].Caption != GJText)
                    {
                        DbText = DbText + Trows.Table.Columns[i].Caption + "= @" + Trows.Table.Columns[i].Caption + ",";
                    }

                }
                else
                {
                    DbText = DbText + Trows.Table.Columns[i].Caption + "= @" + Trows.Table.Columns[i].Caption + " WHERE " + GJText + "=@" + Trows.Table.Columns[GJText].Caption;
                }
            }
            Cmd.UpdateCommand = new OleDbCommand(DbText, Conn);
            // Parameters follow the SQL text, the SET columns in order and then the key, since OLE
            // DB binds by position.
            for (int i = 0; i < Trows.ItemArray.Length; i++)
            {
                if (i == Trows.ItemArray.Length - 1 || Trows.Table.Columns[i].Caption != GJText)
                {
                    Cmd.UpdateCommand.Parameters.Add(new OleDbParameter("@" + Trows.Table.Columns[i].Caption, Trows[i]));
                }
            }
            // The key value is added last to match the WHERE placeholder. When the key is itself
            // the last column, it appears twice in both the SQL text and the parameters.
            Cmd.UpdateCommand.Parameters.Add(new OleDbParameter("@" + GJText, Trows[GJText]));
            Cmd.UpdateCommand.Connection.Open();
            try
            {
                Cmd.UpdateCommand.ExecuteNonQuery();
            }
            catch (OleDbException ex)
            {
                // As in InsDb, native error 2627 returns "1" and any other OleDbException returns
                // "2".
                if (ex.Errors.Count > 0 && ex.Errors[0].NativeError == 2627)
                {
                    Cmd.UpdateCommand.Connection.Close();
                    return "1";
                }
                else
                {
                    Cmd.UpdateCommand.Connection.Close();
                    return "2";
                }
            }
            Cmd.UpdateCommand.Connection.Close();
            return "0";//执行成功
        }
        /// <summary>
        /// 执行更新操作
        /// </summary>
        /// <param name="Dt1">修改TABLE</param> 
        /// <param name="TabName">物理表名</param>
        /// <param name="DbText">查询字段</param>
        /// <returns>成功返回0,失败1</returns>
        public string OleDbUpDate(DataTable Dt1, string TabName, string DbText)
        {
            try
            {
                // DbText must be a SELECT on the table for the command builder to derive its
                // insert, update and delete commands.
                Cmd = new OleDbDataAdapter(DbText, Conn);
                OleDbCommandBuilder objCB = new OleDbCommandBuilder(Cmd);  //自动生成新增，更新，删除等方法
                Dt1.TableName = TabName;
                // Update sends each row according to its state: added rows are inserted, modified
                // rows are updated and deleted rows are removed. Any exception, including a failed
                // command build, returns "1".
                Cmd.Update(Dt1);
                Cmd.Dispose();
            }
            catch
            {
                return "1";
            }
            return "0";
        }
    }
}
