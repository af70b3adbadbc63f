/*
 * Tests MIDIrisAuth end to end with xunit facts that all share one static instance, so parallel
 * test runs are turned off for the assembly. Each test sets what the camera sees by copying an eye
 * image into the camera file, writing a black frame, or deleting the file to unplug it. Ready,
 * CaptureRaw and Capture wrap Init, AutoCapture with GetImage, and the event-driven StartCapture,
 * so the tests themselves only assert outcomes. Failures are checked by comparing the text of
 * GetErrDescription, not numeric codes. The camera file and the init state carry over between
 * tests, so each test first calls Ready, Show or Unplug itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIDIris_Auth.Tests
{
    // One device, one process: the whole run shares one MIDIrisAuth, created as an application creates it,
    // on the stand-in that its constructor extracts. The camera sees the file that MIDIRIS_CAMERA names.
    public class MIDIrisAuthTests
    {
        /// <summary>
        /// The eye images are read from, and the camera file is written into, the folder holding
        /// the test assembly.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Camera = Path.Combine(Folder, "camera.pgm");
        /// <summary>
        /// The static initialiser runs CreateAuth once, on first use of the class, before any test
        /// touches Auth.
        /// </summary>
        static readonly MIDIrisAuth Auth = CreateAuth();

        static MIDIrisAuth CreateAuth()
        {
            // Set before the constructor runs, so the instance is created with the variable
            // already in place.
            Environment.SetEnvironmentVariable("MIDIRIS_CAMERA", Camera);
            return new MIDIrisAuth();
        }

        /// <summary>
        /// Overwrites the camera file with a copy of the named eye image, so tests can switch eyes
        /// at will.
        /// </summary>
        static void Show(string eye) { File.Copy(Path.Combine(Folder, eye), Camera, true); }

        /// <summary>
        /// Writes a binary PGM header for an 8 by 6, 8-bit image followed by 48 zero bytes, giving
        /// an all-black frame that capture tests expect to time out on.
        /// </summary>
        static void ShowBlackFrame() { File.WriteAllBytes(Camera, Encoding.ASCII.GetBytes("P5\n8 6\n255\n").Concat(new byte[48]).ToArray()); }

        /// <summary>
        /// Deleting the file is how tests unplug the camera; File.Delete does not throw when the
        /// file is already gone.
        /// </summary>
        static void Unplug() { File.Delete(Camera); }

        static string Error(int code) { return Auth.GetErrDescription(code); }

        /// <summary>
        /// Shows the eye first so Init finds the camera; a nonzero Init code fails the calling test
        /// right here.
        /// </summary>
        static MIDIris_DEVICE_INFO Ready(string eye = "eye1.pgm")
        {
            Show(eye);
            var info = new MIDIris_DEVICE_INFO();
            Assert.Equal(0, Auth.Init("MIS100V2", ref info));
            return info;
        }

        /// <summary>
        /// Shows the eye, initialises, auto-captures with a 3000 ms timeout, then fetches the same
        /// capture as RAW bytes (640 × 480 bytes, per the GetImage test).
        /// </summary>
        static byte[] CaptureRaw(string eye)
        {
            Ready(eye);
            var iris = new IrisData();
            Assert.Equal(0, Auth.AutoCapture(out int quality, ref iris, 3000));
            Assert.Equal(0, Auth.GetImage(out byte[] raw, IMAGE_FORMAT.RAW, 0));
            return raw;
        }

        /// <summary>
        /// Starts an asynchronous capture and blocks until OnCaptureCompleted delivers its data.
        /// whileRunning lets a test call into Auth while the capture is still running. The wait
        /// allows timeout + 5000 ms, for example 8000 ms for a 3000 ms capture, so a capture that
        /// ends by timing out still reports its result. The handler is removed in finally so later
        /// tests do not receive this completion.
        /// </summary>
        static CaptureData Capture(int timeout, Action whileRunning = null)
        {
            var done = new TaskCompletionSource<CaptureData>();
            // TrySetResult ignores a second completion instead of throwing. The handler is
            // subscribed before StartCapture so a fast completion is not missed.
            MIDIrisAuth.OnCaptureCompletedDataHandler handler = data => done.TrySetResult(data);
            Auth.OnCaptureCompleted += handler;
            try
            {
                Assert.Equal(0, Auth.StartCapture(timeout));
                whileRunning?.Invoke();
                Assert.True(done.Task.Wait(timeout + 5000), "no OnCaptureCompleted");
                return done.Task.Result;
            }
            finally { Auth.OnCaptureCompleted -= handler; }
        }

        [Fact]
        public void GetSDKVersion_gives_the_version()
        {
            Assert.Equal(0, Auth.GetSDKVersion(out string version));
            // Trailing NUL characters are trimmed so the check sees real characters.
            Assert.NotEmpty(version.TrimEnd('\0'));
        }

        [Fact]
        public void GetSupportedDevices_lists_MIS100V2()
        {
            var devices = new List<string>();
            Assert.Equal(0, Auth.GetSupportedDevices(devices));
            Assert.Equal(new[] { "MIS100V2" }, devices);
        }

        [Fact]
        public void GetConnectedDevices_follows_the_camera()
        {
            var devices = new List<string>();
            Show("eye1.pgm");
            Assert.Equal(0, Auth.GetConnectedDevices(devices));
            Assert.Equal(new[] { "MIS100V2" }, devices);
            Unplug();
            // Cleared so the assertion sees only what the second call reports.
            devices.Clear();
            Assert.Equal(0, Auth.GetConnectedDevices(devices));
            Assert.Empty(devices);
        }

        [Fact]
        public void IsConnected_tells_plugged_unplugged_and_unsupported_apart()
        {
            Show("eye1.pgm");
            // Lower case is accepted here, so the model name matches regardless of case.
            Assert.Equal(0, Auth.IsConnected("mis100v2"));
            Assert.Equal("Device not supported", Error(Auth.IsConnected("MIS999")));
            Unplug();
            Assert.Equal("Device not connected", Error(Auth.IsConnected("MIS100V2")));
        }

        [Fact]
        public void Init_fills_the_device_info_and_fails_unplugged()
        {
            MIDIris_DEVICE_INFO info = Ready();
            Assert.Equal("MIS100V2", info.Model);
            Assert.Equal(640, info.Width);
            Assert.Equal(480, info.Height);
            Assert.NotEmpty(info.SerialNo);
            Unplug();
            Assert.Equal("Device not connected", Error(Auth.Init("MIS100V2", ref info)));
        }

        [Fact]
        public void Init_sets_GetDeviceInfo_and_ModelName_and_a_failed_Init_keeps_them()
        {
            MIDIris_DEVICE_INFO info = Ready();
            Assert.Equal(info, Auth.GetDeviceInfo());
            Assert.Equal("MIS100V2", MIDIrisAuth.ModelName);
            var other = new MIDIris_DEVICE_INFO();
            // A failed Init with an unsupported model must leave the earlier device info and
            // ModelName as they were.
            Assert.NotEqual(0, Auth.Init("MIS999", ref other));
            Assert.Equal(info, Auth.GetDeviceInfo());
            Assert.Equal("MIS100V2", MIDIrisAuth.ModelName);
        }

        [Fact]
        public void GetErrDescription_describes_a_returned_code_and_an_unknown_one()
        {
            string text = Error(Auth.IsConnected("MIS999"));
            Assert.Equal("Device not supported", text);
            // 12345 is not a code the calls above return, and it must get a description different
            // from a known code's.
            Assert.NotEqual(text, Error(12345));
        }

        [Fact]
        public void EnableLogs_writes_failed_calls_into_the_folder_until_turned_off()
        {
            string folder = Path.Combine(Folder, "logs");
            // Starting from an empty folder lets Single() prove that exactly one log file was
            // written.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Assert.Equal(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_ERROR, folder));
            int code = Auth.IsConnected("MIS999");
            Assert.Equal(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_OFF, folder));
            // Logging is off now, so this failure must add no line; the file then holds exactly
            // one line, containing the earlier code.
            Auth.IsConnected("MIS999");
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
            Assert.Contains(code.ToString(), Assert.Single(lines));
            // A folder that does not exist is refused with a nonzero code.
            Assert.NotEqual(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_ERROR, Path.Combine(folder, "missing")));
        }

        [Fact]
        public void OnDeviceDetection_hears_the_camera_go_and_come_back()
        {
            var events = new BlockingCollection<DEVICE_DETECTION_EVENT>();
            // Events for other device names are dropped.
            MIDIrisAuth.OnDeviceDetectionHandler handler = (name, status) => { if (name == "MIS100V2") events.Add(status); };
            Show("eye1.pgm");
            // Gives the camera file time to be noticed before subscribing, so the events that
            // follow come from the unplug and the replug below.
            Thread.Sleep(500);
            Auth.OnDeviceDetection += handler;
            try
            {
                Unplug();
                Assert.True(Heard(events, DEVICE_DETECTION_EVENT.EVENT_DISCONNECTED));
                Show("eye1.pgm");
                Assert.True(Heard(events, DEVICE_DETECTION_EVENT.EVENT_CONNECTED));
            }
            finally { Auth.OnDeviceDetection -= handler; }
        }

        /// <summary>
        /// Takes events until the wanted one arrives, skipping others, and waits up to 3000 ms for
        /// each. It returns false only after 3 s with no event at all.
        /// </summary>
        static bool Heard(BlockingCollection<DEVICE_DETECTION_EVENT> events, DEVICE_DETECTION_EVENT wanted)
        {
            while (events.TryTake(out DEVICE_DETECTION_EVENT status, 3000))
                if (status == wanted) return true;
            return false;
        }

        [Fact]
        public void Uninit_releases_the_device_once()
        {
            Ready();
            Assert.Equal(0, Auth.Uninit());
            // A second Uninit has nothing to release and reports that no device is initialised.
            Assert.Equal("Device not initialized", Error(Auth.Uninit()));
        }

        [Fact]
        public void AutoCapture_previews_each_frame_and_returns_the_BMP()
        {
            var previews = new List<CaptureData>();
            MIDIrisAuth.OnPreviewDataHandler handler = previews.Add;
            var iris = new IrisData();
            int quality;
            Ready();
            Auth.OnPreview += handler;
            try { Assert.Equal(0, Auth.AutoCapture(out quality, ref iris, 3000)); }
            finally { Auth.OnPreview -= handler; }
            Assert.InRange(quality, 40, 100);
            // 1078 is the 8-bit BMP header: 14 file bytes, 40 info bytes and a 256 × 4 palette, so
            // 640 × 480 + 1078 = 308278 bytes.
            Assert.Equal(640 * 480 + 1078, iris.BitmapImageLen);
            // The last preview carries the same quality that AutoCapture returns.
            Assert.Equal(quality, previews.Last().Quality);
            Assert.Equal(640, previews.Last().AutoCaptureBitmap.Width);
        }

        [Fact]
        public void AutoCapture_fails_when_the_camera_is_unplugged()
        {
            var iris = new IrisData();
            Ready();
            Unplug();
            Assert.Equal("Device not connected", Error(Auth.AutoCapture(out int quality, ref iris, 3000)));
        }

        [Fact]
        public void StartCapture_completes_with_the_image()
        {
            Ready();
            CaptureData result = Capture(3000);
            Assert.Equal(0, result.ErrorCode);
            Assert.InRange(result.Quality, 40, 100);
            Assert.Equal(480, result.AutoCaptureBitmap.Height);
        }

        [Fact]
        public void A_throwing_event_handler_leaves_the_capture_and_the_process_running()
        {
            var completed = new ManualResetEventSlim();
            MIDIrisAuth.OnPreviewDataHandler preview = data => { throw new InvalidOperationException("preview handler"); };
            // Sets the event before throwing, so the wait below sees the completion reach the
            // handler.
            MIDIrisAuth.OnCaptureCompletedDataHandler complete = data => { completed.Set(); throw new InvalidOperationException("completion handler"); };
            var iris = new IrisData();
            Ready();
            Auth.OnPreview += preview;
            Auth.OnCaptureCompleted += complete;
            try
            {
                Assert.Equal(0, Auth.StartCapture(3000));
                Assert.True(completed.Wait(8000), "no OnCaptureCompleted");
                // A later capture that succeeds shows the device is still usable after both
                // handlers threw.
                Assert.Equal(0, Auth.AutoCapture(out int quality, ref iris, 3000));
            }
            finally { Auth.OnPreview -= preview; Auth.OnCaptureCompleted -= complete; }
        }

        [Fact]
        public void StartCapture_times_out_on_a_frame_with_no_pupil()
        {
            Ready();
            // Init runs on a real eye image, and only then does the camera switch to the black
            // frame.
            ShowBlackFrame();
            // A 500 ms timeout keeps the test short.
            Assert.Equal("Capture timed out", Error(Capture(500).ErrorCode));
        }

        [Fact]
        public void StopCapture_ends_a_running_capture_that_refuses_a_second_one()
        {
            Ready();
            ShowBlackFrame();
            // A 10000 ms timeout keeps the capture running while whileRunning calls StartCapture
            // and StopCapture.
            CaptureData result = Capture(10000, () =>
            {
                Assert.Equal("Capture already running", Error(Auth.StartCapture()));
                Assert.Equal(0, Auth.StopCapture());
            });
            Assert.Equal("Capture stopped", Error(result.ErrorCode));
        }

        [Fact]
        public void Capture_calls_refuse_without_a_device_or_a_running_capture()
        {
            Ready();
            // After Uninit, StopCapture reports that no capture is running rather than that no
            // device is initialised.
            Auth.Uninit();
            Assert.Equal("Device not initialized", Error(Auth.StartCapture()));
            Assert.Equal("Device not initialized", Error(Auth.GetImage(out byte[] image, IMAGE_FORMAT.BMP, 0)));
            Assert.Equal("No capture running", Error(Auth.StopCapture()));
        }

        [Fact]
        public void GetImage_gives_BMP_and_RAW_and_refuses_K7()
        {
            var iris = new IrisData();
            Ready();
            Assert.Equal(0, Auth.AutoCapture(out int quality, ref iris, 3000));
            Assert.Equal(0, Auth.GetImage(out byte[] bmp, IMAGE_FORMAT.BMP, 0));
            Assert.Equal(iris.BitmapImage, bmp);
            Assert.Equal(0, Auth.GetImage(out byte[] raw, IMAGE_FORMAT.RAW, 0));
            Assert.Equal(640 * 480, raw.Length);
            // BMP rows are stored bottom-up, so the last 640 bytes, from offset 1078 + 479 × 640,
            // hold the top row, which is the first 640 bytes of the RAW image.
            Assert.Equal(bmp.Skip(1078 + 479 * 640), raw.Take(640));
            Assert.Equal("Unsupported image format", Error(Auth.GetImage(out byte[] iso, IMAGE_FORMAT.K7, 0)));
            // On failure the out array is null.
            Assert.Null(iso);
        }

        [Fact]
        public void MatchIrisData_scores_the_same_eye_well_above_a_different_eye()
        {
            byte[] first = CaptureRaw("eye1.pgm"), second = CaptureRaw("eye2.pgm");
            // Rotates the RAW bytes left by 640 × 10 + 8 = 6408 bytes, which moves the image up 10
            // rows and left 8 pixels, with wraparound.
            byte[] shifted = first.Skip(640 * 10 + 8).Concat(first.Take(640 * 10 + 8)).ToArray();
            Assert.Equal(0, Auth.MatchIrisData(first, shifted, out int same));
            Assert.Equal(0, Auth.MatchIrisData(first, second, out int different));
            Assert.InRange(same, 80, 100);
            Assert.InRange(different, 0, 40);
        }

        [Fact]
        public void MatchIrisData_refuses_an_image_with_no_pupil()
        {
            // A full-size image with all pixels zero is refused instead of scored.
            Assert.Equal("No pupil found in image", Error(Auth.MatchIrisData(CaptureRaw("eye1.pgm"), new byte[640 * 480], out int score)));
        }
    }
}
