// Replacement for Coding4Fun.Kinect.Wpf, which no registry serves: the two extension methods
// that KinectRecordingTest calls, written from their callers.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Research.Kinect.Nui;

namespace Coding4Fun.Kinect.Wpf
{
    public static class KinectExtensions
    {
        /// <summary>
        /// The frame's image as a bitmap: 16-bit grey for depth, 32-bit BGR for colour.
        /// </summary>
        public static BitmapSource ToBitmapSource(this ImageFrame imageFrame)
        {
            PlanarImage image = imageFrame.Image;
            PixelFormat format = image.BytesPerPixel == 2 ? PixelFormats.Gray16 : PixelFormats.Bgr32;
            return BitmapSource.Create(image.Width, image.Height, 96, 96, format, null, image.Bits, image.Width * image.BytesPerPixel);
        }

        /// <summary>
        /// The joint placed on a width x height area: X from -maxSkeletonX..maxSkeletonX to 0..width,
        /// Y from maxSkeletonY..-maxSkeletonY to 0..height, clamped to the edges.
        /// </summary>
        public static Joint ScaleTo(this Joint joint, int width, int height, float maxSkeletonX, float maxSkeletonY)
        {
            Vector position = joint.Position;
            position.X = Scale(position.X, maxSkeletonX, width);
            position.Y = Scale(-position.Y, maxSkeletonY, height);
            joint.Position = position;
            return joint;
        }

        private static float Scale(float value, float maxSkeleton, int size)
        {
            float scaled = (value + maxSkeleton) / (2 * maxSkeleton) * size;
            return Math.Max(0, Math.Min(size, scaled));
        }
    }
}
