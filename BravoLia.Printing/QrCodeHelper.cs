/*
 * Renders a string as a PNG QR code through QRCoder at medium error correction and returns the
 * image bytes; pixelsPerModule sets the size of each module in pixels.
 */
using QRCoder;

namespace BravoLia.Printing
{
    public static class QrCodeHelper
    {
        public static byte[] GenerateQrPngBytes(string url, int pixelsPerModule = 10)
        {
            // Blank input is replaced by a fixed placeholder URL, so a code is still produced.
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "https://verify.example";
            }

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
                {
                    using (PngByteQRCode qrCode = new PngByteQRCode(qrCodeData))
                    {
                        return qrCode.GetGraphic(pixelsPerModule);
                    }
                }
            }
        }
    }
}
