using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DataRun.Tests
{
    /// <summary>
    /// The store side: UploadFile and DownloadFile through the FTP server, the web service and the store database.
    /// </summary>
    [Collection("stand-ins")]
    public class FtpTests
    {
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

        private static void Clean(params string[] dirs)
        {
            foreach (string dir in dirs)
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        private static string Server(string folder)
        {
            return Path.Combine(Stand.Root, "ftproot", folder, Today);
        }

        [Fact]
        public void UploadFileSendsTheTablesTheWebServiceNamesAndTheLeftovers()
        {
            // A server folder for an earlier day, so the test can check that an old local file
            // goes to its own day's folder.
            string earlierServer = Path.Combine(Stand.Root, "ftproot", "VALNOTROUpload", "20000101");
            Clean(Server("VALNOTROUpload"), earlierServer, Path.Combine(Stand.ExeDir, "UploadFtp"), Path.Combine(Stand.ExeDir, "UploadFtpSuccess"));
            // Two pending rows (TB_FLAG 0) that the run is expected to export in one file.
            Stand.Exec("store", "delete from HYK; insert into HYK (HYKBH,HYKH,XYJF,XFJF,TYBZ,TB_FLAG) values ('K1','H1',5,5,'否',0),('K2','H2',7,7,'否',0)");
            // A leftover in today's local folder with an old timestamp in its name. It is sent as
            // it is; its content "[]" only needs to exist.
            string leftover = Path.Combine(Stand.ExeDir, "UploadFtp", Today, "001-HYK-20000101000000.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(leftover));
            File.WriteAllText(leftover, "[]");
            // one left over from an earlier day, in that day's folder
            string earlier = Path.Combine(Stand.ExeDir, "UploadFtp", "20000101", "001-HYK-20000101000001.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(earlier));
            File.WriteAllText(earlier, "[]");

            Assert.Equal(0, Stand.Run("UploadFile"));

            // Sorted by name, the leftover's 20000101000000 comes before the current timestamp of
            // the new export, so sent[0] is the leftover and sent[1] the export.
            string[] sent = Directory.GetFiles(Server("VALNOTROUpload")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // Only two: the earlier-day file goes to the 20000101 server folder, checked at the
            // end.
            Assert.Equal(2, sent.Length);
            Assert.Equal("001-HYK-20000101000000.txt", sent[0]);
            Assert.Matches(@"^001-HYK-\d{14}\.txt$", sent[1]);
            string json = File.ReadAllText(Path.Combine(Server("VALNOTROUpload"), sent[1]));
            Assert.Contains("\"K1\"", json);
            Assert.Contains("\"K2\"", json);
            // No row may be left unflagged or without TB_RQ.
            Assert.Equal(0, Stand.Query("store", "select * from HYK where TB_FLAG<>1 or TB_RQ is null").Rows.Count);
            Assert.Empty(Directory.GetFiles(Path.Combine(Stand.ExeDir, "UploadFtp", Today)));
            // The leftover and the new export both end up in today's success folder.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Stand.ExeDir, "UploadFtpSuccess", Today)).Length);
            Assert.True(File.Exists(Path.Combine(earlierServer, "001-HYK-20000101000001.txt")));
            Assert.True(File.Exists(Path.Combine(Stand.ExeDir, "UploadFtpSuccess", "20000101", "001-HYK-20000101000001.txt")));
        }

        [Fact]
        public void UploadFileWithAnotherKeyExportsNothing()
        {
            Clean(Server("VALNOTROUpload"));
            Stand.Exec("store", "delete from HYK; insert into HYK (HYKBH,HYKH,XYJF,XFJF,TYBZ,TB_FLAG) values ('K1','H1',5,5,'否',0)");
            // The shipped content is kept so the finally block can put it back even when the run
            // throws.
            string publicIni = Path.Combine(Stand.ExeDir, "public.ini");
            string shipped = File.ReadAllText(publicIni);
            // A freshly generated key pair. Its public part goes from XML to PEM, through
            // RSAPublicKeyFormatRemove and Stand.Des into public.ini, in place of the shipped key.
            RSAKey other = SecurityManager.RSAGenerateKeys();
            string body = SecurityManager.RSAPublicKeyFormatRemove(SecurityManager.RSAPublicKeyXmlToPem(other.PublicKey));
            File.WriteAllText(publicIni, Stand.Des(body));
            try
            {
                Assert.Equal(0, Stand.Run("UploadFile"));
            }
            finally
            {
                File.WriteAllText(publicIni, shipped);
            }
            // Passes when the server folder is absent or empty: nothing was uploaded.
            Assert.False(Directory.Exists(Server("VALNOTROUpload")) && Directory.GetFiles(Server("VALNOTROUpload")).Length > 0);
            // The row stays pending (TB_FLAG 0).
            Assert.Equal(0, Convert.ToInt32(Stand.Query("store", "select TB_FLAG from HYK").Rows[0][0]));
            Assert.Contains("refused", File.ReadAllText(Path.Combine(Stand.Root, ".stubs", "web.log")));
        }

        [Fact]
        public void DownloadFileImportsOnlyItsOwnShopsFiles()
        {
            // The whole download tree is cleared, not just today's folder, so only the two files
            // written below are on the server.
            Clean(Path.Combine(Stand.Root, "ftproot", "VALNOTRODownload"), Path.Combine(Stand.ExeDir, "DownloadFtp"), Path.Combine(Stand.ExeDir, "DownloadFtpSuccess"));
            // A1 already exists for shop 001 with old values and TB_FLAG 0.
            Stand.Exec("store", "delete from YPDMK; insert into YPDMK (SHOP_ID,YPID,YP_ONLINE_FLAG,YP_IMAGE,TB_FLAG) values ('001','A1','0','old.jpg',0)");
            Directory.CreateDirectory(Server("VALNOTRODownload"));
            // Shop 001's file updates A1 and adds B2. The 002 file (C3) belongs to another shop.
            File.WriteAllText(Path.Combine(Server("VALNOTRODownload"), "001-YPDMK-20261213100000.txt"),
                "[{\"SHOP_ID\":\"001\",\"YPID\":\"A1\",\"YP_ONLINE_FLAG\":\"1\",\"YP_IMAGE\":\"new.jpg\"},{\"SHOP_ID\":\"001\",\"YPID\":\"B2\",\"YP_ONLINE_FLAG\":\"1\",\"YP_IMAGE\":\"\"}]");
            File.WriteAllText(Path.Combine(Server("VALNOTRODownload"), "002-YPDMK-20261213100000.txt"),
                "[{\"SHOP_ID\":\"002\",\"YPID\":\"C3\",\"YP_ONLINE_FLAG\":\"1\",\"YP_IMAGE\":\"\"}]");

            Assert.Equal(0, Stand.Run("DownloadFile"));

            // Only shop 002's file is left on the server, so 001's file was taken.
            Assert.Equal(new[] { "002-YPDMK-20261213100000.txt" }, Directory.GetFiles(Server("VALNOTRODownload")).Select(Path.GetFileName).ToArray());
            Assert.True(File.Exists(Path.Combine(Stand.ExeDir, "DownloadFtpSuccess", Today, "001-YPDMK-20261213100000.txt")));
            var rows = Stand.Query("store", "select YPID,YP_ONLINE_FLAG,YP_IMAGE,TB_FLAG from YPDMK order by YPID").Rows;
            // Two rows: A1 and B2. C3 from shop 002 was not imported.
            Assert.Equal(2, rows.Count);
            // A1 took the file's flag and image and was marked TB_FLAG 1.
            Assert.Equal("A1|1|new.jpg|1", string.Join("|", rows[0].ItemArray));
            // DataColumnCollection falls back to a case-insensitive match when no column has the
            // exact name, so ypid finds the column however it is cased.
            Assert.Equal("B2", rows[1]["ypid"]);
        }
    }
}
