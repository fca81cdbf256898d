// Stand-in for the Kinect SDK beta (Microsoft.Research.Kinect.Nui), whose sensor these machines lack:
// the sensor "sees" the skeletons listed in the text file that the environment variable KINECT_FRAMES names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Research.Kinect.Nui
{
    [Flags]
    public enum RuntimeOptions
    {
        UseDepth = 1,
        UseColor = 2,
        UseSkeletalTracking = 4,
    }

    /// <summary>
    /// The sensor. After Initialize it raises a frame about 30 times a second, a line of the frames file a frame,
    /// going round the file until Uninitialize.
    /// </summary>
    public class Runtime
    {
        private readonly string framesPath;
        private List<SkeletonData> frames;
        private SynchronizationContext context;
        private Timer timer;
        private int nextFrame;

        public event EventHandler<ImageFrameReadyEventArgs> DepthFrameReady;
        public event EventHandler<ImageFrameReadyEventArgs> VideoFrameReady;
        public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;

        private Runtime(string framesPath)
        {
            this.framesPath = framesPath;
            DepthStream = new ImageStream(2);
            VideoStream = new ImageStream(4);
            SkeletonEngine = new SkeletonEngine();
        }

        /// <summary>
        /// The attached sensors: one when KINECT_FRAMES names a frames file, none without it.
        /// </summary>
        public static IList<Runtime> Kinects
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("KINECT_FRAMES");
                return path == null ? new Runtime[0] : new[] { new Runtime(path) };
            }
        }

        public ImageStream DepthStream { get; private set; }
        public ImageStream VideoStream { get; private set; }
        public SkeletonEngine SkeletonEngine { get; private set; }

        /// <summary>
        /// Reads the frames file (throwing, as a failing sensor would, when it can't) and starts the frames.
        /// They are raised through the SynchronizationContext current now, or on the timer's thread without one.
        /// </summary>
        public void Initialize(RuntimeOptions options)
        {
            frames = File.ReadAllLines(framesPath).Select(ParseSkeleton).ToList();
            context = SynchronizationContext.Current;
            timer = new Timer(Tick, null, 33, 33);
        }

        public void Uninitialize()
        {
            timer.Dispose();
        }

        private void Tick(object state)
        {
            if (context == null)
            { RaiseFrame(null); }
            else
            { context.Post(RaiseFrame, null); }
        }

        private void RaiseFrame(object state)
        {
            var skeletons = new[] { frames[nextFrame++ % frames.Count], new SkeletonData(), new SkeletonData(), new SkeletonData(), new SkeletonData(), new SkeletonData() };
            if (SkeletonFrameReady != null)
            {
                SkeletonFrameReady(this, new SkeletonFrameReadyEventArgs { SkeletonFrame = new SkeletonFrame { Skeletons = skeletons } });
            }
            DepthStream.RaiseFrame(this, DepthFrameReady);
            VideoStream.RaiseFrame(this, VideoFrameReady);
        }

        /// <summary>
        /// A line is groups of "JointName X Y Z"; an empty line is a frame in which nobody is tracked.
        /// </summary>
        private static SkeletonData ParseSkeleton(string line)
        {
            var skeleton = new SkeletonData();
            string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i += 4)
            {
                var id = (JointID)Enum.Parse(typeof(JointID), tokens[i]);
                var position = new Vector
                {
                    X = float.Parse(tokens[i + 1], CultureInfo.InvariantCulture),
                    Y = float.Parse(tokens[i + 2], CultureInfo.InvariantCulture),
                    Z = float.Parse(tokens[i + 3], CultureInfo.InvariantCulture)
                };
                skeleton.Joints[id] = new Joint { ID = id, Position = position, TrackingState = JointTrackingState.Tracked };
                skeleton.TrackingState = SkeletonTrackingState.Tracked;
            }
            return skeleton;
        }
    }

    /// <summary>
    /// A depth or colour stream: once opened, each frame brings a blank image of the opened resolution.
    /// </summary>
    public class ImageStream
    {
        private readonly int bytesPerPixel;
        private ImageFrame blankFrame;

        internal ImageStream(int bytesPerPixel)
        {
            this.bytesPerPixel = bytesPerPixel;
        }

        public void Open(ImageStreamType streamType, int poolSize, ImageResolution resolution, ImageType imageType)
        {
            int width = resolution == ImageResolution.Resolution320x240 ? 320 : 640;
            var image = new PlanarImage { Width = width, Height = width * 3 / 4, BytesPerPixel = bytesPerPixel };
            image.Bits = new byte[image.Width * image.Height * bytesPerPixel];
            blankFrame = new ImageFrame { Image = image };
        }

        internal void RaiseFrame(Runtime sender, EventHandler<ImageFrameReadyEventArgs> frameReady)
        {
            if (blankFrame != null && frameReady != null)
            {
                frameReady(sender, new ImageFrameReadyEventArgs { ImageFrame = blankFrame });
            }
        }
    }

    /// <summary>
    /// Keeps the smoothing it is given; the stand-in smooths nothing.
    /// </summary>
    public class SkeletonEngine
    {
        public bool TransformSmooth { get; set; }
        public TransformSmoothParameters SmoothParameters { get; set; }
    }
}
