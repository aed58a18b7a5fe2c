// Stand-in for MessagingToolkit.QRCode (not served here): the encoder members the program calls,
// handing the QR code drawing on to ZXing.Net.
using System.Drawing;
using System.Text;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace MessagingToolkit.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ERROR_CORRECTION { L, M, Q, H }

        public int QRCodeScale { get; set; } = 4;
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        public Bitmap Encode(string content, Encoding encoding)
        {
            var options = new QrCodeEncodingOptions
            {
                CharacterSet = encoding.WebName,
                ErrorCorrection = new[] { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H }[(int)QRCodeErrorCorrect],
                Margin = 0
            };
            if (QRCodeVersion > 0)
                options.QrVersion = QRCodeVersion;
            var writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = options };
            options.Width = options.Height = writer.Encode(content).Width * QRCodeScale;
            return writer.Write(content);
        }
    }
}
