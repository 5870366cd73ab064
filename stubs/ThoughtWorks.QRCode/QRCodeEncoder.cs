// Replacement for ThoughtWorks.QRCode's QRCodeEncoder, which no registry serves: only the members
// that DataRun calls, handing the encoding on to QRCoder.
using System.Drawing;
using System.Text;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    /// <summary>
    /// Encodes text as a QR code bitmap.
    /// </summary>
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }

        /// <summary>
        /// Data mode; QRCoder picks numeric, alphanumeric or byte mode from the text itself, and byte
        /// mode whenever the text needs it.
        /// </summary>
        public ENCODE_MODE QRCodeEncodeMode { get; set; } = ENCODE_MODE.BYTE;
        /// <summary>Pixels per module.</summary>
        public int QRCodeScale { get; set; } = 4;
        /// <summary>Symbol version 1-40; 0 picks the smallest that fits.</summary>
        public int QRCodeVersion { get; set; } = 7;
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        /// <summary>
        /// The QR code of content, its text encoded as UTF-8 when encoding is UTF-8.
        /// </summary>
        public Bitmap Encode(string content, Encoding encoding)
        {
            QRCodeGenerator.ECCLevel level = (QRCodeGenerator.ECCLevel)(int)QRCodeErrorCorrect;
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, level, encoding is UTF8Encoding, false,
                QRCodeGenerator.EciMode.Default, QRCodeVersion > 0 ? QRCodeVersion : -1))
            using (QRCoder.QRCode code = new QRCoder.QRCode(data))
            {
                return code.GetGraphic(QRCodeScale);
            }
        }
    }
}
