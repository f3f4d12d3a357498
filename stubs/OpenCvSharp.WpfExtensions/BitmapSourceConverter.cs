// Stand-in for the OpenCvSharp4.WpfExtensions package, which the registry here does not serve: only the member the program calls.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        // At 96 dpi one photo pixel is one WPF unit, so the editor's boxes are in photo pixels.
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            PixelFormat format = src.Channels() switch
            {
                1 => PixelFormats.Gray8,
                3 => PixelFormats.Bgr24,
                4 => PixelFormats.Bgra32,
                _ => throw new ArgumentException("Only 1, 3 or 4 channel 8-bit images can be shown.", nameof(src)),
            };
            // A Mat that is part of a larger one ends before stride × height bytes, so it is copied first.
            Mat pixels = src.IsContinuous() ? src : src.Clone();
            try
            {
                int stride = (int)pixels.Step();
                return BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, format, null, pixels.Data, stride * pixels.Height, stride);
            }
            finally
            {
                if (pixels != src)
                    pixels.Dispose();
            }
        }
    }
}
