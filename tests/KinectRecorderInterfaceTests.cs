/*
 * Tests KinectRecorderInterface end to end on the sensor that the frames file named by
 * KINECT_FRAMES describes. xUnit makes a new instance per test, so the constructor gives each test
 * its own folder and frames file and resets the process-wide variable. Pump runs this thread's
 * messages until a condition holds, Press feeds hotkeys through the message filters, and
 * ReadHeadsAndRightHands reads a saved take back for comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using KinectTools.Recording;
using Microsoft.Research.Kinect.Nui;
using Xunit;

namespace KinectTools.Recording.Tests
{
    /// <summary>
    /// Drives KinectRecorderInterface as a WinForms program does: the sensor stand-in's frames and the playback
    /// timer reach it through this thread's messages. Every recorder keeps its hotkey filter for the rest of the
    /// process, so a later test's keys reach it too; each test's folder holds an empty take to play.
    /// </summary>
    public class KinectRecorderInterfaceTests
    {
        /// <summary>
        /// A fresh folder per instance; the trailing slash matters because the tests build paths by
        /// appending file names.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        public KinectRecorderInterfaceTests()
        {
            Directory.CreateDirectory(directory);
            // With recording_001 taken, the first new take in a test is saved as recording_002.
            File.WriteAllText(directory + "recording_001.dat", "[]");
            // Three frames, cycled: a head only, an empty line where nobody is tracked, and a head
            // with both hands; positions not listed read as 0, 0, 0.
            File.WriteAllText(directory + "frames.txt", "Head 0.1 0.5 2\n\nHead 0.2 0.6 2.1 HandLeft -0.3 0.1 1.9 HandRight 0.3 0.1 1.9\n");
            // Set in every constructor because a test below changes or clears it, and the variable
            // is shared by the whole process.
            Environment.SetEnvironmentVariable("KINECT_FRAMES", directory + "frames.txt");
        }

        [Fact]
        public void SensorFramesReachTheCallerUntilUnitialize()
        {
            var recorder = NewRecorder();
            int skeletonFrames = 0;
            ImageFrame depthFrame = null, colorFrame = null;
            recorder.SkeletonFrameReady += (sender, e) => skeletonFrames++;
            recorder.DepthFrameReady += (sender, e) => depthFrame = e.ImageFrame;
            recorder.ImageFrameReady += (sender, e) => colorFrame = e.ImageFrame;
            recorder.InitializeSensor(ImageResolution.Resolution320x240, ImageResolution.Resolution640x480);
            Pump(() => skeletonFrames > 2 && depthFrame != null && colorFrame != null);

            Assert.Equal(KinectRecorderStatus.Idle, recorder.Status);
            // The depth stream takes the first resolution given and the colour stream the second.
            Assert.Equal(320, depthFrame.Image.Width);
            Assert.Equal(640, colorFrame.Image.Width);
            recorder.Unitialize();
            // The sleep and DoEvents let frames posted before Unitialize run; only then is the
            // count taken, and 200 ms later, about six 33 ms ticks, it must not have grown.
            Thread.Sleep(100);
            Application.DoEvents();
            int framesAtUnitialize = skeletonFrames;
            Thread.Sleep(200);
            Application.DoEvents();
            Assert.Equal(framesAtUnitialize, skeletonFrames);

            var depthOnly = NewRecorder();
            colorFrame = depthFrame = null;
            depthOnly.DepthFrameReady += (sender, e) => depthFrame = e.ImageFrame;
            depthOnly.ImageFrameReady += (sender, e) => colorFrame = e.ImageFrame;
            // With one resolution only the depth stream opens, so no colour frame arrives.
            depthOnly.InitializeSensor(ImageResolution.Resolution640x480);
            Pump(() => depthFrame != null);
            Assert.Equal(640, depthFrame.Image.Width);
            Assert.Null(colorFrame);
            depthOnly.Unitialize();
        }

        [Fact]
        public void AFailingSensorLeavesTheRecorderNotConnected()
        {
            // A frames file that does not exist makes the sensor fail to start; the recorder then
            // stays NotConnected and refuses to record.
            Environment.SetEnvironmentVariable("KINECT_FRAMES", directory + "missing.txt");
            var recorder = NewRecorder();
            recorder.InitializeSensor(ImageResolution.Resolution320x240);
            Assert.Equal(KinectRecorderStatus.NotConnected, recorder.Status);
            recorder.StartRecording();
            Assert.Equal(KinectRecorderStatus.NotConnected, recorder.Status);

            // With the variable cleared there is no sensor at all, and the test expects Idle
            // rather than NotConnected.
            Environment.SetEnvironmentVariable("KINECT_FRAMES", null);
            var withoutSensor = NewRecorder();
            withoutSensor.InitializeSensor(ImageResolution.Resolution320x240);
            Assert.Equal(KinectRecorderStatus.Idle, withoutSensor.Status);
            withoutSensor.Unitialize();
        }

        [Fact]
        public void RecordingSavesTheTrackedSkeletonsToTheNextFreeFile()
        {
            var recorder = NewRecorder();
            int frames = 0;
            var recordedJoints = new List<Vector>();
            // Collects the head and right hand of every tracked first skeleton seen while
            // recording; the empty line in the frames file gives untracked frames that are left
            // out.
            recorder.SkeletonFrameReady += (sender, e) =>
            {
                frames++;
                SkeletonData skeleton = e.SkeletonFrame.Skeletons[0];
                if (recorder.Status == KinectRecorderStatus.Recording && skeleton.TrackingState == SkeletonTrackingState.Tracked)
                {
                    recordedJoints.Add(skeleton.Joints[JointID.Head].Position);
                    recordedJoints.Add(skeleton.Joints[JointID.HandRight].Position);
                }
            };
            recorder.InitializeSensor(ImageResolution.Resolution320x240);

            recorder.StartRecording();
            // Frame counts mark the phases: record until frame 4, pause until frame 8, record
            // again until frame 12; frames seen in the pause must not reach the file.
            Pump(() => frames > 3);
            recorder.PlayPauseRecording();
            Assert.Equal(KinectRecorderStatus.RecordingPaused, recorder.Status);
            Pump(() => frames > 7);
            recorder.PlayPauseRecording();
            Pump(() => frames > 11);
            recorder.StopRecording();
            Assert.Equal(KinectRecorderStatus.Idle, recorder.Status);
            // Compared element by element in head, right hand order, as ReadHeadsAndRightHands
            // returns them.
            Assert.Equal(recordedJoints, ReadHeadsAndRightHands(directory + "recording_002.dat"));

            recordedJoints.Clear();
            recorder.StartRecording();
            Pump(() => frames > 15);
            recorder.StopRecording();
            Assert.Equal(recordedJoints, ReadHeadsAndRightHands(directory + "recording_003.dat"));

            // A take stopped before any frame came is not written, so no recording_004 appears.
            recorder.StartRecording();
            recorder.StopRecording();
            Assert.False(File.Exists(directory + "recording_004.dat"));
            recorder.Unitialize();
        }

        [Fact]
        public void ExistingRecordsListsTheFolderInNumberOrder()
        {
            // recording_2 lacks the three-digit number and notes.dat the name, so neither is
            // listed; 010 sorts after 002 by number.
            foreach (string name in new[] { "recording_010.dat", "recording_002.dat", "recording_2.dat", "notes.dat" })
            { File.WriteAllText(directory + name, "[]"); }
            var recorder = NewRecorder();
            Assert.Equal(new[] { "recording_001.dat", "recording_002.dat", "recording_010.dat" }, recorder.ExistingRecords);
            Assert.Equal("recording_010.dat", recorder.PlayBackSkeletonName);

            Directory.CreateDirectory(directory + "other");
            File.WriteAllText(directory + "other/recording_005.dat", "[]");
            recorder.RecordDirectory = directory + "other/";
            Assert.Equal(new[] { "recording_005.dat" }, recorder.ExistingRecords);
            recorder.RecordDirectory = directory;
            // A folder that does not exist gives an empty list rather than an exception.
            Assert.Empty(new KinectRecorderInterface(directory + "new/").ExistingRecords);
        }

        [Fact]
        public void PlaybackRaisesTheRecordedSkeletonsOneATickAndEndsIdle()
        {
            // Writes a three-frame take whose head X is 1, 2, 3 as recording_002 before the
            // recorder is made, so it is the latest recording.
            var take = new RecordingSkeletonData();
            for (int i = 1; i <= 3; i++)
            {
                var skeleton = new SkeletonData();
                skeleton.Joints[JointID.Head] = new Joint { ID = JointID.Head, Position = new Vector { X = i } };
                take.Add(skeleton);
            }
            take.StoreDataToFile(directory + "recording_002.dat");
            var recorder = NewRecorder();
            var heads = new List<float>();
            recorder.PlaybackSkeletonDataReady += (sender, e) => heads.Add(e.serializableSkeletonData.Joints[(int)JointID.Head].Position.X);

            // Rate 5 slows the ticks enough that the run, with its 250 ms pause, lasts at least
            // 800 ms, which the timing assert checks.
            recorder.PlabackRate = 5;
            var watch = Stopwatch.StartNew();
            recorder.StartPlayback();
            Pump(() => heads.Count == 1);
            recorder.PlayPausePlayback();
            Assert.Equal(KinectRecorderStatus.PlayingPaused, recorder.Status);
            // No head may arrive during the pause even though this thread's messages are run.
            Thread.Sleep(250);
            Application.DoEvents();
            Assert.Single(heads);
            recorder.PlayPausePlayback();
            Pump(() => recorder.Status == KinectRecorderStatus.Idle);
            Assert.Equal(new[] { 1f, 2f, 3f }, heads);
            Assert.True(watch.ElapsedMilliseconds >= 800);

            heads.Clear();
            // A bare file name from the folder works as well as a full path; the stopped run adds
            // one head and the full run three, giving 1, 1, 2, 3.
            recorder.StartPlayback("recording_002.dat");
            Pump(() => heads.Count == 1);
            recorder.StopPlayback();
            Assert.Equal(KinectRecorderStatus.Idle, recorder.Status);
            recorder.StartPlayback(directory + "recording_002.dat");
            Pump(() => recorder.Status == KinectRecorderStatus.Idle);
            Assert.Equal(new[] { 1f, 1f, 2f, 3f }, heads);

            // With no recordings in its folder, StartPlayback leaves the recorder Idle.
            var withoutRecordings = new KinectRecorderInterface(directory + "empty/");
            withoutRecordings.StartPlayback();
            Assert.Equal(KinectRecorderStatus.Idle, withoutRecordings.Status);
        }

        [Fact]
        public void HotkeysRunRecordingAndPlayback()
        {
            var recorder = NewRecorder();
            // Each status is read straight after its key: Press runs no other messages, so no
            // playback tick can end the take between the two F8 presses.
            var keys = new[] { Keys.F9, Keys.F10, Keys.F10, Keys.F9, Keys.F8, Keys.F7, Keys.F7, Keys.F8 };
            var expected = new[]
            {
                KinectRecorderStatus.Recording, KinectRecorderStatus.RecordingPaused, KinectRecorderStatus.Recording, KinectRecorderStatus.Idle,
                KinectRecorderStatus.Playing, KinectRecorderStatus.PlayingPaused, KinectRecorderStatus.Playing, KinectRecorderStatus.Idle
            };
            Assert.Equal(expected, keys.Select(key => Press(recorder, key)).ToArray());

            // After remapping, the old record key F9 does nothing and R starts recording.
            recorder.RecordHotKey = Keys.R;
            Assert.Equal(KinectRecorderStatus.Idle, Press(recorder, Keys.F9));
            Assert.Equal(KinectRecorderStatus.Recording, Press(recorder, Keys.R));
        }

        /// <summary>
        /// A recorder on this test's folder, made after a WinForms synchronization context as a window would be.
        /// </summary>
        private KinectRecorderInterface NewRecorder()
        {
            // Installed before construction so the recorder and its sensor post their ticks to
            // this thread, where Pump runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return new KinectRecorderInterface(directory);
        }

        /// <summary>
        /// Runs this thread's messages until the condition holds, for five seconds at the most.
        /// </summary>
        private static void Pump(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after five seconds instead of waiting forever.
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Passes a key-down message through the message filters, as the message loop does.
        /// </summary>
        private static KinectRecorderStatus Press(KinectRecorderInterface recorder, Keys key)
        {
            // 0x100 is WM_KEYDOWN and the key code goes in WParam; KeyboardInterface ORs in
            // Control.ModifierKeys, so with no modifier held the recorder sees the bare key.
            Message message = Message.Create(IntPtr.Zero, 0x100, (IntPtr)key, IntPtr.Zero);
            Application.FilterMessage(ref message);
            return recorder.Status;
        }

        private static IEnumerable<Vector> ReadHeadsAndRightHands(string filePath)
        {
            var take = new PlaybackSkeletonData();
            take.LoadFromFile(filePath);
            // Flattens each frame into head then right hand, the order the recording test
            // collected them in.
            return Enumerable.Range(0, take.Count).SelectMany(frame => new[] { take[frame].Joints[(int)JointID.Head].Position, take[frame].Joints[(int)JointID.HandRight].Position });
        }
    }
}
