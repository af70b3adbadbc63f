/*
 * Defines the data shapes exchanged with the native iris SDK wrappers. The sequential-layout
 * structs are laid out field by field in native memory and marshalled across the interop boundary.
 * IrisData is a plain managed holder with a byte array and a separate length. The enums supply
 * explicit integer codes for image format, log level and device connect or disconnect events.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace MIDIris_Auth
{
    #region Structures

    public struct IrisData
    {
        /// <summary>
        /// BitmapImageLen is a separate count; nothing in this struct ties it to the array's
        /// Length.
        /// </summary>
        public Byte[] BitmapImage;
        public int BitmapImageLen;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MIDIRIS_IMAGE_QUALITY
    {
        public int Quality;
        public int X;
        public int Y;
        public int R;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIDIRIS_IMAGE_DATA
    {
        /// <summary>
        /// This is an unmanaged pointer, not an array, so the image bytes are read through it, for
        /// example with Marshal.Copy over BitmapImageLen bytes.
        /// </summary>
        public IntPtr BitmapImage;

        //  BMP HEADERINFO + IMAGE DATA 
        public int BitmapImageLen;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_LIST
    {
        /// <summary>
        /// ByValTStr embeds a fixed 12-character ANSI buffer that includes the null terminator, so
        /// at most 11 characters survive and longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public String Model;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MIDIris_DEVICE_INFO
    {
        /// <summary>
        /// Sequential layout maps fields in declaration order, so the order, fixed string sizes and
        /// int fields must match the native structure exactly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public String SerialNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public String Firmware;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public String Make;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public String Model;

        public int Width;
        public int Height;
        public int DPI;
    }

    #endregion

    #region Enums

    /// <summary>
    /// Explicit values are the codes sent to GetImage as its Format argument.
    /// </summary>
    public enum IMAGE_FORMAT
    {
        BMP = 0x00,
        RAW = 0x01,
        K3 = 0x02,
        K7 = 0x03
    }

    public enum MIDIRIS_Auth_LOG_LEVEL
    {
        MIDIRIS_Auth_LOG_LEVEL_OFF = 0,
        MIDIRIS_Auth_LOG_LEVEL_ERROR = 1,
    } ;

    public enum DEVICE_DETECTION_EVENT
    {
        EVENT_DISCONNECTED = 0,
        EVENT_CONNECTED = 1
    } ;

    #endregion
}
