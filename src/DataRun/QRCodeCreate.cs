/*
 * Creates a QR code image for a string and saves it to a path, with an optional logo drawn over
 * its centre. The encoding mode and error-correction level are picked from strings. The plain code
 * is saved as a JPEG first. When a logo path is given, the logo is scaled to a square a quarter of
 * the code's width, drawn in the middle, and the image is saved again over the same path. Any
 * exception makes Create return false.
 */
using System;
using System.IO;
using System.Text;

using ThoughtWorks.QRCode.Codec;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


namespace DataRun
{
    public class QRCodeCreate
    {  
        /// <summary>
        /// 生成二维码图片
        /// </summary>
        /// <param name="link">二维码网址</param>
        /// <param name="encoding">二维码数据编码格式</param>
        /// <param name="errorCorrect">二维码错误修正级别</param>
        /// <param name="logopath">带logo图标的二维码logo文件地址(可以为空)</param>
        /// <param name="filePath">二维码文件生成地址</param>
        public static bool Create(string link, string encoding, string errorCorrect, string logopath, string filePath)
        {
            bool rtnVal = true;
            try
            {
                QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
                // An encoding string other than Byte, AlphaNumeric or Numeric leaves the encoder's
                // default mode; the error-correction choice below works the same way.
                if (encoding == "Byte")
                {
                    qrCodeEncoder.QRCodeEncodeMode =QRCodeEncoder.ENCODE_MODE.BYTE;
                }
                else if (encoding == "AlphaNumeric")
                {
                    qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.ALPHA_NUMERIC;
                }
                else if (encoding == "Numeric")
                {
                    qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.NUMERIC;
                }
              
                qrCodeEncoder.QRCodeScale = 4;
                qrCodeEncoder.QRCodeVersion = 0;
                if (errorCorrect == "L")
                {
                    qrCodeEncoder.QRCodeErrorCorrect =QRCodeEncoder.ERROR_CORRECTION.L;
                }
                else if (errorCorrect == "M")
                {
                    qrCodeEncoder.QRCodeErrorCorrect =QRCodeEncoder.ERROR_CORRECTION.M;
                }
                else if (errorCorrect == "Q")
                {
                    qrCodeEncoder.QRCodeErrorCorrect =QRCodeEncoder.ERROR_CORRECTION.Q;
                }
                else if (errorCorrect == "H")
                {
                    qrCodeEncoder.QRCodeErrorCorrect =QRCodeEncoder.ERROR_CORRECTION.H;
                }
                
                Image image = qrCodeEncoder.Encode(link, Encoding.UTF8);
            
                // The plain code is written before the logo step, so if the logo step throws, the
                // file keeps the plain code while Create returns false.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    image.Save(fileStream, ImageFormat.Jpeg);
                }

                //如果logo文件存在，则合并生成带logo的二维码图片
                if (!string.IsNullOrEmpty(logopath))
                {
                    System.Drawing.Image logo = System.Drawing.Image.FromFile(logopath);
                    //定义绘图区域 
                    int bitmap_width = image.Width / 4;
                    // The logo is resized only when it isn't already the target square; for a
                    // 200-pixel-wide code the target is 50 by 50.
                    if (logo.Height != bitmap_width || logo.Width != bitmap_width)
                    {
                        System.Drawing.Image original = logo;
                        logo = KiResizeImage(original, bitmap_width, bitmap_width);
                        // The unscaled logo is released here because the resized copy replaces it.
                        original.Dispose();
                    }
                    Graphics graphics = Graphics.FromImage(image);
                    // Centres the logo: with a 200-pixel image and a 50-pixel logo, x is 100 - 25
                    // = 75.
                    int x = image.Width / 2 - logo.Width / 2;
                    int y = image.Height / 2 - logo.Height / 2;

                    graphics.DrawImage(logo, new Rectangle(x, y, logo.Width, logo.Height), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel);
                   
                    graphics.Dispose();
                    // Saves the composed image over the plain JPEG written earlier.
                    image.Save(filePath);
                    logo.Dispose();
                }
                
                image.Dispose();
            }
            catch (Exception ex)
            {
                // The exception is discarded; the caller only gets false.
                rtnVal = false;
            } 
            return rtnVal;
        }
        
       //调整Logo大小
        private static System.Drawing.Image KiResizeImage(System.Drawing.Image bmp, int newW, int newH)
        {
            try
            {
                // Draws the whole source image into a new bitmap of the requested size using
                // high-quality bicubic interpolation; on any failure it returns null.
                System.Drawing.Image b = new Bitmap(newW, newH);
                Graphics g = Graphics.FromImage(b);
                // 插值算法的质量 
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, new Rectangle(0, 0, newW, newH), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                g.Dispose();
                return b;
            }
            catch
            {
                return null;
            }
        }   
    }

}
