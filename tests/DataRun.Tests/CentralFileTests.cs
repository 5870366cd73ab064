using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DataRun.Tests
{
    /// <summary>
    /// The central side's files: WriteFile into VALNOTRODownload, ReadFileToDataBase from VALNOTROUpload.
    /// </summary>
    [Collection("stand-ins")]
    public class CentralFileTests
    {
        /// <summary>
        /// Read once when the class is first used, e.g. "20261213", the same form as the dated
        /// folder names.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

        private static string Server(string folder)
        {
            string dir = Path.Combine(Stand.Root, "ftproot", folder, Today);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return dir;
        }

        [Fact]
        public void WriteFileExportsEachShopsPendingRowsAndFlagsThem()
        {
            // The folder is removed and not created, so Directory.GetFiles below succeeds only if
            // the run created it.
            string dir = Server("VALNOTRODownload");
            // Shop 1 is mapped to YPDMK. A1 is shop 1's pending row. A0 is already flagged
            // (TB_FLAG 1). B1 belongs to shop 2, which has no VALNOTRO_SHOP row, so only A1 is
            // expected in the export.
            Stand.Exec("nst", "delete from VALNOTRO_SHOP; delete from YPDMK; insert into VALNOTRO_SHOP (SHOP_ID,ONLINE_TO_OFFLINE) values (1,'YPDMK');"
                + "insert into YPDMK (SHOP_ID,YPID,YP_ONLINE_FLAG,YP_IMAGE,TB_FLAG) values (1,'A1',1,'a.jpg',0),(1,'A0',1,'',1),(2,'B1',1,'',0)");

            Assert.Equal(0, Stand.Run("WriteFile"));

            string file = Directory.GetFiles(dir).Single();
            // Shop id 1 appears zero-padded as 001, then the table name and a 14-digit timestamp.
            Assert.Matches(@"^001-YPDMK-\d{14}\.txt$", Path.GetFileName(file));
            // Exact text comparison: every value is a JSON string, the keys keep this order, and
            // TB_FLAG and TB_RQ are not exported.
            Assert.Equal("[{\"SHOP_ID\":\"1\",\"YPID\":\"A1\",\"YP_ONLINE_FLAG\":\"1\",\"YP_IMAGE\":\"a.jpg\"}]", File.ReadAllText(file));
            // A0 is excluded because setup flagged it. Single then proves A1, and not B1, was
            // flagged and stamped.
            Assert.Equal("A1", Stand.Query("nst", "select YPID from YPDMK where TB_FLAG=1 and TB_RQ is not null and YPID<>'A0'").Rows.Cast<System.Data.DataRow>().Single()[0]);
        }

        [Fact]
        public void ReadFileToDataBaseUpdatesKnownKeysInsertsNewOnesAndMovesTheFile()
        {
            string dir = Server("VALNOTROUpload");
            // Only clears the success folder, so the move checked at the end finds nothing from
            // earlier runs.
            Server("VALNOTROUploadSuccess");
            Directory.CreateDirectory(dir);
            // K1 starts with XYJF 5, TB_FLAG 1 and no TB_RQ, so the later TB_RQ filter sees it
            // only if the run stamped it.
            Stand.Exec("nst", "delete from HYK; insert into HYK (SHOP_ID,HYKBH,HYKH,XYJF,XFJF,TYBZ,TB_FLAG) values (1,'K1','H1',5,5,'否',1)");
            // The 001 prefix names the shop. K1 is a known key with new points (20), K2 a new key,
            // and neither record carries SHOP_ID.
            File.WriteAllText(Path.Combine(dir, "001-HYK-20261213100000.txt"),
                "[{\"HYKBH\":\"K1\",\"HYKH\":\"H1\",\"XYJF\":\"20\",\"XFJF\":\"20\",\"TYBZ\":\"否\",\"TB_FLAG\":\"0\",\"TB_RQ\":\"\"},"
                + "{\"HYKBH\":\"K2\",\"HYKH\":\"H2\",\"XYJF\":\"3\",\"XFJF\":\"3\",\"TYBZ\":\"否\",\"TB_FLAG\":\"0\",\"TB_RQ\":\"\"}]");

            Assert.Equal(0, Stand.Run("ReadFileToDataBase"));

            var rows = Stand.Query("nst", "select HYKBH,SHOP_ID,XYJF,TB_FLAG from HYK where TB_RQ is not null order by HYKBH").Rows;
            Assert.Equal(2, rows.Count);
            // XYJF went from 5 to 20 and TB_FLAG is 1 although the file says 0. SHOP_ID 1 appears
            // although the records have none; the file name's 001 is the only place it is given.
            Assert.Equal("K1|1|20|1", string.Join("|", rows[0].ItemArray));
            Assert.Equal("K2|1|3|1", string.Join("|", rows[1].ItemArray));
            Assert.Empty(Directory.GetFiles(dir));
            Assert.True(File.Exists(Path.Combine(Stand.Root, "ftproot", "VALNOTROUploadSuccess", Today, "001-HYK-20261213100000.txt")));
        }

        [Fact]
        public void ReadFileToDataBaseKeepsAFileItCannotRead()
        {
            string dir = Server("VALNOTROUpload");
            string success = Server("VALNOTROUploadSuccess");
            Directory.CreateDirectory(dir);
            // listed but not readable: a link whose file is not there yet
            string file = Path.Combine(dir, "001-HYK-20261213100000.txt");
            // A dangling symbolic link made with the Unix ln command. WaitForExit makes sure the
            // link exists before the job lists the folder.
            System.Diagnostics.Process.Start("ln", "-s /nonexistent/datarun \"" + file + "\"").WaitForExit();

            Assert.Equal(0, Stand.Run("ReadFileToDataBase"));

            Assert.Single(Directory.GetFiles(dir));
            // Passes when the success folder is absent or empty: nothing was moved.
            Assert.False(Directory.Exists(success) && Directory.GetFiles(success).Length > 0);
            File.Delete(file);
        }

        [Fact]
        public void ReadFileToDataBaseKeepsTheFileOfATableWithoutPrimaryKey()
        {
            string dir = Server("VALNOTROUpload");
            Directory.CreateDirectory(dir);
            // NOKEY has no primary key, the case the test name points to. Dropping it first clears
            // a table left by an earlier failed run.
            Stand.Exec("nst", "drop table if exists NOKEY; create table NOKEY (NAME varchar(10), SHOP_ID varchar(10), TB_FLAG numeric, TB_RQ timestamp)");
            File.WriteAllText(Path.Combine(dir, "001-NOKEY-20261213100000.txt"), "[{\"NAME\":\"n\"}]");

            Assert.Equal(0, Stand.Run("ReadFileToDataBase"));

            Assert.Single(Directory.GetFiles(dir));
            Assert.Contains("入库sql失败", Stand.ErrorLog());
            // Reached only when the assertions pass; otherwise the drop at the start of the next
            // run removes the table.
            Stand.Exec("nst", "drop table NOKEY");
        }
    }
}
