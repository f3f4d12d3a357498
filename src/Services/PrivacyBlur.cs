using System;
using System.Collections.Generic;
using OpenCvSharp;

namespace PhotoPrivacyBlur.Services
{
    public static class PrivacyBlur
    {
        // Returns a blurred copy; the photo passed in stays as it was, so the Before preview keeps the original.
        public static Mat Apply(Mat photo, IEnumerable<Rect> areas)
        {
            Mat result = photo.Clone();
            var bounds = new Rect(0, 0, photo.Width, photo.Height);
            foreach (Rect area in areas)
            {
                Rect clipped = area & bounds;
                if (clipped.Width <= 0 || clipped.Height <= 0)
                    continue;
                using var region = new Mat(result, clipped);
                // Shrinking to coarse blocks throws the detail away; the blur over them only softens the block edges.
                int block = Math.Max(4, Math.Max(clipped.Width, clipped.Height) / 10);
                using var coarse = new Mat();
                Cv2.Resize(region, coarse, new Size(Math.Max(1, clipped.Width / block), Math.Max(1, clipped.Height / block)), 0, 0, InterpolationFlags.Area);
                Cv2.Resize(coarse, region, region.Size(), 0, 0, InterpolationFlags.Nearest);
                Cv2.GaussianBlur(region, region, new Size(block | 1, block | 1), 0);
            }
            return result;
        }
    }
}
