using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using KinectTools.Recording;
using KinectTools.Shared;
using Microsoft.Research.Kinect.Nui;
using Coding4Fun.Kinect.Wpf;

namespace KinectRecordingTest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in InitializeKinectRecorder; the handlers below read it for every frame.
        /// </summary>
        private  KinectRecorderInterface recorder;

        public MainWindow()
        {
            InitializeComponent();
            InitializeKinectRecorder();
        }


        /// <summary>
        /// Initialize Kinect Recorder interface
        /// Subscribes to all called back events:
        ///     PlaybackSkeletonDataReady
        ///     SkeletonFrameReady
        ///     ImageFrameReady
        ///     DepthFrameReady
        /// </summary>
        public void InitializeKinectRecorder()
        {
            // Let the recorder's hotkey filter see this window's keys
            System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();

            // Start the KinectRecorderInterface Object
            recorder = new KinectRecorderInterface();
            // Opens depth at 320x240 and colour at 640x480. With no sensor attached nothing is
            // opened, so no frames arrive and only playback works.
            recorder.InitializeSensor(ImageResolution.Resolution320x240, ImageResolution.Resolution640x480);

            // Add Event Handlers
            recorder.PlaybackSkeletonDataReady += new KinectRecorderInterface.PlaybackFrameHandler(recorder_PlaybackSkeletonDataReady);
            recorder.SkeletonFrameReady += new KinectRecorderInterface.SkeletonFrameHandler(recorder_SkeletonFrameReady);
            recorder.ImageFrameReady += recorder_ImageFrameReady;
            recorder.DepthFrameReady +=new KinectRecorderInterface.DepthFrameHandler(recorder_DepthFrameReady);
            
            // Update Status Label
            statusLabel.Content = recorder.Status.ToString();
            // If this changes the slider's value, playbackRateSlider_ValueChanged runs and writes
            // the same rate back to the recorder.
            playbackRateSlider.Value = recorder.PlabackRate;

            // File names such as recording_001.dat in sorted order. The list is read once, so
            // takes saved later in this run are not added.
            List<string> items = recorder.ExistingRecords;
            foreach (string item in items)
            {
                listBox1.Items.Add(item);
            }
               

        }

        void recorder_DepthFrameReady(object sender, ImageFrameReadyEventArgs imageFrameArgs)
        {
            image1.Source = imageFrameArgs.ImageFrame.ToBitmapSource();
        }

        /// <summary>
        /// Colour frames are received but not shown.
        /// </summary>
        void recorder_ImageFrameReady(object sender, ImageFrameReadyEventArgs imageFrameArgs)
        {

        }

        /// <summary>
        /// SkeletonFrame Ready Event Handler
        /// Takes the last skeleton that is not in NotTracked state and displays its head and hands on canvas1
        /// </summary>
        void recorder_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs skeletonFrameArgs)
        {
            // Stays null when no skeleton is seen, and the ellipses then keep their last
            // positions.
            SkeletonData skeleton = null;
            // Get last skeleton that is being tracked
            foreach (SkeletonData skel in skeletonFrameArgs.SkeletonFrame.Skeletons)
            {
                // Any state other than NotTracked counts here, while the recorder keeps only
                // Tracked skeletons.
                if (skel.TrackingState != SkeletonTrackingState.NotTracked)
                {
                    skeleton = skel;
                }
            }

            // If skeleton is not NULL, show joints
            if (skeleton != null)
            {
                
                // Head
                setEllipsePos(HeadEllipse, skeleton.Joints[JointID.Head]);

                //left Hand
                setEllipsePos(LeftHandEllipse, skeleton.Joints[JointID.HandLeft]);
                
                //right hand
                setEllipsePos(RightHandEllipse, skeleton.Joints[JointID.HandRight]);

            }

            // Update Status Label
            statusLabel.Content = recorder.Status.ToString();
        }

        /// <summary>
        /// Playback Skeleton Event Handler
        /// Updates the skeleton during playback.
        /// </summary>
        void recorder_PlaybackSkeletonDataReady(object sender, SkeletonDataArgs skeletonDataArgs)
        {
            // SerializableSkeletonData stores the recorded Joint Data.
            // See the class definition for more details.
            SerializableSkeletonData skeleton = skeletonDataArgs.serializableSkeletonData;
            
            // Live skeleton frames also move these ellipses, so during playback with someone in
            // view both sources draw.
            if (skeleton != null)
            {
                // Draw the skeletons
                setEllipsePos(HeadEllipse, skeleton.Joints[(int)JointID.Head]);
                // Recorded joints are indexed by (int)JointID, the order SerializableSkeletonData
                // stores them in.
                setEllipsePos(LeftHandEllipse, skeleton.Joints[(int)JointID.HandLeft]);
                setEllipsePos(RightHandEllipse, skeleton.Joints[(int)JointID.HandRight]);
                                
            }

            // Update Status Label
            statusLabel.Content = recorder.Status.ToString();
        }


        /// <summary>
        /// Helper function to set the position of an ellipse on the canvas.
        /// </summary>
        /// <param name="ellipse"></param>
        /// <param name="joint"></param>
        private void setEllipsePos(Ellipse ellipse, Joint joint)
        {
            // The area is 300 units narrower than canvas1. Canvas.SetLeft and SetTop place the
            // ellipse's top-left corner, not its centre, on the scaled point.
            Joint scaledJoint = joint.ScaleTo((int)canvas1.Width-300, (int)canvas1.Height, .5f,.8f);
            Canvas.SetLeft(ellipse, scaledJoint.Position.X);
            Canvas.SetTop(ellipse, scaledJoint.Position.Y);
        }

        /// <summary>
        /// Playback Speed Slider event Handler.
        /// Updates the FPS
        /// </summary>
        private void playbackRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips calls that come before textBlock1 exists, as while InitializeComponent runs;
            // recorder is also still null until InitializeKinectRecorder.
            if (textBlock1 != null)
            {
                textBlock1.Text = "Playback Rate @ " + (int)playbackRateSlider.Value + " FPS";
                // The recorder's timer interval is 1000 / this value in ms, so the rate must be at
                // least 1; 30 FPS gives 33 ms.
                recorder.PlabackRate = (int)playbackRateSlider.Value;
            }
        }

        /// <summary>
        /// Change playback skeleton based on ListBox selection.
        /// </summary>
        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                // Only the parameterless StartPlayback (the playback hotkey) uses this name, so a
                // new selection takes effect at the next start.
                recorder.PlayBackSkeletonName = listBox1.SelectedItem.ToString();
            }
        }

    }
}
