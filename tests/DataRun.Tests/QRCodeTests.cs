/*
 * Checks QR code images by decoding them with ZXing's BarcodeReader. One test seeds orders and
 * runs a job that writes order code images under website/Upload. The other calls
 * QRCodeCreate.Create with a red logo, checks pixels around the image centre, and checks that
 * Create returns false when the logo file is missing.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;
using ZXing;

namespace DataRun.Tests
{
    [Collection("stand-ins")]
    public class QRCodeTests
    {
        /// <summary>
        /// Returns null when ZXing finds no code in the image.
        /// </summary>
        private static string Decode(string path)
        {
            using (Bitmap bitmap = new Bitmap(path))
            {
                Result result = new BarcodeReader().Decode(bitmap);
                return result == null ? null : result.Text;
            }
        }

        [Fact]
        public void OrderQRCodeDrawsTheCodeOfEachPaidOrder()
        {
            Stand.Exec("nst", "delete from SALE_ONLINE; insert into SALE_ONLINE (PH,ORDER_FLAG) values ('PH20261213001','1'),('PH20261213000','0')");

            Assert.Equal(0, Stand.Run("OrderQRCode"));

            var rows = Stand.Query("nst", "select PH,CODE_URL from SALE_ONLINE order by PH").Rows;
            // Rows are ordered by PH, so rows[0] is the unpaid '...000' order, whose CODE_URL
            // stays NULL.
            Assert.Equal(DBNull.Value, rows[0]["code_url"]);
            string url = rows[1]["code_url"].ToString();
            // The path starts with the current year and date, e.g. OrderCode/2026/20261213/.
            Assert.StartsWith("OrderCode/" + DateTime.Now.ToString("yyyy/yyyyMMdd") + "/", url);
            // The image under website/Upload must decode to the order number.
            Assert.Equal("PH20261213001", Decode(Path.Combine(Stand.Root, "website", "Upload", url)));
        }

        [Fact]
        public void CreatePutsTheLogoInTheCentreAndFailsWithoutTheLogoFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "datarun-qr");
            Directory.CreateDirectory(dir);
            string logo = Path.Combine(dir, "logo.png"), code = Path.Combine(dir, "code.jpg");
            // A plain red 10x10 logo, so logo pixels are easy to recognise.
            using (Bitmap red = new Bitmap(10, 10))
            {
                using (Graphics g = Graphics.FromImage(red)) g.Clear(Color.Red);
                red.Save(logo);
            }

            Assert.True(QRCodeCreate.Create("https://example.com/order/1", "Byte", "H", logo, code));
            using (Bitmap image = new Bitmap(code))
            {
                // For a 400-pixel-wide image: c is 200, quarter is 100, and the offsets checked
                // are 0, 48 and -48 along the diagonal, all inside a centred logo about a quarter
                // wide.
                int c = image.Width / 2, quarter = image.Width / 4;
                foreach (int d in new[] { 0, quarter / 2 - 2, -(quarter / 2 - 2) })
                {
                    Color p = image.GetPixel(c + d, c + d);
                    Assert.True(p.R > 200 && p.G < 80 && p.B < 80, "not the logo at offset " + d);
                }
                // With the same numbers this is pixel 253, just beyond 250, where a centred logo a
                // quarter wide ends.
                Color outside = image.GetPixel(c + quarter / 2 + 3, c);
                Assert.False(outside.R > 200 && outside.G < 80, "the logo is wider than a quarter");
            }
            // The code still decodes with the logo over its centre, at error correction level H.
            Assert.Equal("https://example.com/order/1", Decode(code));
            Assert.False(QRCodeCreate.Create("x", "Byte", "H", Path.Combine(dir, "missing.png"), code));
        }
    }
}
