/*
 * Provides a stateless static facade whose methods forward their arguments unchanged to the
 * matching Dll entry points. The exceptions are IsDeviceConnected and InitDevice, which insert a
 * fixed leading 0. Every wrapper returns an integer code from the native call, and
 * GetErrDescription maps such a code to a native string pointer. The delegate types describe the
 * callbacks that native code invokes with quality information, image data or device detection
 * events.
 */
using System;
using System.Runtime.InteropServices;

namespace MIDIris_Auth
{
    internal static class MIDIrisAuthNative
    {
        /// <summary>
        /// A delegate passed to native code must stay referenced, for example in a field, for as
        /// long as native code may call it. Otherwise the garbage collector can collect it and the
        /// callback would hit freed memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PREVIEW_CALLBACK(Int32 ErrorCode, ref MIDIRIS_IMAGE_QUALITY QltyInfo,
                                              ref MIDIRIS_IMAGE_DATA ImageData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref MIDIRIS_IMAGE_QUALITY QltyInfo,
                                                       ref MIDIRIS_IMAGE_DATA ImageData);

        /// <summary>
        /// This delegate uses StdCall while the two capture callbacks use Cdecl. A mismatch with
        /// the native declaration unbalances the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DEVICE_DETECTION(String DeviceName, DEVICE_DETECTION_EVENT dvcStatus);

        #region IRIS SDK Modules

        public static int GetVersion(Byte[] ver)
        {
            return Dll.MIDIRIS_Auth_GetVersion(ver);
        }

        public static int IsDeviceConnected(Byte[] pcProductName, int ProductNameLen)
        {
            // Always supplies 0 as the first native argument; callers cannot choose it.
            return Dll.MIDIRIS_Auth_IsDeviceConnected(0, pcProductName, ProductNameLen);
        }

        public static int InitDevice(Byte[] pcProductName, int ProductNameLen, ref MIDIris_DEVICE_INFO StDeviceInfo)
        {
            return Dll.MIDIRIS_Auth_InitDevice(0, pcProductName, ProductNameLen, ref StDeviceInfo);
        }

        public static int UninitDevice()
        {
            return Dll.MIDIRIS_Auth_UninitDevice();
        }

        /// <summary>
        /// Both callbacks are converted to function pointers for native code. Callers must keep
        /// these delegates alive until the capture has ended.
        /// </summary>
        public static int StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)]
            PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)]
            CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack)
        {
            return Dll.MIDIRIS_Auth_StartCapture(Quality, TimeOut, p_CapturePreviewCallBack, p_CaptureCompleteCallBack);
        }

        public static int AutoCapture(int TimeOut, out int Quality, [MarshalAs(UnmanagedType.FunctionPtr)]
            PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK, ref MIDIRIS_IMAGE_DATA imageData)
        {
            // Quality is filled in as an out value, and imageData is passed by reference so native
            // code can set its pointer and length.
            return Dll.MIDIRIS_Auth_AutoCapture(TimeOut, out Quality, p_NATIVE_PREVIEW_CALLBACK, ref imageData);
        }

        public static int StopCapture()
        {
            return Dll.MIDIRIS_Auth_StopCapture();
        }

        /// <summary>
        /// The caller must allocate out_pImage, since native code cannot resize a managed array.
        /// ImageLen comes back as an out value.
        /// </summary>
        public static int GetImage(Byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio)
        {
            return Dll.MIDIRIS_Auth_GetImage(out_pImage, out ImageLen, Format, CompressionRatio);
        }

        public static IntPtr GetErrDescription(int errorNo)
        {
            // Returns a raw pointer rather than a string, so the caller converts it, for example
            // with Marshal.PtrToStringAnsi.
            return Dll.MIDIRIS_Auth_GetErrDescription(errorNo);
        }

        public static int EnableLogs(MIDIRIS_Auth_LOG_LEVEL eLogLevel, String pFilePath)
        {
            return Dll.MIDIRIS_Auth_EnableLogs(eLogLevel, pFilePath);
        }

        public static int GetConnectedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            // DeviceList must be preallocated by the caller. DeviceCnt is returned as an out
            // value.
            return Dll.MIDIRIS_Auth_GetDeviceList(DeviceList, out DeviceCnt);
        }

        public static int GetSupportedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            return Dll.MIDIRIS_Auth_GetSupportedDeviceList(DeviceList, out DeviceCnt);
        }

        public static int RegisterDetectionCallback(DEVICE_DETECTION p_DEVICE_DETECTION)
        {
            return Dll.MIDIRIS_Auth_RegisterDetectionCallback(p_DEVICE_DETECTION);
        }

        public static int MatchIrisData(byte[] galleryImg, byte[] probImg, out int out_score)
        {
            // Both images are passed as byte arrays, and the result is returned through out_score
            // alongside the status code.
            return Dll.MIDIRIS_Auth_MatchIrisData(galleryImg, probImg, out out_score);
        }

        #endregion
    }
}
