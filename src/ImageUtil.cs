using System.IO;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace ScreenCast
{
    /// <summary>
    /// Converts between GDI+ bitmaps and WPF bitmap images by encoding to BMP in memory.
    /// </summary>
    class ImageUtil
    {
        //转换Bitmap --> BitmapImage
        public static BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            MemoryStream ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Bmp);
            byte[] buffer = ms.GetBuffer();
            ms.Close();

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // The BitmapImage reads from its own stream over the same bytes, so closing ms above
            // does not affect it.
            image.StreamSource = new MemoryStream(buffer);
            image.EndInit();

            return image;
        }

        //转换BitmapImage --> Bitmap
        public static Bitmap BitmapImageToBitmap(BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);

                // Copying detaches the result from outStream: a GDI+ Bitmap needs its source
                // stream for its whole life, and this one is disposed on return.
                using (Bitmap bitmap = new Bitmap(outStream))
                {
                    return new Bitmap(bitmap);
                }
            }
        }

    }
}
