using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIDIris_Auth.Tests
{
    // One device, one process: the whole run shares one MIDIrisAuth, created as an application creates it,
    // on the stand-in that its constructor extracts. The camera sees the file that MIDIRIS_CAMERA names.
    public class MIDIrisAuthTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Camera = Path.Combine(Folder, "camera.pgm");
        static readonly MIDIrisAuth Auth = CreateAuth();

        static MIDIrisAuth CreateAuth()
        {
            Environment.SetEnvironmentVariable("MIDIRIS_CAMERA", Camera);
            return new MIDIrisAuth();
        }

        static void Show(string eye) { File.Copy(Path.Combine(Folder, eye), Camera, true); }

        static void Unplug() { File.Delete(Camera); }

        static string Error(int code) { return Auth.GetErrDescription(code); }

        static MIDIris_DEVICE_INFO Ready(string eye = "eye1.pgm")
        {
            Show(eye);
            var info = new MIDIris_DEVICE_INFO();
            Assert.Equal(0, Auth.Init("MIS100V2", ref info));
            return info;
        }

        [Fact]
        public void GetSDKVersion_gives_the_version()
        {
            Assert.Equal(0, Auth.GetSDKVersion(out string version));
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
            devices.Clear();
            Assert.Equal(0, Auth.GetConnectedDevices(devices));
            Assert.Empty(devices);
        }

        [Fact]
        public void IsConnected_tells_plugged_unplugged_and_unsupported_apart()
        {
            Show("eye1.pgm");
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
        public void GetErrDescription_describes_a_returned_code_and_an_unknown_one()
        {
            string text = Error(Auth.IsConnected("MIS999"));
            Assert.Equal("Device not supported", text);
            Assert.NotEqual(text, Error(12345));
        }

        [Fact]
        public void EnableLogs_writes_failed_calls_into_the_folder_until_turned_off()
        {
            string folder = Path.Combine(Folder, "logs");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Assert.Equal(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_ERROR, folder));
            int code = Auth.IsConnected("MIS999");
            Assert.Equal(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_OFF, folder));
            Auth.IsConnected("MIS999");
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
            Assert.Contains(code.ToString(), Assert.Single(lines));
            Assert.NotEqual(0, Auth.EnableLogs(MIDIRIS_Auth_LOG_LEVEL.MIDIRIS_Auth_LOG_LEVEL_ERROR, Path.Combine(folder, "missing")));
        }

        [Fact]
        public void OnDeviceDetection_hears_the_camera_go_and_come_back()
        {
            var events = new BlockingCollection<DEVICE_DETECTION_EVENT>();
            MIDIrisAuth.OnDeviceDetectionHandler handler = (name, status) => { if (name == "MIS100V2") events.Add(status); };
            Show("eye1.pgm");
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
            Assert.Equal("Device not initialized", Error(Auth.Uninit()));
        }
    }
}
