/*
 * Wraps a single Oracle connection that each call opens when it starts and closes when it ends.
 * Through it the class runs SQL text and stored procedures and returns a bool, a string, a
 * DataTable, a DataSet, a reader or an affected-row count. Most methods log failures through
 * Log.AddErrorLog and return a default value instead of throwing. GetReader differs: the
 * connection stays open until the returned reader is closed. BatchInsertUpdate chains the other
 * methods: it reads column and key metadata, bulk-loads rows into a temporary copy of the target
 * table, then updates matching rows and inserts new ones.
 */
using DDTek.Oracle;
using ZALLEVIO.Tool;
using System;
using System.Data;
using System.Collections.Generic;

namespace DataRun
{
    /// <summary>
    /// ORACLE数据库操作类
    /// </summary>
    public class DBHelperOracle
    {
        /// <summary>
        /// Single connection reused by every command this class builds; each call opens it on
        /// demand and closes it again, so it only stays open between calls behind a reader from
        /// GetReader.
        /// </summary>
        private OracleConnection connection;
        /// <summary>
        /// Used by OracleBulkCopy in BatchInsertUpdate, which opens its own connection from this
        /// string instead of using the shared one.
        /// </summary>
        private string _connStr;
        /// <summary>
        /// 初始化连接字符串
        /// </summary>
        /// <param name="connectionString"></param>
        public DBHelperOracle(string connectionString)
        {
            connection = new OracleConnection(connectionString);
            _connStr = connectionString;
        }
        /// <summary>
        /// 执行增删改操作
        /// </summary>
        /// <param name="safeSql">非参数化安全SQL</param>
        /// <returns>是否执行成功,是true,否false</returns>
        public bool ExecuteNonQuery(string safeSql)
        {
            // Starts at -1 so that a failure before or during execution leaves the returned value
            // false.
            int iResult = -1;
            OracleCommand cmd = new OracleCommand(safeSql, connection);
            //调用ADO.NET的事务处理
            OracleTransaction tx = null;
            try
            {
                // Open reports failure as false instead of throwing; if the connection is still
                // closed, BeginTransaction throws and the catch below runs with tx still null.
                Open(cmd);
                tx = cmd.Connection.BeginTransaction();
                cmd.Transaction = tx;
                iResult = cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch (Exception ex)
            {
                // tx is null when opening or BeginTransaction failed, so there is nothing to roll
                // back.
                if (tx != null)
                {
                    tx.Rollback();
                }
                Log.AddErrorLog("ExecuteNonQuery", ex);
                Log.AddErrorLog("ExecuteNonQuery", "safeSql:" + safeSql);
            }
            finally
            {             
                Close(cmd);
            }
            // True only when at least one row was affected: a statement that runs but changes 0
            // rows, and a failed one, both give false.
            return iResult > 0;
        }
        /// <summary>
        /// 打开连接
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public bool Open(OracleCommand cmd)
        {
            bool result = true;
            try
            {
                // A Broken connection is closed before it is reopened; Open, Connecting and other
                // non-closed states are left as they are.
                if (cmd.Connection.State == System.Data.ConnectionState.Broken)
                {
                    cmd.Connection.Close();
                    cmd.Connection.Open();
                }
                else if (cmd.Connection.State == System.Data.ConnectionState.Closed)
                {
                    cmd.Connection.Open();
                }
            }
            catch (Exception e)
            {
                // The failure is logged and reported as false; the methods in this class go on
                // regardless and meet the closed connection on their next command call.
                result = false;
                Log.AddErrorLog("Open", e);

            }

            return result;
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="cmd"></param>
        public void Close(OracleCommand cmd)
        {
            try
            {
                // An already closed connection is left alone, and any error while closing is only
                // logged, so the finally blocks that call this are not interrupted by a close
                // failure.
                if (cmd.Connection.State != System.Data.ConnectionState.Closed)
                {
                    cmd.Connection.Close();
                } 
                   
            }
            catch (Exception e)
            {
                Log.AddErrorLog("Close", e);
            }
        }
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="procedureName">存储过程名</param>
        /// <param name="values">参数值对</param>
        /// <returns>是否执行成功,是true,否false</returns>
        public bool ExecuteNonQueryProcedure(string procedureName, params OracleParameter[] values)
        {
            int result = -1;
            OracleCommand cmd = new OracleCommand(procedureName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            // Binding by name matches each OracleParameter to the procedure argument of the same
            // name, so the order of values does not matter.
            cmd.BindByName = true;
            cmd.Parameters.AddRange(values);
            //调用ADO.NET的事务处理
            OracleTransaction tx = null;
            try
            {
                Open(cmd);
               
                tx = cmd.Connection.BeginTransaction();
                cmd.Transaction = tx;
                // The single procedure call runs inside a transaction, so its changes commit on
                // the next line or roll back in the catch if the call throws.
                result = cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteNonQueryProcedure", e);               
                Log.AddErrorLog("ExecuteNonQueryProcedure", "procedureName:" + procedureName);
                if (tx != null)
                {
                    tx.Rollback();
                }
            }
            finally
            {                                
                Close(cmd);
            }

            // True only for a positive affected count from the provider; ExecuteStoredProcedure
            // instead returns true whenever no exception occurs.
            return result > 0;
        }
       
        /// <summary>
        /// 执行增删改的操作
        /// </summary>
        /// <param name="sql">非安全的参数化SQL</param>
        /// <param name="values">参数数组</param>
        /// <returns>是否操作成功，true：是，false：否</returns>
        public bool ExecuteNonQuery(string sql, params OracleParameter[] values)
        {
            int result = -1;

            OracleCommand cmd = new OracleCommand(sql, connection);
            //按参数名绑定参数，不按顺序绑定
            cmd.BindByName = true;
            cmd.Parameters.AddRange(values);
            //调用ADO.NET的事务处理
            OracleTransaction tx = null;
            try
            {               
                Open(cmd);
                tx = cmd.Connection.BeginTransaction();
                cmd.Transaction = tx;
                // Same transaction pattern as the plain-text overload: commit after a successful
                // run, rollback in the catch.
                result = cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteNonQuery", e);
                Log.AddErrorLog("ExecuteNonQuery", "sql:" + sql);
                if (tx != null)
                {
                    tx.Rollback();
                }
            }
            finally
            {
                Close(cmd);
            }

            // Same rule as the plain-text overload: zero affected rows and failures both give
            // false.
            return result > 0;
        }
        /// <summary>
        /// 执行只返回一个结果集的SELECT操作
        /// </summary>
        /// <param name="safeSql">经过安全检查的无参数的SQL语句</param>
        /// <returns>执行结果集的第一行第一列</returns>
        public string ExecuteScalar(string safeSql)
        {
            // Stays empty for no rows, a NULL first column or an error, so the returned value
            // cannot tell these cases apart.
            string result = string.Empty;
            OracleCommand cmd = new OracleCommand(safeSql, connection);
            try
            {
                Open(cmd);
                object obj = cmd.ExecuteScalar();
                // ExecuteScalar gives null when the query returns no rows and DBNull when the
                // first column is NULL; both keep the empty result.
                if ((obj != null) && (!Convert.IsDBNull(obj)))
                {
                    // The value is turned into text with ToString, so numbers and dates follow the
                    // current culture's formatting.
                    result = obj.ToString();
                }
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteScalar", e);
                Log.AddErrorLog("ExecuteScalar", "safeSql:" + safeSql);
            }
            finally
            {
                cmd.Parameters.Clear();
                Close(cmd);
            }
            return result;
        }
      
        /// <summary>
        /// 获取数据结果集
        /// </summary>
        /// <param name="sql">带参数化的SQL语句</param>
        /// <param name="values">参数值对列表</param>
        /// <returns>数据结果集里的第一行第一列</returns>
        public string ExecuteScalar(string sql, params OracleParameter[] values)
        {
            string result = string.Empty;

            OracleCommand cmd = new OracleCommand(sql, connection);
            cmd.BindByName = true;
            cmd.Parameters.AddRange(values);
            try
            {
                Open(cmd);
                object obj = cmd.ExecuteScalar();
                if ((obj != null) && (!Convert.IsDBNull(obj)))
                {
                    result = obj.ToString();
                }
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteScalar", e);
               Log.AddErrorLog("ExecuteScalar", "sql:" + sql);
            }
            finally
            {
                // Detaches the caller's OracleParameter objects from this command once it has run.
                cmd.Parameters.Clear();
                Close(cmd);
            }
            return result;
        }
        /// <summary>
        /// 返回一个只读的结果流
        /// </summary>
        /// <param name="safeSql">安全的无参数SQL语句</param>
        /// <returns>数据读取器</returns>
        public OracleDataReader GetReader(string safeSql)
        {
             OracleCommand cmd =new OracleCommand(safeSql, connection);
            OracleDataReader reader = null;
            try
            {
                Open(cmd);
                // CommandBehavior.CloseConnection ties the shared connection to the reader: it
                // closes only when the caller closes or disposes the reader.
                reader = cmd.ExecuteReader(CommandBehavior.CloseConnection); //关闭连接
                // Returning here skips any Close call, and no finally block follows, which keeps
                // the connection open while the caller reads.
                return reader;
            }
            catch (Exception e)
            {
                Log.AddErrorLog("GetReader", e);
               Log.AddErrorLog("GetReader", "safeSql:" + safeSql);
                // On failure the connection is closed and null is returned, so callers must check
                // for null before reading.
                Close(cmd);
            }
            return reader;
            
        }
        /// <summary>
        /// 返回一个只读的结果流
        /// </summary>
        /// <param name="sql">带参数化的SQL语句</param>
        /// <param name="values">参数值对列表</param>
        /// <returns>数据读取器</returns>
        public OracleDataReader GetReader(string sql, params OracleParameter[] values)
        {

            OracleCommand cmd = new OracleCommand(sql, connection);
            cmd.BindByName = true;
            cmd.Parameters.AddRange(values);
            OracleDataReader reader = null;
            try
            {
                Open(cmd);
                // Same lifetime rule as the plain-text overload: closing the reader closes the
                // shared connection.
                reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);    //关闭连接
                return reader;

            }
            catch (Exception e)
            {
                Log.AddErrorLog("GetReader", e);
                Log.AddErrorLog("GetReader", "sql:" + sql);
                Close(cmd);
            }
            return reader;
            
        }
        /// <summary>
        /// 获取SELECT结果集方法
        /// </summary>
        /// <param name="safeSql">安全的无参数SQL语句</param>
        /// <returns>数据约束表</returns>
        public DataTable ExecuteSelectCommand(string safeSql)
        {
            DataSet ds = new DataSet();
            OracleCommand cmd = new OracleCommand(safeSql, connection);
            try
            {
                // Opened before Fill, so the adapter runs on the already open connection; Close in
                // the finally block then shuts it.
                Open(cmd);
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteSelectCommand", e);
                Log.AddErrorLog("ExecuteSelectCommand", "safeSql:" + safeSql);
            }
            finally
            {
                
                Close(cmd);

            }
            // Only the first result set is returned; on error, or when nothing was filled, a new
            // empty DataTable comes back, so the result is never null.
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }
        /// <summary>
        /// 执行条件查询语句返回DataTable
        /// </summary>
        /// <param name="sql">带参数的SQL语句</param>
        /// <param name="values">参数数组</param>
        /// <returns>数据约束表</returns>
        public DataTable ExecuteSelectCommand(string sql, params OracleParameter[] values)
        {
            DataSet ds = new DataSet();
            OracleCommand cmd = new OracleCommand(sql, connection);
            try
            {
                // Parameters are added inside the try, so a problem adding them is logged and
                // yields an empty table instead of an exception.
                cmd.BindByName = true;
                cmd.Parameters.AddRange(values);
                Open(cmd);
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteSelectCommand", e);
                Log.AddErrorLog("ExecuteSelectCommand", "sql:" + sql);
            }
            finally
            {
                cmd.Parameters.Clear();
                Close(cmd);
                
            }
            // As in the plain-text overload, the first result set or an empty table is returned,
            // never null.
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }
        /// <summary>
        /// 执行存储过程返回执行结果
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="values">存储过程参数</param>
        /// <returns>是否执行成功,是true,否false</returns>
        public bool ExecuteStoredProcedure(string procedureName, params OracleParameter[] values)
        {
            // Starts true and turns false only on an exception; the affected row count is ignored
            // and, unlike ExecuteNonQueryProcedure, no transaction is used.
            bool result = true;
            OracleCommand cmd = new OracleCommand(procedureName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            try
            {
                cmd.BindByName = true;
                cmd.Parameters.AddRange(values);
                Open(cmd);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                result = false;
                Log.AddErrorLog("ExecuteStoredProcedure", e);
                Log.AddErrorLog("ExecuteStoredProcedure", "procedureName:" + procedureName);
            }
            finally
            {
                Close(cmd);
            }

            return result;
        }
        /// <summary>
        /// 执行存储过程返回DataTable
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="values">存储过程参数</param>
        /// <returns>数据约束表</returns>
        public DataTable ExecuteSelectStoredProcedure(string procedureName, params OracleParameter[] values)
        {
            // dt stays null on any failure, including a procedure with no result set, where
            // Tables[0] throws; callers get null here, not the empty table ExecuteSelectCommand
            // returns.
            DataTable dt = null;
            DataSet ds = new DataSet();
            OracleCommand cmd = new OracleCommand(procedureName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            try
            {
                cmd.BindByName = true;
                cmd.Parameters.AddRange(values);
                Open(cmd);
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                dt = ds.Tables[0];
               
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteSelectStoredProcedure", e);
                Log.AddErrorLog("ExecuteSelectStoredProcedure", "procedureName:" + procedureName);
            }
            finally
            {
                Close(cmd);
                
            }
            return dt;

        }
        /// <summary>
        /// 执行命令返回DataTable
        /// </summary>
        /// <param name="cmd">执行的命令</param>
        /// <returns>数据约束表</returns>
        public DataTable ExecuteSelectStoredProcedure(OracleCommand cmd)
        {
            DataTable dt = null;
            DataSet ds = new DataSet();
            // The caller's command is moved onto the shared connection, replacing any connection
            // it carried; its text, type and parameters are used as given.
            cmd.Connection =connection;
            try
            {
                
                Open(cmd);
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                // Throws when no result set was filled, leaving dt null as in the overload above.
                dt = ds.Tables[0];
               
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteSelectStoredProcedure", e);
            }
            finally
            {
                Close(cmd);
                
            }
            return dt;

        }
        /// <summary>
        /// 执行命令返回DataTable
        /// </summary>
        /// <param name="cmd">Command对象</param>
        /// <returns>数据的约束表</returns>
        public DataTable ExecuteSelectCommand(OracleCommand cmd)
        {
            DataSet ds = new DataSet();
            try
            {
                // Unlike the overload above, this keeps the connection the caller set on cmd, and
                // Open and Close act on that connection.
                Open(cmd);
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteSelectCommand", e);
            }
            finally
            {
                Close(cmd);
                
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();

        }

        /// <summary>
        /// 创建命令对象，计划执行存储过程
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <returns>Command命令</returns>
        public OracleCommand CreateCommand(string procedureName)
        {
            // The command is bound to the shared connection but not opened and has no parameters;
            // callers add parameters before running it, e.g. through
            // ExecuteSelectStoredProcedure(OracleCommand).
            OracleCommand cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = procedureName;
            return cmd;
        }
        /// <summary>
        /// 根据存储过程名 获取一个 dataset数据集
        /// </summary>
        /// <param name="procedureName">procedureName存储过程名称</param>
        /// <returns>数据集</returns>
        public DataSet GetDataTablesProce(string procedureName)
        {
            DataSet ds = new DataSet();
            // Built by CreateCommand, so the procedure runs with no parameters.
            OracleCommand cmd = CreateCommand(procedureName);
            try
            {
                Open(cmd);
                
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
               
            }
            catch (Exception e)
            {
                Log.AddErrorLog("GetDataTablesProce", e);
               Log.AddErrorLog("GetDataTablesProce", "procedureName:" + procedureName); 
            }
            finally
            {
                Close(cmd);
            }
            // Returns every result set the procedure produced; on error the DataSet, possibly with
            // no tables, is still returned and is never null.
            return ds;
        }

        
        /// <summary>
        /// 多条SQL单一事务提交给数据库
        /// </summary>
        /// <param name="SQLStringList">SQL语句列表</param>
        /// <returns>受影响的行数，失败返回0</returns>
        public int ExecuteNonQueryNum(List<string> SQLStringList)
        {
            OracleCommand cmd = new OracleCommand();
            int count = 0;
            cmd.Connection = connection;
            // Opening and BeginTransaction run before the try, so an exception from
            // BeginTransaction goes to the caller instead of returning 0, and the finally block
            // does not close the connection in that case.
            Open(cmd);
            OracleTransaction tx = connection.BeginTransaction();
            cmd.Transaction = tx;
            try
            {
                // Every statement runs on the same command and transaction, so they all commit
                // together or all roll back.
                for (int n = 0; n < SQLStringList.Count; n++)
                {
                    string strsql = SQLStringList[n];
                    // Entries whose trimmed text is one character or less, such as an empty line
                    // or a lone semicolon, are skipped and add nothing to the count.
                    if (strsql.Trim().Length > 1)
                    {
                        cmd.CommandText = strsql;
                        // Example: statements affecting 2, 0 and 5 rows give 7. A failure on any
                        // of them rolls back all and returns 0, the same value as a successful run
                        // that changed nothing.
                        count += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
                return count;
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteNonQueryNum", e);
                Log.AddErrorLog("ExecuteNonQueryNum", "count:" + count);
                tx.Rollback();
                return 0;
            }
            finally
            {
                Close(cmd);
            }
        }
       /// <summary>
        /// 单一事务提交给数据库
        /// </summary>
        /// <param name="SQLStringList">SQL语句与参数数组的对照</param>
        /// <returns></returns>
        public int ExecuteNonQueryNum(Dictionary<string, OracleParameter[]> SQLStringList)
        {
            OracleCommand cmd = new OracleCommand();
            int count = 0;
            cmd.Connection = connection;
            // As in the list overload, opening and BeginTransaction happen outside the try.
            Open(cmd);
            OracleTransaction tx = connection.BeginTransaction();
            cmd.Transaction = tx;
            try
            {
                // Each key is one SQL text with its own parameter array; dictionary keys are
                // unique, so one statement text can appear only once, and statements run in the
                // dictionary's enumeration order.
                foreach (KeyValuePair<string, OracleParameter[]> kvp in SQLStringList)
                {
                    string strsql = kvp.Key;
                    OracleParameter[] cmdParms = kvp.Value;
                    cmd.BindByName = true;
                    cmd.Parameters.AddRange(cmdParms);
                    cmd.CommandText = strsql;
                    count += cmd.ExecuteNonQuery();
                    // Clearing after each statement keeps one statement's parameters from being
                    // bound to the next.
                    cmd.Parameters.Clear();
                }
                tx.Commit();
                return count;
            }
            catch (Exception e)
            {
                Log.AddErrorLog("ExecuteNonQueryNum", e);
                Log.AddErrorLog("ExecuteNonQueryNum", "count:" + count);
                // Rolls back every statement already run in this call, so a failure returns 0 with
                // no changes kept.
                tx.Rollback();
                return 0;
            }
            finally
            {
                Close(cmd);
            }

        }
        /// <summary>
        /// 根据Datatable更新或插入数据库
        /// </summary>
        /// <param name="dt">数据</param>
        /// <param name="tableName">表名</param>
        /// <returns></returns>
        public bool BatchInsertUpdate(DataTable dt, string tableName)
        {
            // result holds the outcome of the latest setup step; after the setup steps, only a
            // successful update or insert below sets it to true.
            bool result = false;
            try
            {
                // user_tab_columns lists only tables in the connected user's schema; tableName
                // must match the dictionary spelling, which is upper case for unquoted Oracle
                // names.
                string sql = "select A.COLUMN_NAME,A.DATA_TYPE  from user_tab_columns A where TABLE_NAME=:tableName";
                //原有表的所有字段数据
                DataTable oldColumnsDt = ExecuteSelectCommand(sql, new OracleParameter("tableName", tableName));
                // An unknown table, or a failed metadata query (which yields an empty table), ends
                // the method here with false.
                if (oldColumnsDt.Rows.Count <= 0)
                {
                    return false;
                }
                List<string> commonColumns = new List<string>();
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // Upper-casing lets the incoming names match the dictionary column names; this
                    // renames the caller's DataTable columns in place.
                    dt.Columns[i].ColumnName = dt.Columns[i].ColumnName.ToUpper();
                }
                //所有表都有的字段&不是BLOB
                for (int i = 0; i < oldColumnsDt.Rows.Count; i++)
                {
                    string oldColumnName = oldColumnsDt.Rows[i]["COLUMN_NAME"].ToString().ToUpper();
                    // Only columns found both in the DataTable and in the database table, and not
                    // of type BLOB, take part in the bulk copy, update and insert.
                    if (dt.Columns.Contains(oldColumnName) && oldColumnsDt.Rows[i]["DATA_TYPE"].ToString() != "BLOB")
                    {
                        commonColumns.Add(oldColumnName);
                    }
                }
                string[] commonColumnsName = commonColumns.ToArray();
                string tableName_tmp = tableName + "_TMP";        //新建临时表名称
                string[] primaryKeys = getTablePrimaryKeyfromDatabase(tableName);
                // Existing rows are matched on the primary key, so a table without one is rejected
                // before any temporary table is created.
                if (primaryKeys.Length <= 0)
                {
                    Log.AddErrorLog(tableName, "无主键");
                    return false;
                }
                // Built now but run after the temp table exists; for a table ORDERS it adds
                // constraint pk_ORDERS_TMP on the same key columns as the target.
                string sqlKey = "alter table " + tableName_tmp + " add constraint pk_" + tableName_tmp + " primary key (" + string.Join(",", primaryKeys) + ")";
                OracleParameter[] pmts = new OracleParameter[] { new OracleParameter("tableNameTemp", tableName_tmp) };
                // Calls stored procedure PRO_TB with the temp table name before the table is
                // created; its result is overwritten by the next step.
                result = ExecuteNonQueryProcedure("PRO_TB", pmts);
                // where 1=2 matches no row, so the temp table gets the target's columns and types
                // but no data; the primary key is added next by sqlKey.
                sql = "create table " + tableName_tmp + " as select * from " + tableName + " where 1=2";
                result = ExecuteNonQuery(sql);
                result = ExecuteNonQuery(sqlKey);//增加临时表主键

                List<string> columns = new List<string>();
                for (int i = 0; i < oldColumnsDt.Rows.Count; i++)
                {
                    // DATE and TIMESTAMP columns are collected by their dictionary names so the
                    // clone can type them as DateTime.
                    if (oldColumnsDt.Rows[i]["DATA_TYPE"].ToString().ToUpper() == "DATE" || oldColumnsDt.Rows[i]["DATA_TYPE"].ToString().ToUpper().Contains("TIMESTAMP"))
                    {
                        columns.Add(oldColumnsDt.Rows[i]["COLUMN_NAME"].ToString());
                    }
                }
                //解决 Xml 没有明确的数据类型 BUG
                DataTable dtClone = dt.Clone();
                for (int i = 0; i < dtClone.Columns.Count; i++)
                {
                    // The clone has no rows yet, which allows changing DataType; dt's names were
                    // already upper-cased, so they compare against dictionary names.
                    if (columns.Contains(dtClone.Columns[i].ColumnName))
                    {
                        dtClone.Columns[i].DataType = typeof(DateTime);  // 修改 DataType       
                    }
                    dtClone.Columns[i].ColumnName = dtClone.Columns[i].ColumnName.ToUpper();
                }
                //导入
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dtClone.NewRow();
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        // Empty values are skipped and stay DBNull, so an empty string is never
                        // converted to DateTime. Other values are assigned as strings and the row
                        // converts them to the column type; a string that does not convert throws
                        // and sends the whole method to the catch.
                        if (!string.IsNullOrEmpty(dt.Rows[i][j].ToString()))
                        {
                            // Index j points to the same column in both tables because Clone keeps
                            // the column order.
                            dr[j] = dt.Rows[i][j].ToString();
                        }
                    }
                    dtClone.Rows.Add(dr);
                }
                dt = dtClone;
                // The bulk copy opens its own connection from _connStr, separate from the shared
                // connection.
                using (OracleBulkCopy bulkCopy = new OracleBulkCopy(_connStr))
                {
                    for (int i = 0; i < commonColumnsName.Length; i++)
                    {
                        //第一个为 dt对应字段 第二个为数据库字段
                        bulkCopy.ColumnMappings.Add(commonColumnsName[i], commonColumnsName[i]);
                    }
                    bulkCopy.BulkCopyTimeout = 6000;
                    // Rows per batch shrink as columns grow: 10 common columns give 2000 rows, 30
                    // give 666 after integer division. Zero common columns throws
                    // DivideByZeroException, which the catch turns into false.
                    bulkCopy.BatchSize = 20000 / commonColumnsName.Length;
                    bulkCopy.DestinationTableName = tableName_tmp;
                    bulkCopy.WriteToServer(dt);
                }
                //更新正式表并且插入数据
                System.Text.StringBuilder keyEqualsBd = new System.Text.StringBuilder();
                for (int i = 0; i < primaryKeys.Length; i++)
                {
                    keyEqualsBd.Append(" and A." + primaryKeys[i] + "=B." + primaryKeys[i]);
                }
                System.Text.StringBuilder sbUp = new System.Text.StringBuilder();
                // prmKeys is wrapped in commas, e.g. ,ID,SHOP_ID, so the check below matches whole
                // names: a column SHOP is not taken for the key SHOP_ID.
                string prmKeys = ",";
                foreach (var item in primaryKeys)
                {
                    prmKeys += item + ",";
                }
                // For keys ID and SHOP_ID on table T, keyEqualsBd is ' and A.ID=B.ID and
                // A.SHOP_ID=B.SHOP_ID'. Substring(4) drops the leading ' and', and the
                // replacements give ' T.ID=T_TMP.ID and T.SHOP_ID=T_TMP.SHOP_ID', the alias-free
                // correlation the update needs.
                string whereNotExists = keyEqualsBd.ToString().Substring(4).Replace(" A.", " " + tableName + ".").Replace("=B.", "=" + tableName_tmp + ".");
                for (int i = 0; i < commonColumnsName.Length; i++)
                {
                    // Key columns are left out of the SET list because rows are matched on them.
                    if (!prmKeys.Contains("," + commonColumnsName[i] + ","))
                    {
                        // Each non-key column is set by a correlated subquery reading the value
                        // from the temp row with the same key.
                        sbUp.Append("," + commonColumnsName[i] + "=(select " + commonColumnsName[i] + " from " + tableName_tmp + " where " + whereNotExists + ")");
                    }

                }
                // Substring(1) drops the leading comma of the first SET item; the exists clause
                // limits the update to target rows that have a temp row with the same key. If
                // every common column is a key, the list is empty and Substring throws into the
                // catch.
                sql = "update " + tableName + " set " + sbUp.ToString().Substring(1) + " where exists (select 1 from " + tableName_tmp + " where " + whereNotExists + ")";
                bool bol = ExecuteNonQuery(sql);
                // A row count above zero from either the update or the insert is enough for a true
                // result.
                if (bol)
                {
                    result = true;
                }
                //插入
                sql = "insert into " + tableName + " (" + string.Join(",", commonColumnsName)
                      + ") select " + string.Join(",", commonColumnsName) + " from "
                      + tableName_tmp + " B where not exists(select 1 from " + tableName + " A where "
                      + keyEqualsBd.ToString().Substring(4) + ")";
                // Inserts temp rows whose key has no match in the target, using the A and B
                // aliases from keyEqualsBd; with the update above this gives an insert-or-update
                // by primary key.
                bol = ExecuteNonQuery(sql);
                if (bol)
                {
                    result = true;
                }
                // The drop runs only when every earlier step finished without throwing; its result
                // is not checked.
                sql = "drop table "+ tableName_tmp;
                ExecuteNonQuery(sql); 
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("BatchInsertUpdate-tableName", tableName);
                Log.AddErrorLog("BatchInsertUpdate", ex);
                result = false;
            }
            return result;


        }
        /// <summary>
        /// 获取数据库表的主键
        /// </summary>
        /// <param name="TableName">数据库表名</param>
        /// <returns></returns>
        public string[] getTablePrimaryKeyfromDatabase(string TableName)
        {
            // Stays an empty array when the table has no primary key or the lookup fails.
            string[] strPrimaryKeys = new string[0];
            // Joins column entries with the table's constraints of type P (primary key); the table
            // name is passed twice, once for each placeholder.
            string sql = "select * from user_cons_columns where table_name=:tableName1"
                +" and constraint_name in (select constraint_name   from user_constraints where table_name=:tableName2"
                + " and constraint_type='P')";
            DataTable dt = ExecuteSelectCommand(sql, new OracleParameter("tableName1", TableName), new OracleParameter("tableName2", TableName));
            // There is no ORDER BY, so key columns come in the order the query returns them. A
            // failed query yields an empty table and so an empty array, which BatchInsertUpdate
            // treats as no key.
            strPrimaryKeys = new string[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                strPrimaryKeys[i] = dt.Rows[i]["COLUMN_NAME"].ToString();
            }
            return strPrimaryKeys;
        }
        
        
    }
}
