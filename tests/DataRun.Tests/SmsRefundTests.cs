// SendSms and orderRefundConfirm through stubs/Proxy/proxy.py (the SMS service and WeChat Pay stand-in).
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;
using ZHWYKJ.Office;

namespace DataRun.Tests
{
    /// <summary>
    /// Stand.cs defines this collection with parallel runs disabled, because these tests share the
    /// SMS log, the databases and the error log.
    /// </summary>
    [Collection("stand-ins")]
    public class SmsRefundTests
    {
        /// <summary>
        /// The refund test writes this value into WX_PARAM.MCH_KEY, so it must stay equal to the
        /// key proxy.py uses.
        /// </summary>
        const string MchKey = "datarun-wx-mch-key-0123456789abc"; // proxy.py's default WX_MCH_KEY
        /// <summary>
        /// The clock time when the class loads, as nine digits (for example "142305123"), makes
        /// refund ids and phone numbers new on each run.
        /// </summary>
        static readonly string Tag = DateTime.Now.ToString("HHmmssfff");

        /// <summary>
        /// Returns "" when the log does not exist yet, so a later Substring(before.Length) starts
        /// at 0.
        /// </summary>
        static string Sent()
        {
            string path = Path.Combine(Stand.Root, ".stubs", "sms", "sent.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void SendSmsToARefusedNumberIsFalse()
        {
            // The log grows across runs, so the test snapshots it and checks only what is appended
            // after this point.
            string before = Sent();
            Assert.True(SendSms.sendSms("13800000000", "", "示例商城", "SMS_TEMPLATE_CODE"));
            // The proxy refuses "12345", so sendSms has to report false for it rather than throw.
            Assert.False(SendSms.sendSms("12345", "", "示例商城", "SMS_TEMPLATE_CODE"));
            string added = Sent().Substring(before.Length);
            Assert.Contains("\t13800000000\t示例商城\tSMS_TEMPLATE_CODE\t", added);
            Assert.DoesNotContain("\t12345\t", added);
        }

        [Fact]
        public void SmsSendTextsTheWorkbooksNumbersAndListsThemOnTheSecondSheet()
        {
            // the path SmsSend names, as MONO_IOMAP=all maps it under the working folder
            string path = Path.Combine(Stand.Root, "G:", "示例省", "示例公司", "线下店", "04_设计方案", "发送短信", "短信发送.XLS");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            IWorkbook book = new HSSFWorkbook();
            ISheet sheet = book.CreateSheet("发送前");
            // Row 0 is the header and row 2 has an empty number. With Tag "142305123",
            // Substring(1) gives "42305123" and the number "13942305123" (11 digits).
            string[] tels = { "手机号码", "139" + Tag.Substring(1), "", "138" + Tag.Substring(1) };
            for (int i = 0; i < tels.Length; i++)
            {
                IRow row = sheet.CreateRow(i);
                row.CreateCell(0).SetCellValue(tels[i]);
                // The names n1 and n3 tie each number to its row, so the second sheet can be
                // checked pair by pair.
                row.CreateCell(1).SetCellValue(i == 0 ? "姓名" : "n" + i);
            }
            // The using block closes the stream before the program opens the workbook.
            using (FileStream fs = File.Create(path)) book.Write(fs);
            string before = Sent();

            Assert.Equal(0, Stand.Run("SmsSend"));

            // RemoveEmptyEntries drops the empty piece left after the final newline.
            string[] added = Sent().Substring(before.Length).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Two lines, not three: the empty number in row 2 is skipped, and the remaining texts
            // follow sheet order.
            Assert.Equal(2, added.Length);
            Assert.Contains("\t" + tels[1] + "\t", added[0]);
            Assert.Contains("\t" + tels[3] + "\t", added[1]);
            DataTable after = ExcelManager.GetExcelData(path, "发送后");
            Assert.Equal(new[] { tels[1] + "|n1", tels[3] + "|n3" }, after.Rows.Cast<DataRow>().Select(r => r["手机号码"] + "|" + r["姓名"]).ToArray());
            // Three rows here (rows 1 to 3, with the empty one counted) show that the first sheet
            // is left as written.
            Assert.Equal(3, ExcelManager.GetExcelData(path, "发送前").Rows.Count);
        }

        static void Openssl(string dir, string args)
        {
            var start = new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so a full error pipe
                // cannot stall the wait. The text then goes into the failure message.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "openssl " + args + ": " + err);
            }
        }

        /// <summary>A merchant certificate signed by the stand-in CA, as PKCS#12 in the legacy format Mono reads.</summary>
        static byte[] MerchantCertificate(string password)
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "datarun-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string ca = Path.Combine(Stand.Root, ".stubs", "certs");
                // The new key is unencrypted (-nodes), and its CN equals the MCH_ID inserted
                // below.
                Openssl(dir, "req -newkey rsa:2048 -nodes -subj /CN=1900000109 -keyout key.pem -out req.csr");
                // The serial file ca.srl is created in the temp folder, which is the working
                // directory, so the shared certs folder is not written to.
                Openssl(dir, "x509 -req -in req.csr -CA \"" + Path.Combine(ca, "ca.pem") + "\" -CAkey \"" + Path.Combine(ca, "ca.key")
                    + "\" -CAcreateserial -CAserial ca.srl -days 30 -out cert.pem");
                Openssl(dir, "pkcs12 -export -legacy -in cert.pem -inkey key.pem -passout pass:" + password + " -out cert.p12");
                return File.ReadAllBytes(Path.Combine(dir, "cert.p12"));
            }
            finally
            {
                // This runs even when an openssl step fails, so the private key never stays behind
                // in the temp folder.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The assertion makes every lookup below fail loudly on zero rows or on duplicates.
        /// </summary>
        static DataRow One(string db, string sql)
        {
            DataTable dt = Stand.Query(db, sql);
            Assert.Equal(1, dt.Rows.Count);
            return dt.Rows[0];
        }

        [Fact]
        public void OrderRefundConfirmBooksTheAcceptedRefundAndLeavesTheRefusedOne()
        {
            // What the stand-in sees: total_fee = TOTAL_FEE*100 and refund_fee = REFUND_FEE*100.
            // The accepted one is a full refund (1000 of 1000 fen); the refused one asks 1200 of 1000.
            string ok = "RFOK" + Tag, no = "RFNO" + Tag;
            Stand.Exec("zhny", "delete from WX_PARAM where FLAG_PAYMENT='znxg'");
            // The PKCS#12 bytes go in as parameter @p0, and SSLCERT_PASSWORD must equal the
            // password they were exported with.
            Stand.Exec("zhny", "insert into WX_PARAM (APP_ID,APP_SECRET,MCH_ID,MCH_KEY,SSLCERT,SSLCERT_PASSWORD,NOTIFY_URL,FLAG_PAYMENT,FLAG) "
                + "values ('wx8888888888888888','','1900000109','" + MchKey + "',@p0,'1900000109','','znxg','1')", MerchantCertificate("1900000109"));
            // The refund rows are deleted first, and all five tables are emptied, so no earlier
            // run's rows get confirmed again.
            Stand.Exec("nst", "delete from SALE_ONLINE_BILL_REFUND; delete from SALE_ONLINE; delete from HYK; delete from HYK_FINANCE; delete from HYK_JFJL");
            // Both cards start at 100 points in XYJF and XFJF. Each order below carries JF 10.
            Stand.Exec("nst", "insert into HYK (HYKBH,HYKH,XYJF,XFJF,TYBZ) values ('KOK','HOK','100','100','否'),('KNO','HNO','100','100','否')");
            Stand.Exec("nst", "insert into SALE_ONLINE (PH,SHOP_ID,JF,ORDER_FLAG) values ('PHOK','1','10','3'),('PHNO','1','10','3')");
            // FLAG_CONFIRM '0' marks both refunds as pending. The fees are in yuan: 10.00 becomes
            // 1000 fen and 12.00 becomes 1200.
            Stand.Exec("nst", "insert into SALE_ONLINE_BILL_REFUND (REFUND_ID,REFUND_FEE,PH,TRANSACTION_ID,TOTAL_FEE,HYKBH,FLAG_CONFIRM) values "
                + "('" + ok + "','10.00','PHOK','4200000001','10.00','KOK','0'),('" + no + "','12.00','PHNO','4200000002','10.00','KNO','0')");

            Assert.Equal(0, Stand.Run("orderRefundConfirm"));

            DataRow refund = One("nst", "select FLAG_CONFIRM,REFUND_TRANSACTION_ID from SALE_ONLINE_BILL_REFUND where REFUND_ID='" + ok + "'");
            Assert.Equal("1", refund["FLAG_CONFIRM"].ToString());
            Assert.Equal("50" + ok, refund["REFUND_TRANSACTION_ID"].ToString()); // proxy.py: refund_id = "50" + out_refund_no
            DataRow sale = One("nst", "select REFUND_FLAG,ORDER_FLAG,REFUND_FEE from SALE_ONLINE where PH='PHOK'");
            Assert.Equal("1", sale["REFUND_FLAG"].ToString());
            // ORDER_FLAG moves from 3 to 5 on the refunded order.
            Assert.Equal("5", sale["ORDER_FLAG"].ToString());
            Assert.Equal(10m, Convert.ToDecimal(sale["REFUND_FEE"]));
            DataRow finance = One("nst", "select SHOP_ID,INFO,JE,HYKH,BEIZHU from HYK_FINANCE where PH='PHOK'");
            Assert.Equal("1|销售退货|HOK|微信退款", finance["SHOP_ID"] + "|" + finance["INFO"] + "|" + finance["HYKH"] + "|" + finance["BEIZHU"]);
            Assert.Equal(10m, Convert.ToDecimal(finance["JE"]));
            DataRow points = One("nst", "select JF,SYJF,INFO from HYK_JFJL where PH='PHOK' and HYKBH='KOK'");
            // The order's 10 points are taken back: JF is -10, and SYJF is 100 - 10 = 90.
            Assert.Equal(-10m, Convert.ToDecimal(points["JF"]));
            Assert.Equal(90m, Convert.ToDecimal(points["SYJF"]));
            DataRow card = One("nst", "select XYJF,XFJF from HYK where HYKBH='KOK'");
            // Both card balances drop from 100 to 90, matching SYJF.
            Assert.Equal(90m, Convert.ToDecimal(card["XYJF"]));
            Assert.Equal(90m, Convert.ToDecimal(card["XFJF"]));

            // The refused refund changes nothing: it stays unconfirmed, its order stays at 3, its
            // card stays at 100 and it gets no finance row.
            Assert.Equal("0", One("nst", "select FLAG_CONFIRM from SALE_ONLINE_BILL_REFUND where REFUND_ID='" + no + "'")[0].ToString());
            Assert.Equal("3", One("nst", "select ORDER_FLAG from SALE_ONLINE where PH='PHNO'")[0].ToString());
            Assert.Equal(100m, Convert.ToDecimal(One("nst", "select XYJF from HYK where HYKBH='KNO'")[0]));
            Assert.Equal(0, Stand.Query("nst", "select * from HYK_FINANCE where PH='PHNO'").Rows.Count);
            string log = Stand.ErrorLog();
            // Only the refused refund is written to the error log beside DataRun.exe, identified
            // by its refundId.
            Assert.Contains("refundId:" + no, log);
            Assert.DoesNotContain("refundId:" + ok, log);
        }
    }
}
