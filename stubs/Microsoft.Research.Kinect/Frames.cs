// Stand-in for the Kinect SDK beta (Microsoft.Research.Kinect.Nui): the frames and skeletons that its sensor raises.
using System;
using System.Collections.Generic;

namespace Microsoft.Research.Kinect.Nui
{
    /// <summary>
    /// This stub lists two resolutions; the SDK beta's ImageResolution also has others, such as
    /// 80x60 and 1280x1024.
    /// </summary>
    public enum ImageResolution
    {
        Resolution320x240,
        Resolution640x480,
    }

    public enum ImageStreamType
    {
        Depth,
        Video,
    }

    public enum ImageType
    {
        Depth,
        Color,
    }

    /// <summary>
    /// The SDK beta also has a PositionOnly state here, which this stub lacks.
    /// </summary>
    public enum SkeletonTrackingState
    {
        NotTracked,
        Tracked,
    }

    /// <summary>
    /// The SDK beta also has an Inferred joint state, which this stub lacks.
    /// </summary>
    public enum JointTrackingState
    {
        NotTracked,
        Tracked,
    }

    /// <summary>
    /// The SDK's joints in its order: recorded skeletons are indexed by (int)JointID.
    /// </summary>
    public enum JointID
    {
        HipCenter,
        Spine,
        ShoulderCenter,
        Head,
        ShoulderLeft,
        ElbowLeft,
        WristLeft,
        HandLeft,
        ShoulderRight,
        ElbowRight,
        WristRight,
        HandRight,
        HipLeft,
        KneeLeft,
        AnkleLeft,
        FootLeft,
        HipRight,
        KneeRight,
        AnkleRight,
        FootRight,
        Count,
    }

    public struct Vector
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float W { get; set; }
    }

    public struct Joint
    {
        public JointID ID { get; set; }
        public Vector Position { get; set; }
        public JointTrackingState TrackingState { get; set; }
    }

    /// <summary>
    /// One skeleton; its joints that the sensor doesn't see stay NotTracked at 0, 0, 0.
    /// </summary>
    public class SkeletonData
    {
        public SkeletonData()
        {
            Joints = new Dictionary<JointID, Joint>();
            for (var id = JointID.HipCenter; id < JointID.Count; id++)
            { Joints[id] = new Joint { ID = id }; }
        }

        public SkeletonTrackingState TrackingState { get; set; }
        public Dictionary<JointID, Joint> Joints { get; private set; }
    }

    public class SkeletonFrame
    {
        public SkeletonData[] Skeletons { get; set; }
    }

    public class SkeletonFrameReadyEventArgs : EventArgs
    {
        public SkeletonFrame SkeletonFrame { get; set; }
    }

    public struct PlanarImage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int BytesPerPixel { get; set; }
        public byte[] Bits { get; set; }
    }

    public class ImageFrame
    {
        public PlanarImage Image { get; set; }
    }

    public class ImageFrameReadyEventArgs : EventArgs
    {
        public ImageFrame ImageFrame { get; set; }
    }

    public struct TransformSmoothParameters
    {
        public float Smoothing { get; set; }
        public float Correction { get; set; }
        public float Prediction { get; set; }
        public float JitterRadius { get; set; }
        public float MaxDeviationRadius { get; set; }
    }
}
