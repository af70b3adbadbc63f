/*
 * Declares the entry points of MIDIris_Auth_Core.dll as static P/Invoke methods, all using the
 * cdecl convention and ANSI strings. Every import except the error-description lookup returns an
 * int status code. Results come back through out or ref parameters, or through byte arrays that
 * the caller allocates and the native side fills. The capture and detection imports take managed
 * delegates marshaled as function pointers, which the native library can call after the import has
 * returned.
 */
using System;
using System.Runtime.InteropServices;

namespace MIDIris_Auth
{
    class Dll
    {

        /// <summary>
        /// This is a bare file name, so Windows resolves it through its DLL search order, which
        /// includes the application directory. That happens when the first import here is called.
        /// </summary>
        const string DllName = "MIDIris_Auth_Core.dll";

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_InitDevice(int fd, byte[] pcProductName, int ProductNameLen, ref MIDIris_DEVICE_INFO StDeviceInfo);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_IsDeviceConnected(int fd, byte[] pcProductName, int ProductNameLen);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_UninitDevice();

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_GetVersion(byte[] ver);
        
        /// <summary>
        /// Quality comes before TimeOut. The two delegates stay in use on the native side while the
        /// asynchronous capture runs, so the caller must keep them referenced until capture ends.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)]MIDIrisAuthNative.PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)] MIDIrisAuthNative.CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack);

        /// <summary>
        /// imageData must already carry a buffer pointer allocated by the caller for the native
        /// side to fill. Quality is written on return.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_AutoCapture(int TimeOut, out int Quality, [MarshalAs(UnmanagedType.FunctionPtr)] MIDIrisAuthNative.PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK, ref MIDIRIS_IMAGE_DATA imageData);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_StopCapture();

        /// <summary>
        /// out_pImage must be large enough for the encoded image; the length written comes back in
        /// ImageLen.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_GetImage(byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio);


        /// <summary>
        /// Returns a pointer to a native ANSI string that the caller converts to a managed string.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MIDIRIS_Auth_GetErrDescription(int errorNo);


        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_EnableLogs(MIDIRIS_Auth_LOG_LEVEL eLogLevel, string pFilePath);


        /// <summary>
        /// [In, Out] makes the marshaler copy the elements the native side filled back into the
        /// managed array.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_GetDeviceList([In, Out] DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_GetSupportedDeviceList([In, Out] DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_RegisterDetectionCallback(MIDIrisAuthNative.DEVICE_DETECTION p_DEVICE_DETECTION);

        /// <summary>
        /// Both images are passed as pointers to their data with no length argument; the match
        /// score is written to out_score.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MIDIRIS_Auth_MatchIrisData(byte[] galleryImg, byte[] probImg, out int out_score);
    }


}
