/*
 * Runs SQL Server commands and queries on one connection held by each instance, and merges a
 * DataTable into a database table by primary key. Every execute and query method opens that
 * connection around its command and closes it afterwards, and it logs errors instead of throwing
 * them. BatchInsertUpdate builds on the other methods in a fixed order. It reads the target's
 * column metadata and key columns, creates a keyed staging table and bulk-loads the rows into it
 * on a separate connection. It then updates matching rows, inserts the missing ones and drops the
 * staging table. A static helper posts form fields and files as multipart/form-data and returns
 * the response body.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;
using System.IO;
using DataRun;

public class DBHelperSqlServer
{
    /// <summary>
    /// Every command of this instance runs on this single connection, and each method closes it
    /// again once its command finishes.
    /// </summary>
    private SqlConnection connection = null;
    //数据库连接字符串
    private string _connStr;
    public DBHelperSqlServer(string connectionString)
    {

        connection = new SqlConnection(connectionString);

        // The raw string is kept as well because SqlBulkCopy in BatchInsertUpdate opens its own
        // connection from it rather than using the shared one.
        _connStr = connectionString;
    }
    /// <summary>
    ///打开数据库
    /// </summary> 
    public bool Open(SqlCommand cmd)
    {
        // Returns false only when opening threw; an open or still-connecting connection is left
        // untouched and counts as success.
        bool rtnVal = true;
        try
        {
            // A broken connection has to be closed before Open will accept it again.
            if (cmd.Connection.State == ConnectionState.Broken)
            {
                cmd.Connection.Close();
                cmd.Connection.Open();
            }
            else if (cmd.Connection.State == ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
        }
        catch (System.Exception ex)
        {
            rtnVal = false;
            Log.AddErrorLog("Open", ex);
        }
        return rtnVal;
    }
    /// <summary>
    /// 关闭数据库连接
    /// </summary>
    public void Close(SqlCommand cmd)
    {
        try
        {
            // An already closed connection is skipped, and a failure is logged but not thrown, so
            // a finally block calling this keeps the caller's own result or exception.
            if (cmd.Connection.State != ConnectionState.Closed)
            {
                cmd.Connection.Close();
            }
        }
        catch (System.Exception ex)
        {
            Log.AddErrorLog("Close", ex);
        }
    }

    /// <summary>
    /// 执行sql语句，返回true表示成功，false失败
    /// </summary>
    public bool ExecuteNonQuery(string safeSql)
    {
        //受影响行数
        int rtnVal = -1;
        SqlCommand cmd = new SqlCommand(safeSql, connection);
        try
        {
            // Opens directly rather than through Open, so a failure to open is caught and logged
            // the same way as a failing statement.
            cmd.Connection.Open();
            rtnVal = cmd.ExecuteNonQuery();
        }
        catch (System.Exception ex)
        {
            Log.AddErrorLog("ExecuteNonQuery", ex);
        }
        finally
        {
            Close(cmd);
        }
        // True only when at least one row was affected. A failure leaves -1, and statements that
        // report no row count, such as DDL, also return -1, so both give false.
        return rtnVal > 0;
    }
    /// <summary>
    /// 返回表
    /// </summary>
    public DataTable ExecuteSelectCommand(string safeSql)
    {
        //使用非连接结果集取结果
        DataSet rtnVal = new DataSet();
        SqlCommand cmd = new SqlCommand(safeSql,connection);
        try
        {
            // The result of Open is not checked; SqlDataAdapter.Fill opens a closed connection
            // itself and closes it afterwards, so the query is still tried when Open returned
            // false.
            Open(cmd);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            sda.Fill(rtnVal);//此代码执行后均有可能异常
        }
        catch (System.Exception ex)
        {
            Log.AddErrorLog("ExecuteSelectCommand", ex);
            // The statement text is logged next to the exception so the failing query can be seen.
            Log.AddErrorLog("ExecuteSelectCommand", "safeSql:" + safeSql);
        }
        finally
        {
            Close(cmd);
        }
        // Fill errors are logged, not rethrown. If no table was filled, an empty table is returned.
        return rtnVal.Tables.Count > 0 ? rtnVal.Tables[0] : new DataTable();
    }
    /// <summary>
    /// 返回表
    /// </summary>
    /// <param name="sql">sql语句</param>
    /// <param name="values">包含DbParameter对象的集合</param>
    public DataTable ExecuteSelectCommand(string sql, params SqlParameter[] values)
    {
        //使用非连接结果集取结果
        DataSet rtnVal = new DataSet();
        SqlCommand cmd = new SqlCommand(sql, connection);
        try
        {
            // The caller's parameters are attached to this command only for the length of this
            // call.
            cmd.Parameters.AddRange(values);
            Open(cmd);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            sda.Fill(rtnVal);//此代码执行后均有可能异常
        }
        catch (System.Exception ex)
        {
            Log.AddErrorLog("ExecuteSelectCommand", ex);
            Log.AddErrorLog("ExecuteSelectCommand", "sql:" + sql);
        }
        finally
        {
            // Detaching the parameters lets the caller pass the same SqlParameter objects to
            // another command, since a SqlParameter can belong to only one parameter collection at
            // a time.
            cmd.Parameters.Clear();
            Close(cmd);
        }
        return rtnVal.Tables.Count > 0 ? rtnVal.Tables[0] : new DataTable();
    }

    #region 批量保存数据库表   Bulkcopy
    public bool BatchInsertUpdate(DataTable dt, string tableName)
    {
        bool rtnVal = false;
        try
        {
            // Null or empty input returns false without any database call.
            if (dt == null || dt.Rows.Count <= 0)
            {
                return false;
            }
            //新建数据库构造语句           
 
            string sql = "select column_name,data_type,is_nullable from information_schema.columns where table_name = @tableName";
            // Lists each column of the target with its type and nullability, matched by table name
            // alone; on a query error the result is an empty table.
            DataTable dtCol = ExecuteSelectCommand(sql, new SqlParameter("@tableName", tableName ?? string.Empty));
            //创建要保存数据的临时表
            DataTable dtTmp = dt.Clone();
            // columns holds target columns present in the input, and these are set and inserted
            // later; lstFrom holds target columns present in the staging DataTable, including ones
            // added below, and these are bulk-copied.
            List<string> columns = new List<string>();
            List<string> lstFrom = new List<string>();
            for (int i = 0; i < dtCol.Rows.Count; i++)
            {
                string columnName = dtCol.Rows[i]["column_name"].ToString();
                if (dt.Columns.Contains(columnName))//保存要更新的字段
                {
                    columns.Add(columnName);
                }

                //给数据表中没有赋值默认值的字段填空值
                if (dtCol.Rows[i]["is_nullable"].ToString().ToLower() == "no" && !dtTmp.Columns.Contains(columnName))
                {
                    // A NOT NULL target column that the input lacks is appended to the staging
                    // DataTable with a default, so every staging row has a value for it: today's
                    // date as yyyy-MM-dd for datetime and smalldatetime, otherwise "0".
                    System.Data.DataColumn column = new DataColumn();
                    column.ColumnName = columnName;
                    if (dtCol.Rows[i]["data_type"].ToString().ToLower() == "datetime" || dtCol.Rows[i]["data_type"].ToString().ToLower() == "smalldatetime")
                    {
                        column.DefaultValue = System.DateTime.Now.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        column.DefaultValue = "0";
                    }
                    dtTmp.Columns.Add(column);
                }
                if (dtTmp.Columns.Contains(columnName))//保存要插入的字段（用于bulkcopy）
                {
                    lstFrom.Add(columnName);
                }
            }
            string[] cols = columns.ToArray();
            // Key columns come from sp_pkeys. A table without a primary key is logged and rejected
            // below, because both the join and the staging key depend on them.
            string[] primaryKeys = getTablePrimaryKeyfromDatabase(tableName  );//获取主键字段
            string[] keyCols = Array.ConvertAll(primaryKeys, QuoteIdentifier);
            string[] quotedCols = Array.ConvertAll(cols, QuoteIdentifier);
            string table = QuoteIdentifier(tableName);
            string tmpTable = QuoteIdentifier(tableName + "_tmp");

           string pk=string.Empty;
            if (primaryKeys.Length > 0 )
            {
                // With the key on the staging table, an input holding two rows with the same key
                // makes the bulk copy fail, and the whole call then returns false.
                pk = "alter table " + tmpTable + " add constraint " + QuoteIdentifier("pk_#" + tableName) + " primary key (" + string.Join(",", keyCols) + ")";
            }
            else 
            {
                DataRun.Log.AddErrorLog(tableName, "无主键");
                return false;
            }
            //创建临时表
            sql = " if exists (select * from sysobjects where id = object_id('" + tmpTable.Replace("'", "''") + "') and OBJECTPROPERTY(id, 'IsUserTable') = 1) drop table " + tmpTable + "; select top 0 * into " + tmpTable + " from " + table
                +";"+pk;
            // Drops any staging table left from an earlier call, copies the target's columns with
            // no rows by select top 0 into, then adds the key. This result stays in rtnVal only
            // when neither the update nor the insert changes a row.
            rtnVal = ExecuteNonQuery(sql);
           // Collects the datetime and smalldatetime target columns, whose staging DataTable
           // columns are retyped below.
           List<string> dateColumns = new List<string>();
            for (int i = 0; i < dtCol.Rows.Count; i++)
            {
                if (dtCol.Rows[i]["data_type"].ToString().ToLower() == "datetime" || dtCol.Rows[i]["data_type"].ToString().ToLower() == "smalldatetime")
                {
                    dateColumns.Add(dtCol.Rows[i]["column_name"].ToString());
                }
            }
            //临时表列类型指定
            for (int i = 0; i < dtTmp.Columns.Count; i++)
            {
                // DataType can only be changed while the table holds no rows, so this must run
                // before the rows are copied; later string values are then converted to DateTime.
                if (dateColumns.Contains(dtTmp.Columns[i].ColumnName))
                {
                    dtTmp.Columns[i].DataType = typeof(System.DateTime);
                }
                dtTmp.Columns[i].ColumnName = dtTmp.Columns[i].ColumnName.ToUpper();
            }
            //向临时表插入数据
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow drDest = dtTmp.NewRow();
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // Cells are copied by position. This lines up because dtTmp began as a clone
                    // of dt and its extra columns were appended after dt's. Null and empty values
                    // are skipped, so that cell keeps its column default, and the appended columns
                    // always keep theirs.
                    if (!string.IsNullOrEmpty(dt.Rows[i][j].ToString()))
                    {
                        // Values pass as strings and the DataRow converts each one to its column
                        // type; a string that can't be converted throws and the call returns
                        // false.
                        drDest[j] = dt.Rows[i][j].ToString();
                    }
                }
                dtTmp.Rows.Add(drDest);
            }

            //保存web的数据到临时表
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(_connStr))
            {
                // Only target columns present in dtTmp are mapped, each to the same name, so input
                // columns the target lacks are not sent.
                for (int i = 0; i < lstFrom.Count; i++)////只保存要插入的列
                {
                    bulkCopy.ColumnMappings.Add(lstFrom[i], lstFrom[i]);
                }
                // BulkCopyTimeout counts seconds, so 6000 allows 100 minutes.
                bulkCopy.BulkCopyTimeout = 6000;
                bulkCopy.DestinationTableName = tmpTable;
                bulkCopy.WriteToServer(dtTmp);
            }
          
            //更新本库
            StringBuilder sbWhere = new StringBuilder();
            // For keys k1 and k2 this builds " and A.[k1]=B.[k1] and A.[k2]=B.[k2]"; Substring(4)
            // below strips the leading " and".
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                sbWhere.Append(" and A." + keyCols[i] + "=B." + keyCols[i]);
            }
            StringBuilder sbSet = new StringBuilder();
            for (int i = 0; i < cols.Length; i++)
            {
                // Each column adds ",A.[c]=B.[c]", and Substring(1) strips the first comma; with
                // no matching columns Substring(1) throws and the call returns false.
                sbSet.Append(string.Format(",A.{0}=B.{0}", quotedCols[i]));
            }
            //表中数据通过主键存在的话=》更新
            sql = "update A set " + sbSet.ToString().Substring(1) + " from " + table + " A inner join " + tmpTable + " B on " + sbWhere.ToString().Substring(4);
            // Example: for target Orders with key Id and input columns Id and Qty, this runs
            // update A set A.[Id]=B.[Id],A.[Qty]=B.[Qty] from [Orders] A inner join [Orders_tmp] B
            // on A.[Id]=B.[Id].
            bool isExecuted = ExecuteNonQuery(sql);
            if (isExecuted)
            {
                rtnVal = true;
            }
            //表中数据通过主键不存在的话=》插入
            sql = "insert into " + table + " (" + string.Join(",", quotedCols) + ") select " + string.Join(",", quotedCols) + " from " + tmpTable + " B" + " where not exists(select 1 from " + table + " A where " + sbWhere.ToString().Substring(4) + ")";
            // Inserts only staging rows whose key is not yet in the target. Because it runs after
            // the update, each staging row is applied once, either as an update or as an insert.
            isExecuted = ExecuteNonQuery(sql);
            if (isExecuted)
            {
                rtnVal = true;
            }
            //删除临时表
            sql = "drop table " + tmpTable;
            // The result is ignored. If an earlier step throws, this line is not reached, and the
            // staging table remains until the next call's if exists drop.
            ExecuteNonQuery(sql);

        }
        catch (Exception ex)
        {
            Log.AddErrorLog("BatchInsertUpdate", ex);
            rtnVal = false;
        }
        return rtnVal;
    }

    private static string QuoteIdentifier(string name)
    {
        // Wraps the name in brackets and doubles any closing bracket, so a]b becomes [a]]b] and
        // null becomes [].
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }
    #endregion
    #region 通过数据表中表连接的主键==》用 以判断是  更新 还是 插入
    public string[] getTablePrimaryKeyfromDatabase(string TableName)
    {
        // An empty array is returned when the table has no primary key; sp_pkeys gives one row per
        // key column.
        string[] PrimaryKeys = new string[0];
        SqlCommand cmd = null;
        try
        {
            cmd = connection.CreateCommand();
            cmd.CommandText = "exec sys.sp_pkeys @table_name = @tableName";
            cmd.Parameters.AddWithValue("@tableName", TableName ?? string.Empty);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            // Fill opens the closed shared connection and closes it afterwards. Exceptions aren't
            // caught here, so they reach the handler in BatchInsertUpdate.
            sda.Fill(dt);
            sda.Dispose();
            PrimaryKeys = new string[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                PrimaryKeys[i] = dt.Rows[i]["column_name"].ToString();
            }
        }
        finally
        {
            Close(cmd);
        }
        return PrimaryKeys;
    }
    #endregion
}
/// <summary>
/// 文件上传
/// </summary>
public class FileUpload
{
    public FileUpload()
    {

    }
    public static string HttpUploadFileSingle(string url, List<System.Web.HttpPostedFile> listFile, string[] keys, string[] values,string filekey)
    {
        // Sends file parts and then text fields as one multipart/form-data POST body, and returns
        // the response text.
        System.Net.HttpWebRequest httpWebRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
        System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();
        httpWebRequest.CookieContainer = cookieContainer;
        httpWebRequest.AllowAutoRedirect = true;
        httpWebRequest.Method = "POST";

        // The boundary is the current tick count in hexadecimal; every part starts with it and the
        // body ends with it followed by "--".
        string boundary = DateTime.Now.Ticks.ToString("X"); // 随机分隔线

        httpWebRequest.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
        byte[] itemBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
        byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

        System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
        if (listFile != null)
        {
            string fileName = string.Empty;
            // File i is sent under the i-th '|'-separated name, so "a|b" names the first file a
            // and the second b; there must be at least as many names as files.
            string[] filearr = filekey.Split('|');
            for (int i = 0; i < listFile.Count; i++)
            {
                fileName = listFile[i].FileName;

                var headerTemplate = string.Format("Content-Disposition:form-data;name=\"{0}\";filename=\"{1}\"\r\nContent-Type:application/octet-stream\r\n\r\n", filearr[i], fileName);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(headerTemplate);
                System.IO.Stream fileStream = listFile[i].InputStream;
                // Each file is read into memory in full, sized by its stream length, before being
                // written after its boundary and header.
                byte[] buffer = new Byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);
                fileStream.Close();
                requestStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);

                requestStream.Write(headerbytes, 0, headerbytes.Length);

                requestStream.Write(buffer, 0, buffer.Length);
            }
        }

        // keys and values pair up by index, so values needs at least keys.Length entries.
        for (int i = 0; i < keys.Length; i++)
        {
            string formItem = string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", keys[i], values[i]);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formItem);
            requestStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
            requestStream.Write(formitembytes, 0, formitembytes.Length);
        }
        requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
        requestStream.Close();
        System.Net.HttpWebResponse httpWebResponse;
        try
        {
            httpWebResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
        }
        catch (System.Net.WebException wex)
        {
            // On an HTTP error status the error response is read instead, so its body is returned
            // rather than an exception.
            httpWebResponse = (System.Net.HttpWebResponse)wex.Response;

        }
        System.IO.Stream responseStream = httpWebResponse.GetResponseStream();
        StreamReader streamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8);
        string responseText = streamReader.ReadToEnd();
        return responseText;
    }
    public static string HttpUploadFileSingle(string url, List<System.Web.HttpPostedFile> listFile, string[] keys, string[] values, string[] filekeys)
    {
        // Works like the overload above, except that file i takes its field name from filekeys[i].
        System.Net.HttpWebRequest httpWebRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
        System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();
        httpWebRequest.CookieContainer = cookieContainer;
        httpWebRequest.AllowAutoRedirect = true;
        httpWebRequest.Method = "POST";

        string boundary = DateTime.Now.Ticks.ToString("X"); // 随机分隔线
        httpWebRequest.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
        byte[] itemBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
        byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

        System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
        if (listFile != null)
        {
            string fileName = string.Empty;
            for (int i = 0; i < listFile.Count; i++)
            {
                fileName = listFile[i].FileName;
                var headerTemplate = string.Format("Content-Disposition:form-data;name=\"{0}\";filename=\"{1}\"\r\nContent-Type:application/octet-stream\r\n\r\n", filekeys[i], fileName);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(headerTemplate);
                System.IO.Stream fileStream = listFile[i].InputStream;
                byte[] buffer = new Byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);
                fileStream.Close();
                requestStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);

                requestStream.Write(headerbytes, 0, headerbytes.Length);

                requestStream.Write(buffer, 0, buffer.Length);
            }
        }

        for (int i = 0; i < keys.Length; i++)
        {
            string formItem = string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", keys[i], values[i]);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formItem);
            requestStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
            requestStream.Write(formitembytes, 0, formitembytes.Length);
        }
        requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
        requestStream.Close();
        System.Net.HttpWebResponse httpWebResponse;
        try
        {
            httpWebResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
        }
        catch (System.Net.WebException wex)
        {
            httpWebResponse = (System.Net.HttpWebResponse)wex.Response;

        }
        System.IO.Stream responseStream = httpWebResponse.GetResponseStream();
        StreamReader streamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8);
        string responseText = streamReader.ReadToEnd();
        return responseText;
    }

    public static string HttpUploadFileSingle(string url, string[] keys, string[] values)
    {
        // Sends text fields only, in the same multipart format as the overloads above.
        System.Net.HttpWebRequest httpWebRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
        System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();
        httpWebRequest.CookieContainer = cookieContainer;
        httpWebRequest.AllowAutoRedirect = true;
        httpWebRequest.Method = "POST";

        string boundary = DateTime.Now.Ticks.ToString("X"); // 随机分隔线
        httpWebRequest.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
        byte[] itemBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
        byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

        System.IO.Stream requestStream = httpWebRequest.GetRequestStream();

        for (int i = 0; i < keys.Length; i++)
        {
            string formItem = string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", keys[i], values[i]);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formItem);
            requestStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
            requestStream.Write(formitembytes, 0, formitembytes.Length);
        }
        requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
        requestStream.Close();
        System.Net.HttpWebResponse httpWebResponse;
        try
        {
            httpWebResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
        }
        catch (System.Net.WebException wex)
        {
            httpWebResponse = (System.Net.HttpWebResponse)wex.Response;

        }
        System.IO.Stream responseStream = httpWebResponse.GetResponseStream();
        StreamReader streamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8);
        string responseText = streamReader.ReadToEnd();
        return responseText;
    }
}
