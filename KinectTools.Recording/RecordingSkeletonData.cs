using System.Collections.Generic;
using System.IO;
using KinectTools.Shared;
using Microsoft.Research.Kinect.Nui;
using Newtonsoft.Json;

namespace KinectTools.Recording
{
    /// <summary>
    /// The skeletons of the take being recorded.
    /// </summary>
    public class RecordingSkeletonData
    {
        private readonly List<SerializableSkeletonData> skeletons = new List<SerializableSkeletonData>();

        public int Count
        {
            get { return skeletons.Count; }
        }

        public void Add(SkeletonData skeletonData)
        {
            // Joints are copied when added, so later changes to skeletonData are not recorded.
            skeletons.Add(new SerializableSkeletonData(skeletonData));
        }

        /// <summary>
        /// Writes the take to a recording file as JSON; the next take starts empty.
        /// </summary>
        public void StoreDataToFile(string filePath)
        {
            // An existing file is overwritten. The take is cleared only after a successful write,
            // so it is kept if writing throws.
            File.WriteAllText(filePath, JsonConvert.SerializeObject(skeletons));
            skeletons.Clear();
        }
    }
}
