/*
 * Carries one played-back skeleton to PlaybackSkeletonDataReady handlers, which read its joints
 * through the public field.
 */
using System;
using KinectTools.Shared;

namespace KinectTools.Recording
{
    /// <summary>
    /// The skeleton of one played-back frame.
    /// </summary>
    public class SkeletonDataArgs : EventArgs
    {
        public SerializableSkeletonData serializableSkeletonData;

        public SkeletonDataArgs(SerializableSkeletonData serializableSkeletonData)
        {
            this.serializableSkeletonData = serializableSkeletonData;
        }
    }
}
