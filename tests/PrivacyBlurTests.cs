/*
 * Checks PrivacyBlur.Apply on a checkerboard photo. It measures detail as the standard deviation
 * of the first channel inside an area, and counts the pixels that differ outside the given areas.
 */
using OpenCvSharp;
using PhotoPrivacyBlur.Services;
using Xunit;

namespace PhotoPrivacyBlur.Tests
{
    public class PrivacyBlurTests
    {
        // A black and white checkerboard of 2-pixel squares: all fine detail.
        static Mat Checkerboard(int size)
        {
            var photo = new Mat(size, size, MatType.CV_8UC3);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    photo.Set(y, x, (x / 2 + y / 2) % 2 == 0 ? new Vec3b(255, 255, 255) : new Vec3b(0, 0, 0));
            return photo;
        }

        static double Detail(Mat image, Rect area)
        {
            // On the 2-pixel checkerboard this spread is large, while a blurred area drifts toward
            // even gray, so it falls below a tenth of the original.
            Cv2.MeanStdDev(new Mat(image, area), out _, out Scalar std);
            return std.Val0;
        }

        static int ChangedOutside(Mat before, Mat after, params Rect[] areas)
        {
            var diff = new Mat();
            Cv2.Absdiff(before, after, diff);
            foreach (Rect area in areas)
                new Mat(diff, area).SetTo(Scalar.All(0));
            // Reshape(1) turns the three channels into separate single-channel values, so
            // CountNonZero counts every changed channel value.
            return Cv2.CountNonZero(diff.Reshape(1));
        }

        [Fact]
        public void Apply_RemovesTheDetailInsideEachArea_AndLeavesTheRestAndTheInputAlone()
        {
            using Mat photo = Checkerboard(200);
            using Mat original = photo.Clone();
            var face = new Rect(20, 20, 60, 40);
            var plate = new Rect(120, 100, 50, 70);

            using Mat sealedImage = PrivacyBlur.Apply(photo, new[] { face, plate });

            Assert.True(Detail(sealedImage, face) < Detail(original, face) * 0.1);
            Assert.True(Detail(sealedImage, plate) < Detail(original, plate) * 0.1);
            Assert.Equal(0, ChangedOutside(original, sealedImage, face, plate));
            // With no areas given, any difference between the input and its earlier copy would
            // mean Apply wrote into the photo it was passed.
            Assert.Equal(0, ChangedOutside(original, photo));
        }

        [Fact]
        public void Apply_ClipsAreasToThePhoto_AndSkipsAreasWithNothingLeft()
        {
            using Mat photo = Checkerboard(200);
            // Rect(150, 150, 100, 100) clipped to the 200×200 photo becomes this 50×50 rect, so
            // only it may change.
            var inside = new Rect(150, 150, 50, 50);

            using Mat clipped = PrivacyBlur.Apply(photo, new[] { new Rect(150, 150, 100, 100) });
            using Mat untouched = PrivacyBlur.Apply(photo, new[] { new Rect(10, 10, 0, 30), new Rect(300, 300, 20, 20) });

            Assert.True(Detail(clipped, inside) < Detail(photo, inside) * 0.1);
            Assert.Equal(0, ChangedOutside(photo, clipped, inside));
            // A zero-width area and one wholly past the edge both clip to nothing and are skipped,
            // so the result must match the photo.
            Assert.Equal(0, ChangedOutside(photo, untouched));
        }
    }
}
