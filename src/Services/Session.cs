/*
 * Holds one photo at a time in static state. SetWorkingImage clears the previous photo and takes
 * ownership of the new image, Seal builds a blurred copy of it with PrivacyBlur.Apply, and Reset
 * disposes both images and clears the previews and name. Seal does nothing until SetWorkingImage
 * has supplied an image.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace PhotoPrivacyBlur.Services
{
    public static class Session
    {
        static Mat? _workingImage;

        public static string SourceName { get; private set; } = "";
        public static BitmapSource? BeforePreview { get; private set; }
        public static BitmapSource? AfterPreview { get; private set; }
        public static Mat? SealedImage { get; private set; }

        // The session owns the image from here on and disposes it on the next photo or Reset.
        public static void SetWorkingImage(Mat image, string name)
        {
            Reset();
            _workingImage = image;
            SourceName = name;
            BeforePreview = image.ToBitmapSource();
        }

        public static void Seal(IEnumerable<Rect> areas)
        {
            if (_workingImage is null) return;
            // Seal can run many times for one photo, so the previous sealed copy is disposed
            // before it is replaced; the working image itself is never changed.
            SealedImage?.Dispose();
            SealedImage = PrivacyBlur.Apply(_workingImage, areas);
            AfterPreview = SealedImage.ToBitmapSource();
        }

        public static void Reset()
        {
            _workingImage?.Dispose();
            SealedImage?.Dispose();
            _workingImage = null;
            SealedImage = null;
            BeforePreview = null;
            AfterPreview = null;
            SourceName = "";
        }
    }
}
