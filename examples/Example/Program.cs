/*
 * Runs one capture session on the MIS100V2 through MIDIrisAuth. It reports the SDK version and the
 * connected devices, initialises the device, auto-captures an iris while printing preview quality,
 * and writes the BMP and RAW images to the given paths. If a third path is given, it then scores
 * the new RAW image against the earlier one. Each SDK call returns an int code where 0 is success,
 * and the first nonzero code ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIDIris_Auth;

namespace Example
{
    /// <summary>
    /// Captures an iris from the MIS100V2, saves it as BMP and RAW, and matches it with a RAW image saved earlier.
    /// Usage: Example.exe IMAGE.bmp IMAGE.raw [EARLIER.raw]
    /// </summary>
    class Program
    {
        /// <summary>
        /// Kept in a field so Main can describe an error code and call Uninit after Run returns,
        /// whichever step Run stopped at.
        /// </summary>
        static MIDIrisAuth Auth;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe IMAGE.bmp IMAGE.raw [EARLIER.raw]");
                // Exit code 2 marks wrong usage, kept apart from 1, which marks an SDK failure.
                return 2;
            }
            Auth = new MIDIrisAuth();
            int ret = Run(args);
            if (ret != 0) Console.WriteLine("Error {0}: {1}", ret, Auth.GetErrDescription(ret));
            // Runs even when Init never succeeded, and its return code is ignored.
            Auth.Uninit();
            // Collapses SDK codes to 1, so the exit code is only 0, 1 or 2.
            return ret == 0 ? 0 : 1;
        }

        static int Run(string[] args)
        {
            string version;
            int ret = Auth.GetSDKVersion(out version);
            if (ret != 0) return ret;
            Console.WriteLine("SDK version: " + version.TrimEnd('\0'));

            List<string> devices = new List<string>();
            ret = Auth.GetConnectedDevices(devices);
            if (ret != 0) return ret;
            Console.WriteLine("Connected devices: " + string.Join(", ", devices));

            MIDIris_DEVICE_INFO info = new MIDIris_DEVICE_INFO();
            ret = Auth.Init("MIS100V2", ref info);
            if (ret != 0) return ret;
            Console.WriteLine("Device: {0} {1}, serial {2}, firmware {3}, {4}x{5}", info.Make, info.Model, info.SerialNo, info.Firmware, info.Width, info.Height);

            // Attached before AutoCapture so preview frames arriving during the capture are
            // printed.
            Auth.OnPreview += data => Console.WriteLine("Preview quality: " + data.Quality);
            int quality;
            IrisData iris = new IrisData();
            ret = Auth.AutoCapture(out quality, ref iris);
            if (ret != 0) return ret;
            Console.WriteLine("Captured with quality " + quality);
            File.WriteAllBytes(args[0], iris.BitmapImage);

            byte[] raw;
            ret = Auth.GetImage(out raw, IMAGE_FORMAT.RAW, 0);
            if (ret != 0) return ret;
            File.WriteAllBytes(args[1], raw);
            Console.WriteLine("Saved " + args[0] + " and " + args[1]);

            if (args.Length < 3) return 0;
            int score;
            // The earlier file goes first and the new capture second; a missing file makes
            // ReadAllBytes throw instead of returning a code.
            ret = Auth.MatchIrisData(File.ReadAllBytes(args[2]), raw, out score);
            if (ret == 0) Console.WriteLine("Match score against " + args[2] + ": " + score);
            return ret;
        }
    }
}
