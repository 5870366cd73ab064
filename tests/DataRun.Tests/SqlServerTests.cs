// DBHelperSqlServer over the store's SQL Server stand-in: stubs/SqlServer/tds.py, which hands each
// statement to PostgreSQL database store (stubs/sql/store.sql). Each test clears and inserts the rows it needs.
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DataRun.Tests
{
    [Collection("stand-ins")]
    public class SqlServerTests
    {
        // setting.ini's store connection. In the test host, SettingManager and Log would use the host's
        // folder (Application.StartupPath, the SDK's TestHostNetFramework), not Stand.ExeDir.
        static DBHelperSqlServer Store() => new DBHelperSqlServer("server=127.0.0.1;database=store;uid=sa;pwd=datarun");

        // today's ErrorLog of this process, at the path Log.AddErrorLog builds
        static string HostLog()
        {
            string path = Application.StartupPath + @"\ErrorLog" + "/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static string One(string sql) => Stand.Query("store", sql).Rows[0][0].ToString();

        [Fact]
        public void BatchInsertUpdateWithoutPrimaryKeyReturnsFalse()
        {
            Stand.Exec("store", "drop table if exists nokey");
            Stand.Exec("store", "create table nokey (a int, b varchar(10))");
            DataTable dt = new DataTable();
            dt.Columns.Add("A");
            dt.Columns.Add("B");
            dt.Rows.Add("1", "x");

            Assert.False(Store().BatchInsertUpdate(dt, "NOKEY"));

            Assert.Equal("0", One("select count(*) from nokey"));
            Stand.Exec("store", "drop table nokey");
        }

        [Fact]
        public void ExecuteSelectCommandWithBadStatementLogsAndReturnsAnEmptyTable()
        {
            string before = HostLog();

            // the SqlException is logged; the caller gets no rows
            Assert.Equal(0, Store().ExecuteSelectCommand("select * from nosuchtable").Rows.Count);

            string added = HostLog().Substring(before.Length);
            Assert.Contains("ExecuteSelectCommand", added);
            Assert.Contains("nosuchtable", added);
        }
    }
}
