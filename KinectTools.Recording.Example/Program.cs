/*
 * Runs a KinectRecorderInterface behind an empty WinForms window and prints to the console what it
 * reports. Main builds the window, points the recorder at a folder, starts the sensor and
 * subscribes the handlers, then enters the message loop. The handlers share static fields: the
 * last status printed, and one flag per image stream. A status is printed only when it changes,
 * and it is polled whenever a sensor or playback skeleton arrives.
 */
using System;
using System.Windows.Forms;
using KinectTools.Recording;
using Microsoft.Research.Kinect.Nui;

namespace KinectTools.Recording.Example
{
    /// <summary>
    /// Does the part of the KinectRecordingTest window in a small WinForms window, printing what the window shows:
    /// F9 records and stops, F10 pauses recording, F8 plays the last recording and stops, F7 pauses playback.
    /// </summary>
    public static class Program
    {
        private static KinectRecorderInterface recorder;
        /// <summary>
        /// Null until the first ShowStatus, so that first call always prints the status the
        /// recorder starts in.
        /// </summary>
        private static KinectRecorderStatus? shownStatus;
        /// <summary>
        /// Set once the first depth frame's size is printed; later frames of that stream print
        /// nothing.
        /// </summary>
        private static bool depthShown;
        private static bool colorShown;

        [STAThread]
        public static void Main(string[] args)
        {
            string recordDirectory = args.Length > 0 ? args[0] : "./Recordings/";
            // The Form is built before the recorder, so the WinForms synchronization context that
            // a new control installs on this thread is already current when the sensor starts.
            var window = new Form { Text = "KinectTools.Recording example: F9 F10 F8 F7", Width = 400, Height = 100 };

            recorder = new KinectRecorderInterface(recordDirectory);
            // The first resolution is the depth stream's and the second the colour stream's, as
            // the tests check; given only one, no colour frames come.
            recorder.InitializeSensor(ImageResolution.Resolution320x240, ImageResolution.Resolution640x480);
            recorder.PlaybackSkeletonDataReady += recorder_PlaybackSkeletonDataReady;
            recorder.SkeletonFrameReady += recorder_SkeletonFrameReady;
            recorder.DepthFrameReady += recorder_DepthFrameReady;
            recorder.ImageFrameReady += recorder_ImageFrameReady;

            Console.WriteLine("Recordings: " + string.Join(" ", recorder.ExistingRecords));
            ShowStatus();
            Application.Run(window);
        }

        /// <summary>
        /// Prints the status when it has changed, where the window updates its status label.
        /// </summary>
        private static void ShowStatus()
        {
            if (shownStatus != recorder.Status)
            {
                shownStatus = recorder.Status;
                Console.WriteLine("Status: " + shownStatus);
            }
        }

        /// <summary>
        /// A status changed by a hotkey is printed here or at the next playback skeleton, not at
        /// the moment it changes.
        /// </summary>
        private static void recorder_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs skeletonFrameArgs)
        {
            ShowStatus();
        }

        private static void recorder_DepthFrameReady(object sender, ImageFrameReadyEventArgs imageFrameArgs)
        {
            ShowFirstFrame("Depth", imageFrameArgs.ImageFrame, ref depthShown);
        }

        private static void recorder_ImageFrameReady(object sender, ImageFrameReadyEventArgs imageFrameArgs)
        {
            ShowFirstFrame("Colour", imageFrameArgs.ImageFrame, ref colorShown);
        }

        private static void ShowFirstFrame(string stream, ImageFrame frame, ref bool shown)
        {
            if (!shown)
            {
                shown = true;
                Console.WriteLine("{0} frame: {1}x{2}", stream, frame.Image.Width, frame.Image.Height);
            }
        }

        private static void recorder_PlaybackSkeletonDataReady(object sender, SkeletonDataArgs skeletonDataArgs)
        {
            Joint[] joints = skeletonDataArgs.serializableSkeletonData.Joints;
            Console.WriteLine("Playback: head {0}  left hand {1}  right hand {2}",
                Format(joints[(int)JointID.Head]), Format(joints[(int)JointID.HandLeft]), Format(joints[(int)JointID.HandRight]));
            ShowStatus();
        }

        private static string Format(Joint joint)
        {
            // InvariantCulture keeps a point as the decimal mark on any machine; a head at 0.1,
            // 0.5, 2 prints as (0.10, 0.50, 2.00).
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", joint.Position.X, joint.Position.Y, joint.Position.Z);
        }
    }
}
