/*
 * Runs DataRun.exe through Stand.Run to check its exit codes, and calls SettingManager, FileTool
 * and DateTime_TimeStamp directly inside the test host. The settings and file tests write into
 * Application.StartupPath, the test host's folder, and remove what they wrote in finally blocks.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DataRun.Tests
{
    [Collection("stand-ins")]
    public class StartTests
    {
        [Fact]
        public void NoJobOrAnUnknownOneExitsWithOne()
        {
            // With no job the run exits with 1. A known job listed next to an unknown one still
            // makes the whole run exit with 1.
            Assert.Equal(1, Stand.Run());
            Assert.Equal(1, Stand.Run("EcouponOver", "NoSuchJob"));
        }

        [Fact]
        public void SettingManagerReadsTheEncryptedIniAndSkipsWhatIsMissing()
        {
            // SettingManager reads setting.ini beside the running executable: here the test host.
            string path = Path.Combine(Application.StartupPath, "setting.ini");
            // Each value is encrypted with Stand.Des. The spaces around one ServerIP test
            // trimming, and there is no section for the ZHNY connection.
            File.WriteAllLines(path, new[] {
                "[OracleDatabase]", "ServerIP=" + Stand.Des("10.1.1.1"), "ServerName=" + Stand.Des("nst"), "UserName=" + Stand.Des("u"), "UserPass=" + Stand.Des("p"),
                "[SqlServerDatabase]", "ServerIP = " + Stand.Des("db") + " ", "ServerName=" + Stand.Des("store"), "UserName=" + Stand.Des("sa"), "UserPass=" + Stand.Des("x"),
                "[FtpInfo]", "FtpIP=" + Stand.Des("ftp"), "FtpPort=" + Stand.Des("port"), "FtpUserName=" + Stand.Des("fu"), "FtpPass=" + Stand.Des("fp"), "FtpDir=" + Stand.Des("/"),
                "FileDirServer=files/", "WebsiteDirServer=web/",
                "[ShopInfo]", "ShopId=" + Stand.Des("007"),
                "[WebService]", "Appcode=" + Stand.Des("abc"), "PathTable=" + Stand.Des("http://h/t"),
            });
            try
            {
                SettingManager s = new SettingManager();
                Assert.Equal("Host=10.1.1.1;Port=1521;User ID=u;Password=p;Service Name=nst", s.OracleConnNST);
                // No ZHNY settings exist, so that connection string stays null instead of being
                // built from empty parts.
                Assert.Null(s.OracleConnZHNY);
                Assert.Equal("server=db;database=store;uid=sa;pwd=x", s.SqlServerConnNST);
                Assert.Equal("ftp", s.FtpIP);
                // The encrypted FtpPort is the word "port", not a number, yet 21 is expected.
                Assert.Equal(21, s.FtpPort);
                Assert.Equal("fp", s.FtpPass);
                // FileDirServer is written in plain text and comes back unchanged.
                Assert.Equal("files/", s.FileDirServer);
                Assert.Equal("007", s.ShopId);
                Assert.Equal("abc", s.Appcode);
                Assert.Equal("http://h/t", s.PathTable);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileToolWritesIntoTheDatedFolder()
        {
            string name = null;
            // The file name comes back through ref name, and the full path is the return value.
            string path = FileTool.WriteFile("001", "HYK", "x", ref name);
            try
            {
                // The name is shop id, underscore, kind, underscore, a 14-digit timestamp, then
                // ".txt".
                Assert.Matches(@"^001_HYK_\d{14}\.txt$", name);
                Assert.Equal(Path.GetFullPath(Path.Combine(Application.StartupPath, "UploadFtp", DateTime.Now.ToString("yyyyMMdd"), name)), Path.GetFullPath(path));
                Assert.Equal("x", File.ReadAllText(path));
            }
            finally
            {
                // Deletes the whole UploadFtp tree, including the dated folder this call created.
                Directory.Delete(Path.Combine(Application.StartupPath, "UploadFtp"), true);
            }
        }

        [Fact]
        public void GetDateTimeCountsSeconds()
        {
            // 86400 seconds is exactly one day after the Unix epoch, compared in local time.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), DateTime_TimeStamp.GetDateTime(86400));
        }
    }
}
