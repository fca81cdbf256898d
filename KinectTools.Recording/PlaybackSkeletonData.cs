using System.Collections.Generic;
using System.IO;
using KinectTools.Shared;
using Newtonsoft.Json;

namespace KinectTools.Recording
{
    /// <summary>
    /// The skeletons of the recording being played back.
    /// </summary>
    public class PlaybackSkeletonData
    {
        private List<SerializableSkeletonData> skeletons = new List<SerializableSkeletonData>();

        public int Count
        {
            get { return skeletons.Count; }
        }

        /// <summary>
        /// frame must lie in 0..Count-1, otherwise the list throws.
        /// </summary>
        public SerializableSkeletonData this[int frame]
        {
            get { return skeletons[frame]; }
        }

        /// <summary>
        /// Reads a recording file in place of the one loaded before.
        /// </summary>
        public void LoadFromFile(string filePath)
        {
            // Expects the JSON array that RecordingSkeletonData.StoreDataToFile writes. It
            // replaces the list but leaves the caller's frame index alone.
            skeletons = JsonConvert.DeserializeObject<List<SerializableSkeletonData>>(File.ReadAllText(filePath));
        }
    }
}
