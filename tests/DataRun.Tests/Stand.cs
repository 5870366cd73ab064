using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using Xunit;

namespace DataRun.Tests
{
    /// <summary>
    /// The tests share the stand-ins that stubs/up starts, the databases and the folders: they run one at a time.
    /// </summary>
    [CollectionDefinition("stand-ins", DisableParallelization = true)]
    public class StandIns { }

    /// <summary>
    /// Reaches the stand-ins and runs DataRun.exe as cron would.
    /// </summary>
    public static class Stand
    {
        /// <summary>The checkout: every run's working folder (FileDirServer and WebsiteDirServer are relative to it).</summary>
        public static readonly string Root;
        /// <summary>The folder of DataRun.exe, setting.ini and ErrorLog.</summary>
        public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');

        static Stand()
        {
            string dir = ExeDir;
            while (!File.Exists(Path.Combine(dir, "stubs", "up")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            Root = dir;
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:8888");
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        }

        /// <summary>Runs `mono DataRun.exe jobs...` in Root and returns its exit code.</summary>
        public static int Run(params string[] jobs)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDir, "DataRun.exe") + "\" " + string.Join(" ", jobs))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(180000), "DataRun " + string.Join(" ", jobs) + " did not end");
                return process.ExitCode;
            }
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>Runs PostgreSQL statements on database nst, zhny or store; args are @p0, @p1...</summary>
        public static int Exec(string db, string sql, params object[] args)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection("Host=127.0.0.1;Port=1521;Username=datarun;Database=" + db))
            {
                conn.Open();
                return Command(conn, sql, args).ExecuteNonQuery();
            }
        }

        /// <summary>The rows of a PostgreSQL query on database nst, zhny or store.</summary>
        public static DataTable Query(string db, string sql, params object[] args)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection("Host=127.0.0.1;Port=1521;Username=datarun;Database=" + db))
            {
                conn.Open();
                DataTable dt = new DataTable();
                dt.Load(Command(conn, sql, args).ExecuteReader());
                return dt;
            }
        }

        /// <summary>A value as setting.ini and public.ini keep it: DES with SettingManager's key and IV, Base64.</summary>
        public static string Des(string text)
        {
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                byte[] input = Encoding.UTF8.GetBytes(text);
                ICryptoTransform t = des.CreateEncryptor(Encoding.ASCII.GetBytes(SettingManager.DES_KEY), Encoding.ASCII.GetBytes(SettingManager.DES_IV));
                return Convert.ToBase64String(t.TransformFinalBlock(input, 0, input.Length));
            }
        }

        /// <summary>Today's ErrorLog beside DataRun.exe ("" when there is none).</summary>
        public static string ErrorLog()
        {
            string path = Path.Combine(ExeDir, "ErrorLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
