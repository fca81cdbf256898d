using Microsoft.Research.Kinect.Nui;

namespace KinectTools.Shared
{
    /// <summary>
    /// The joints of one recorded skeleton, as they are stored in a recording file.
    /// Joints is indexed by (int)JointID.
    /// </summary>
    public class SerializableSkeletonData
    {
        /// <summary>
        /// Used when reading recordings back from JSON, after which Joints is filled through its
        /// setter.
        /// </summary>
        public SerializableSkeletonData()
        { }

        public SerializableSkeletonData(SkeletonData skeletonData)
        {
            // One slot per JointID before Count, at index (int)JointID.
            Joints = new Joint[(int)JointID.Count];
            for (int i = 0; i < Joints.Length; i++)
            { Joints[i] = skeletonData.Joints[(JointID)i]; }
        }

        public Joint[] Joints { get; set; }
    }
}
