using System.IO;
using System.Windows.Media.Imaging;
using BravoLia.Printing;

namespace BravoLia.UI
{
    /// <summary>
    /// Turns the PNG made by BravoLia.Printing.QrCodeHelper into an image WPF can show.
    /// </summary>
    public static class QrCodeWpfHelper
    {
        public static BitmapImage GenerateQrCodeBitmap(string text, int pixelsPerModule = 10)
        {
            byte[] png = QrCodeHelper.GenerateQrPngBytes(text, pixelsPerModule);
            var image = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                image.BeginInit();
                // OnLoad decodes the whole PNG during EndInit, so the stream can be disposed when
                // the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
            }
            // Frozen so threads other than the creating one can read it.
            image.Freeze();
            return image;
        }
    }
}
