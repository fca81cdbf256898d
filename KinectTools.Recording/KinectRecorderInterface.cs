/*
 * Wraps the first connected Kinect sensor, forwarding its skeleton, depth and color frames as this
 * class's own events and capturing tracked skeletons into a buffer while recording. A single
 * status field acts as a state machine: the public start, stop and pause methods and the global
 * hot keys move it between Idle, Recording, RecordingPaused, Playing and PlayingPaused, with
 * Saving and Loading held only during file work. Stopping a recording writes the buffer to the
 * next free recording_NNN.dat in the record directory. Playback loads a file, and a Windows Forms
 * timer then emits one stored skeleton per tick until the frames run out. The constructor creates
 * the buffers and timer, so it must run before InitializeSensor hooks the sensor events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using Microsoft.Research.Kinect.Nui;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;

namespace KinectTools.Recording
{
    /// <summary>
    /// Saving and Loading last only while a synchronous write or read runs; NotConnected is set
    /// when sensor setup throws, and since every start method needs Idle, it blocks them.
    /// </summary>
    public enum KinectRecorderStatus
    {
        Idle,
        Initializing,
        Recording,
        Playing,
        Saving,
        Loading,
        NotConnected,
        PlayingPaused,
        RecordingPaused,
    }

    public class KinectRecorderInterface
    {
        public delegate void SkeletonFrameHandler(object sender, SkeletonFrameReadyEventArgs skeletonFrameArgs);
        public delegate void PlaybackFrameHandler(object sender, SkeletonDataArgs skeletonDataArgs);
        public delegate void ImageFrameHandler(object sender, ImageFrameReadyEventArgs imageFrameArgs);
        public delegate void DepthFrameHandler(object sender, ImageFrameReadyEventArgs imageFrameArgs);

        /// <summary>
        /// Raised from timer ticks during playback; the tick handler only advances frames while
        /// this event has a subscriber.
        /// </summary>
        public event PlaybackFrameHandler PlaybackSkeletonDataReady;
        public event SkeletonFrameHandler SkeletonFrameReady;
        public event ImageFrameHandler ImageFrameReady;
        public event DepthFrameHandler DepthFrameReady;

        /// <summary>
        /// Stays null when no Kinect is found, which Unitialize checks for.
        /// </summary>
        private Runtime nui;
        private KinectRecorderStatus status;
        private string recordDirectory;
        private string playbackName;
        private List<string> existingRecords;
        private RecordingSkeletonData recordingSkeleton;
        private PlaybackSkeletonData playbackSkeleton;
        /// <summary>
        /// This is the System.Windows.Forms timer, so Tick runs through the UI message loop.
        /// </summary>
        Timer playbackTimer;

        /// <summary>
        /// Paths are built by plain string concatenation with file names, so the directory needs
        /// its trailing slash.
        /// </summary>
        public KinectRecorderInterface()
            : this("./Recordings/")
        { }

        /// <summary>
        /// Starting point for GetNextValidFileName; after each save it holds the name last written,
        /// so later searches count upward from there.
        /// </summary>
        private string recordName = "recording_001.dat";
        private Keys recordHotKey = Keys.F9;
        private Keys playbackHotKey = Keys.F8;
        private Keys pauseRecordingHotKey = Keys.F10;
        private Keys pausePlaybackHotKey = Keys.F7;

        /// <summary>
        /// Frames per second; the timer interval is 1000 / playbackRate in integer milliseconds,
        /// e.g. 30 gives 33 ms, about 30.3 frames per second, and 0 throws DivideByZeroException.
        /// </summary>
        private int playbackRate = 30;
        public readonly int DefaultPlaybackRate = 30;
        /// <summary>
        /// Passed to the skeleton engine by CreateSmoothParameters when a sensor is initialized.
        /// </summary>
        private float Smooth = 0.5f;
        private float Correction = 0.5f;
        private float Prediction = 0.5f;
        private float JitterRadius = 0.5f;
        private float MaxDeviationRadius = 0.4f;

        /// <summary>
        /// Index of the next playback frame; reset to 0 on stop or at the end, but kept while
        /// paused so resuming continues from the same frame.
        /// </summary>
        private int nextFrame = 0;

        /// <summary>
        /// The sensor is not opened here; callers must call InitializeSensor afterwards, and a
        /// NotConnected status set there then persists.
        /// </summary>
        public KinectRecorderInterface(string recordDirectory)
        {
            this.recordDirectory = recordDirectory;

            Initialize();

            status = KinectRecorderStatus.Idle;
        }

        public void StartRecording()
        {
            // Recording starts only from Idle; nui_SkeletonFrameReady then appends tracked
            // skeletons while the status stays Recording.
            if ((status == KinectRecorderStatus.Idle) && (status != KinectRecorderStatus.NotConnected))
            { status = KinectRecorderStatus.Recording; }
        }

        public void StopRecording()
        {
            // Only a running recording can be stopped; a paused one must be resumed first. The
            // write is synchronous on the calling thread.
            if (status == KinectRecorderStatus.Recording && status != KinectRecorderStatus.NotConnected)
            {
                status = KinectRecorderStatus.Saving;
                WriteSkeletonDataToFile();
                status = KinectRecorderStatus.Idle;
            }
        }

        public void StartPlayback()
        {
            // playbackName is the newest record found at construction, or whatever was set through
            // PlayBackSkeletonName; when it is null nothing happens.
            if ((status == KinectRecorderStatus.Idle) && (status != KinectRecorderStatus.NotConnected) && (playbackName != null))
            {
                status = KinectRecorderStatus.Loading;

                playbackSkeleton.LoadFromFile(recordDirectory + playbackName);

                // Recomputed here so a rate changed while idle takes effect.
                playbackTimer.Interval = 1000 / playbackRate;
                playbackTimer.Enabled = true;
                status = KinectRecorderStatus.Playing;
            }
        }

        /// <summary>
        /// Relative names resolve against recordDirectory, e.g. "recording_002.dat" becomes
        /// "./Recordings/recording_002.dat"; a rooted path or one containing "//" loads as given.
        /// playbackName is left unchanged.
        /// </summary>
        public void StartPlayback(string filePath)
        {
            if ((status == KinectRecorderStatus.Idle) && (status != KinectRecorderStatus.NotConnected))
            {
                status = KinectRecorderStatus.Loading;
                if (filePath.Contains("//") || Path.IsPathRooted(filePath))
                {
                    playbackSkeleton.LoadFromFile(filePath);
                }
                else
                {
                    playbackSkeleton.LoadFromFile(recordDirectory + filePath);
                }
                playbackTimer.Interval = 1000 / playbackRate;
                playbackTimer.Enabled = true;
                status = KinectRecorderStatus.Playing;
            }
        }

        public void StopPlayback()
        {
            // Only running playback stops here; a paused playback must be resumed first.
            if (status == KinectRecorderStatus.Playing && status != KinectRecorderStatus.NotConnected)
            {
                nextFrame = 0;
                playbackTimer.Enabled = false;
                status = KinectRecorderStatus.Idle;
            }
        }
        /// <summary>
        /// Toggles between Recording and RecordingPaused; while paused, incoming skeletons are not
        /// stored.
        /// </summary>
        public void PlayPauseRecording()
        {
            if (status == KinectRecorderStatus.Recording && status != KinectRecorderStatus.NotConnected)
            {
                status = KinectRecorderStatus.RecordingPaused;
            }
            else if (status == KinectRecorderStatus.RecordingPaused && status != KinectRecorderStatus.NotConnected)
            {
                status = KinectRecorderStatus.Recording;
            }
        }
        public void PlayPausePlayback()
        {
            if (status == KinectRecorderStatus.Playing && status != KinectRecorderStatus.NotConnected)
            {
				// Stopping the timer without touching nextFrame lets resume continue from the same
				// frame.
				playbackTimer.Enabled = false;
                status = KinectRecorderStatus.PlayingPaused;
            }
            else if (status == KinectRecorderStatus.PlayingPaused && status != KinectRecorderStatus.NotConnected)
            {
                // The interval is re-read so a rate change made during the pause applies on
                // resume.
                playbackTimer.Interval = 1000 / playbackRate;
                playbackTimer.Enabled = true;
                status = KinectRecorderStatus.Playing;
            }
        }
        /// <summary>
        /// Opens depth and skeleton streams only, so ImageFrameReady never fires with this
        /// overload.
        /// </summary>
        public void InitializeSensor(ImageResolution depthResolution)
        {
            RuntimeOptions runtimeOptions = RuntimeOptions.UseDepth | RuntimeOptions.UseSkeletalTracking;
            InitializeKinect(runtimeOptions, depthResolution);
        }

        public void InitializeSensor(ImageResolution depthResolution, ImageResolution colorResolution)
        {
            RuntimeOptions runtimeOptions = RuntimeOptions.UseDepth | RuntimeOptions.UseSkeletalTracking | RuntimeOptions.UseColor;
            InitializeKinect(runtimeOptions, depthResolution, colorResolution);
        }

        /// <summary>
        /// Releases the sensor if one was acquired and does nothing otherwise.
        /// </summary>
        public void Unitialize()
        {
            if (nui != null)
            { nui.Uninitialize(); }
        }

        ////////////////////////////////////////////// Properties ////////////////////////////////////////////////////////

        public Keys RecordHotKey{
            get{return recordHotKey;}
            set{recordHotKey = value;}
        }
        public Keys PlaybackHotKey
        {
            get { return playbackHotKey; }
            set { playbackHotKey = value; }
        }
        public Keys PauseRecordingHotKey
        {
            get { return pauseRecordingHotKey; }
            set { pauseRecordingHotKey = value; }
        }
        public Keys PausePlaybackHotKey
        {
            get { return pausePlaybackHotKey; }
            set { pausePlaybackHotKey = value; }
        }

        public int PlabackRate
        {
            get { return playbackRate; }
            // Applies immediately, even mid-playback, because the timer exists from construction;
            // a value of 0 throws.
            set
            {
                playbackRate = value;
                playbackTimer.Interval = 1000 / playbackRate;
            }
        }
        public string PlayBackSkeletonName
        {
            get { return playbackName; }
            set { playbackName = value; }
        }
        public string RecordDirectory
        {
            get { return recordDirectory; }
            // Setting the directory creates it if needed and rescans records, but leaves
            // playbackName as it was.
            set
            {
                recordDirectory = value;
                existingRecords = GetExistingRecords(recordDirectory);
            }
        }
        public List<string> ExistingRecords
        {
            get { return existingRecords; }
        }
        public KinectRecorderStatus Status { get { return status; } }

        /////////////////////////////// Private Methods /////////////////////////////////

        private void Initialize()
        {
            // The constructor replaces this with Idle once Initialize returns.
            status = KinectRecorderStatus.Initializing;
            // Hot keys arrive through GetKeyPressed and are dispatched by keyboard_GetKeyPressed.
            var keyboard = new KeyboardInterface();
            keyboard.GetKeyPressed += new KeyEventHandler(keyboard_GetKeyPressed);
            recordingSkeleton = new RecordingSkeletonData();
            playbackSkeleton = new PlaybackSkeletonData();
            existingRecords = new List<string>();

            // The list is sorted, so the last entry is the highest number, e.g. recording_001.dat
            // and recording_003.dat give recording_003.dat.
            existingRecords = GetExistingRecords(recordDirectory);
            if (existingRecords.Count > 0)
            { playbackName = existingRecords[existingRecords.Count - 1]; }

            playbackTimer = new Timer();
            playbackTimer.Tick += new EventHandler(playbackTimer_Tick);
        }

        private void WriteSkeletonDataToFile()
        {
            // An empty recording writes no file and leaves recordName unchanged.
            if (recordingSkeleton.Count > 0)
            {
                recordName = GetNextValidFileName();
                recordingSkeleton.StoreDataToFile(recordDirectory + recordName);
            }
        }
        private void LoadRecordedSkeleton()
        {
            LoadRecordedSkeleton(playbackName);
        }
        private void LoadRecordedSkeleton(string AlreadyRecordedSkeleton)
        {
            playbackSkeleton.LoadFromFile(recordDirectory + AlreadyRecordedSkeleton);
        }

        /// <summary>
        /// Counts upward from recordName until a name has no existing file, e.g. with 001 and 002
        /// present it tries 001, then 002, then returns recording_003.dat.
        /// </summary>
        private string GetNextValidFileName()
        {
            string nextRecordName = recordName;

            while (true)
            {
                if (File.Exists(recordDirectory + nextRecordName))
                {
                    // The lookbehind and lookahead limit the match to the three digits alone.
                    var pattern = new Regex(@"(?<=recording_)\d{3}(?=.dat)");
                    var match = pattern.Match(nextRecordName);
                    string nextCount = match.Groups[0].Value;
                    int parsedNextCount = int.Parse(nextCount);
                    parsedNextCount++;

                    // Number of leading zeros needed to keep three digits: 7 gives 2 zeros
                    // ("007"), 42 gives 1 ("042").
                    int updatedCountLength = 3 - parsedNextCount.ToString().ToCharArray().Length;

                    string newSequenceCount = "";

                    while (newSequenceCount.Length < updatedCountLength)
                    { newSequenceCount += "0"; }

                    newSequenceCount += parsedNextCount.ToString();
                    // Swaps in the new digits, turning recording_009.dat into recording_010.dat.
                    nextRecordName = nextRecordName.Replace(nextCount, newSequenceCount);
                    continue;
                }
                else
                    break;
            }
            return nextRecordName;
        }

        private List<string> GetExistingRecords(string specificDirectory)
        {
            var tempRecords = new List<string>();
            // Creating the directory first keeps GetFiles from throwing on a missing folder.
            Directory.CreateDirectory(specificDirectory);
            var directoryFiles = Directory.GetFiles(specificDirectory, "*.dat");
            var pattern = new Regex(@"recording_\d{3}.dat");

            foreach (var records in directoryFiles)
            {
                // The match keeps only the file name from the full path, e.g.
                // "./Recordings/recording_004.dat" yields "recording_004.dat"; .dat files without
                // the pattern give an empty value and are skipped.
                var match = pattern.Match(records);
                var fileName = match.Groups[0].Value;
                if (!string.IsNullOrEmpty(fileName))
                { tempRecords.Add(fileName); }
            }
            // Fixed three-digit numbers make string order match numeric order.
            tempRecords.Sort();
            return tempRecords;
        }
        /// <summary>
        /// Uses only the first sensor; with none attached, nui stays null and status is left
        /// unchanged, while any exception during setup sets NotConnected.
        /// </summary>
        private void InitializeKinect(RuntimeOptions runtimeOptions, ImageResolution depthResolution)
        {
            try
            {
                if (Runtime.Kinects.Count != 0)
                {
                    nui = Runtime.Kinects[0];
                    nui.Initialize(runtimeOptions);
                    // Depth stream opened with a pool of 2 frame buffers.
                    nui.DepthStream.Open(ImageStreamType.Depth, 2, depthResolution, ImageType.Depth);
                    nui.DepthFrameReady += new EventHandler<ImageFrameReadyEventArgs>(nui_DepthFrameReady);
                    nui.SkeletonFrameReady += new EventHandler<SkeletonFrameReadyEventArgs>(nui_SkeletonFrameReady);

                    // CreateSmoothParameters also turns on TransformSmooth before returning the
                    // values.
                    nui.SkeletonEngine.SmoothParameters = CreateSmoothParameters(nui);
                }
            }
            catch (Exception)
            {
                status = KinectRecorderStatus.NotConnected;
            }
        }

        private void InitializeKinect(RuntimeOptions runtimeOptions, ImageResolution depthResolution, ImageResolution colorResolution)
        {
            try
            {
                if (Runtime.Kinects.Count != 0)
                {
                    nui = Runtime.Kinects[0];
                    nui.Initialize(runtimeOptions);
                    nui.DepthStream.Open(ImageStreamType.Depth, 2, depthResolution, ImageType.Depth);
                    nui.DepthFrameReady += new EventHandler<ImageFrameReadyEventArgs>(nui_DepthFrameReady);
                    nui.SkeletonFrameReady += new EventHandler<SkeletonFrameReadyEventArgs>(nui_SkeletonFrameReady);
                    // Color frames reach callers as ImageFrameReady through nui_VideoFrameReady.
                    nui.VideoStream.Open(ImageStreamType.Video, 2, colorResolution, ImageType.Color);
                    nui.VideoFrameReady += new EventHandler<ImageFrameReadyEventArgs>(nui_VideoFrameReady);

                    nui.SkeletonEngine.SmoothParameters = CreateSmoothParameters(nui);
                }
            }
            catch (Exception)
            {
                status = KinectRecorderStatus.NotConnected;
            }
        }

        private TransformSmoothParameters CreateSmoothParameters(Runtime inputNui)
        {
            inputNui.SkeletonEngine.TransformSmooth = true;
            return new TransformSmoothParameters() { Smoothing = Smooth, Correction = Correction, Prediction = Prediction, JitterRadius = JitterRadius, MaxDeviationRadius = MaxDeviationRadius };
        }

        /// <summary>
        /// Each tracked skeleton is stored as its own entry, so a frame with two tracked players
        /// adds two entries; the frame is forwarded to subscribers in every status.
        /// </summary>
        private void nui_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs e)
        {
            SkeletonFrame allSkeletons = e.SkeletonFrame;
            if (status == KinectRecorderStatus.Recording)
            {
                foreach (SkeletonData data in allSkeletons.Skeletons)
                {
                    if (data != null)
                    {
                        if (data.TrackingState == SkeletonTrackingState.Tracked)
                        { recordingSkeleton.Add(data); }
                    }
                }
            }
            if (SkeletonFrameReady != null){
                SkeletonFrameReady(this, e);
            }
        }

        private void nui_VideoFrameReady(object sender, ImageFrameReadyEventArgs e)
        {
            if (ImageFrameReady != null){
                ImageFrameReady(this, e);
            }
        }

        private void nui_DepthFrameReady(object sender, ImageFrameReadyEventArgs e)
        {
            if (DepthFrameReady != null){
                DepthFrameReady(this, e);
            }
        }

        /// <summary>
        /// KeyData includes modifier flags, so Shift+F9 does not match F9. The record and playback
        /// keys act only from Idle or the running state, not while paused.
        /// </summary>
        private void keyboard_GetKeyPressed(object sender, KeyEventArgs e)
        {
            var keyPressed = e.KeyData;
            if (keyPressed == recordHotKey)
            {
                if (status == KinectRecorderStatus.Recording)
                { StopRecording(); }
                else if (status == KinectRecorderStatus.Idle)
                { StartRecording(); }
            }
            else if (keyPressed == playbackHotKey)
            {
                if (status == KinectRecorderStatus.Idle)
                { StartPlayback(); }
                else if (status == KinectRecorderStatus.Playing)
                { StopPlayback(); }
            }
            else if (keyPressed == pausePlaybackHotKey)
            {
                if (status == KinectRecorderStatus.Playing || status == KinectRecorderStatus.PlayingPaused)
                { PlayPausePlayback(); }
            }
            else if (keyPressed == pauseRecordingHotKey)
            {
                if (status ==KinectRecorderStatus.Recording || status == KinectRecorderStatus.RecordingPaused)
                {PlayPauseRecording();}
            }
        }
        /// <summary>
        /// One frame is sent per tick; with no subscriber, nextFrame does not advance and playback
        /// never reaches its end, and after the last frame the timer stops, the index resets and
        /// status returns to Idle.
        /// </summary>
        private void playbackTimer_Tick(object sender, EventArgs e)
        {
            if (PlaybackSkeletonDataReady!=null)
            {
                if (nextFrame < playbackSkeleton.Count)
                {
                    PlaybackSkeletonDataReady(this, new SkeletonDataArgs(playbackSkeleton[nextFrame]));
                    nextFrame++;
                }
                else
                {
                    if(status == KinectRecorderStatus.Playing)
                    {
                        nextFrame = 0;
                        playbackTimer.Enabled = false;
                        status = KinectRecorderStatus.Idle;
                    }
                }
            }
        }
    }
}
