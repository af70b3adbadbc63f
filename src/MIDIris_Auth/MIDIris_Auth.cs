/*
 * Wraps the native iris-sensor library behind one instance-based API. The constructor writes the
 * bundled native DLLs next to the application, keeps managed delegates for the three native
 * callbacks and registers device detection. Callers then call Init before image calls, because
 * Init sizes the buffer GetImage uses and records the device info. Capture runs either
 * synchronously through AutoCapture or asynchronously through StartCapture; the native callbacks
 * turn raw image bytes into CaptureData objects raised through OnPreview and OnCaptureCompleted.
 * Public wrappers log exceptions to an hourly text file and rethrow them as plain Exception
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace MIDIris_Auth
{
    public class MIDIrisAuth
    {
        #region Variables
        #region private variables
        /// <summary>
        /// Holds a default struct until InitDevice succeeds; after that it holds a copy of the
        /// struct the native call filled, which GetDeviceInfo returns.
        /// </summary>
        private MIDIris_DEVICE_INFO deviceInfo;
        /// <summary>
        /// Each capture-complete callback replaces this object, and handlers receive the same
        /// instance that stays here until the next capture.
        /// </summary>
        private CaptureData ObjCaptureData;
        /// <summary>
        /// Set by InitDevice from the sensor's width and height. intImageLen sizes the GetImage
        /// buffer and stays 0 until Init succeeds.
        /// </summary>
        private int intTemplateLen, intImageLen;
        /// <summary>
        /// The three delegates are kept in fields so the garbage collector cannot reclaim them
        /// while native code still holds their function pointers. A delegate that was collected
        /// would break any later native callback.
        /// </summary>
        private MIDIrisAuthNative.PREVIEW_CALLBACK CapturePreviewCallBack;
        private MIDIrisAuthNative.CAPTURE_COMPLETE_CALLBACK CaptureCompleteCallBack;
        private MIDIrisAuthNative.DEVICE_DETECTION DEVICE_DETECTION;
        #endregion
        #region Constructors
        /// <summary>
        /// Creates a new instance, extracts the native libraries and registers the device detection callback.
        /// </summary>
        public MIDIrisAuth()
        {
            // Extraction errors are ignored here, because each failed write is already logged
            // inside ExtractNativeLibs. Extraction must run first, since the native DLL is loaded
            // only on the first P/Invoke call, which happens through RegisterDetectionCallback
            // below.
            try { ExtractNativeLibs(); } catch { }
            deviceInfo = new MIDIris_DEVICE_INFO();
            CapturePreviewCallBack = new MIDIrisAuthNative.PREVIEW_CALLBACK(p_CapturePreviwCallback);
            CaptureCompleteCallBack = new MIDIrisAuthNative.CAPTURE_COMPLETE_CALLBACK(p_CaptureCompleteCallBack);
            DEVICE_DETECTION = new MIDIrisAuthNative.DEVICE_DETECTION(p_DEVICE_DETECTION);
            // Registration happens during construction, before any caller can subscribe to
            // OnDeviceDetection. This is why p_DEVICE_DETECTION polls briefly for a subscriber.
            RegisterDetectionCallback();
        }
        private void CheckDevice(object state)
        {
        }
        #endregion

        #region public Function

        /// <summary>
        /// Check if any supported biometric sensors are connected
        /// </summary>
        /// <param name="strProductName">Biometric sensor model name</param>
        /// <returns>Result code returned by the device library</returns>
        public int IsConnected(string strProductName)
        {
            int iRet = -1;
            // Any exception is logged and rethrown as a new plain Exception whose message is the
            // original's full ToString text, so callers lose the original exception type.
            // GC.Collect runs on every path.
            try
            {
                int iProductLen = strProductName.Length;
                // The model name is uppercased and encoded with the system default ANSI code page.
                // The length passed is the character count of the string.
                iRet = MIDIrisAuthNative.IsDeviceConnected(Encoding.Default.GetBytes(strProductName.ToUpper()), iProductLen);
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.IsConnected: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return iRet;
        }
        /// <summary>
        /// To get version of the biometric sdk
        /// </summary>
        /// <param name="Ver">Out parameter, SDK version</param>
        /// <returns>Returns sdk version and error code, 0 on success and error code otherwise</returns>
        public int GetSDKVersion(out string Ver)
        {
            int ret = -1;
            // The native call fills this fixed 20-byte buffer. On success the whole buffer is
            // decoded with the default encoding; on failure Ver is set to an empty string.
            byte[] TmpVer = new byte[20];
            try
            {
                ret = MIDIrisAuthNative.GetVersion(TmpVer);
                if (ret == 0)
                    Ver = Encoding.Default.GetString(TmpVer);
                else
                    Ver = "";
                return ret;
            }
            catch (Exception ex) { ret = -1; WriteLog("MIDIris_Auth.GetSDKVersion: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
        }
        /// <summary>
        /// Initializes biometric sensor and returns the biometric sensor information.
        /// </summary>
        /// <param name="DeviceModelName">Device model name</param>
        /// <param name="StDeviceInf">Device info</param>
        /// <returns>error code</returns>
        public int Init(string DeviceModelName, ref MIDIris_DEVICE_INFO StDeviceInf)
        {
            // Uppercases the model name before delegating, so callers may pass it in any case.
            return InitDevice(DeviceModelName.ToUpper(), ref StDeviceInf);
        }
        /// <summary>
        /// Initializes biometric sensor and returns the biometric sensor information.
        /// </summary>
        /// <param name="pcProductName">Product Name</param>
        /// <param name="StDeviceInfo">Device info</param>
        /// <returns>error code</returns>
        private int InitDevice(string pcProductName, ref MIDIris_DEVICE_INFO StDeviceInfo)
        {
            int ret = -1;
            try
            {
                int iProductLen = pcProductName.Length;
                ret = MIDIrisAuthNative.InitDevice(Encoding.Default.GetBytes(pcProductName), iProductLen, ref StDeviceInfo);
                if (ret == 0)
                {
                    // Both buffer sizes derive from the sensor resolution. For example, a 640x480
                    // sensor gives intTemplateLen = 307200 + 5000 = 312200 and intImageLen =
                    // 307200 + 20000 = 327200.
                    intTemplateLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 5000;
                    intImageLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 20000;
                    deviceInfo = StDeviceInfo; ModelName = pcProductName;
                }
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.InitDevice: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return ret;
        }
        /// <summary>
        /// Convert Error no. to error description
        /// </summary>
        /// <param name="err">Error Code</param>
        /// <returns>Error Description</returns>
        public string GetErrDescription(int err)
        {
            string strError = "";
            try
            {
                IntPtr ptr = MIDIrisAuthNative.GetErrDescription(err);
                // PtrToStringAnsi copies the native null-terminated string into a managed string
                // and returns null when the pointer is zero, so callers may receive null.
                strError = Marshal.PtrToStringAnsi(ptr);
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.GetErrDescription: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return strError;
        }
        /// <summary>
        /// To register detection call back.
        /// </summary>
        /// <returns>0 on success and error code otherwise</returns>
        public int RegisterDetectionCallback()
        {
            int iRet = -1;
            try
            {
                // Passes the delegate held in a field, which stays referenced for the whole
                // lifetime of the instance so the native side can call it later.
                iRet = MIDIrisAuthNative.RegisterDetectionCallback(DEVICE_DETECTION);
                // A non-zero status is logged with its text description but is still returned
                // rather than thrown.
                if (iRet != 0) { WriteLog(GetErrDescription(iRet)); }
                return iRet;
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.AutoCapture: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
        }
        /// <summary>
        /// This function is used for automatic iris capturing and quality checking
        /// </summary>
        /// <param name="TimeOut">After time out of n milliseconds it returns with an error</param>
        /// <param name="Qlt">Out parameter, captured iris quality score</param>
        /// <param name="irisData">Captured iris image data</param>
        /// <returns>errorcode, 0 on success and error code otherwise</returns>
        public int AutoCapture(out int Qlt, ref IrisData irisData,int TimeOut = 10000)
        {
            // The struct is created outside the try block so the finally block can free its buffer
            // whatever happens.
            MIDIRIS_IMAGE_DATA imageData = new MIDIRIS_IMAGE_DATA();
            int retCode = -1;
            try
            {
                // irisData is replaced with a fresh object up front, so on failure the caller gets
                // an empty IrisData rather than its previous contents.
                irisData = new IrisData();
                // Allocates an unmanaged buffer of MAX_MAIN_IMAGE_SIZE bytes (640*480 + 1078 =
                // 308278) for the native capture to write into. The native side reports how many
                // bytes it wrote in BitmapImageLen.
                imageData.BitmapImage = Marshal.AllocHGlobal(MAX_MAIN_IMAGE_SIZE);
                // Passes the same preview delegate that StartCapture uses, so any preview frames
                // reported during this call reach OnPreview.
                retCode = MIDIrisAuthNative.AutoCapture(TimeOut, out Qlt, CapturePreviewCallBack, ref imageData);
                // Only the reported length is copied into managed memory. A zero length leaves
                // irisData empty even when retCode is 0.
                if (retCode == 0 && imageData.BitmapImageLen > 0)
                {
                    irisData.BitmapImage = new byte[imageData.BitmapImageLen];
                    Marshal.Copy(imageData.BitmapImage, irisData.BitmapImage, 0, imageData.BitmapImageLen);
                    irisData.BitmapImageLen = imageData.BitmapImageLen;
                }
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.AutoCapture: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally
            {
                GC.Collect();

                // Frees the unmanaged buffer on success, failure or exception, then resets the
                // pointer.
                if (imageData.BitmapImage != System.IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageData.BitmapImage);
                    imageData.BitmapImage = System.IntPtr.Zero;
                }
            }
            return retCode;
        }
        /// <summary>
        /// API to extract image as per the supplied format
        /// </summary>
        /// <param name="bytesImage">Out parameter, image data is written in the supplied buffer as per the requested format</param>
        /// <param name="Format">Image format</param>
        /// <param name="CompressionRatio">Image compression</param>
        /// <returns>0 on success and error code otherwise</returns>
        public int GetImage(out byte[] bytesImage, IMAGE_FORMAT Format, int CompressionRatio)
        {
            int retCode = -1;
            try
            {
                // Assigned first so the out parameter is set on every path; it stays null when the
                // native call fails.
                bytesImage = null;
                // This scratch buffer is sized from intImageLen, which is 0 before a successful
                // Init. The native result is then trimmed to imglen bytes; for example, imglen
                // 15000 yields a 15000-byte array.
                byte[] YImage = new byte[intImageLen];
                int imglen;
                retCode = MIDIrisAuthNative.GetImage(YImage, out imglen, Format, CompressionRatio);
                if (retCode == 0)
                {
                    bytesImage = new byte[imglen];
                    Array.Copy(YImage, bytesImage, imglen);
                }
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth.GetImage: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// Stops asynchronous capture
        /// </summary>
        /// <returns>0 on success and error code otherwise</returns>
        public int StopCapture()
        {
            int retCode = -1;
            try
            {
                retCode = MIDIrisAuthNative.StopCapture();
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth.StopCapture: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// This function asynchronous iris capture
        /// </summary>
        /// <param name="Timeout">After time out of n milliseconds it fires the event with an error</param>
        /// <param name="MinimumQuality">Minimum Captured iris Quality must be >= MinimumQuality, range 0-100</param>
        /// <returns>0 on success and error code otherwise</returns>
        public int StartCapture(int Timeout = 10 * 1000 /*10 Sec*/, int MinimumQuality = 40)
        {
            int retCode = -1;
            try
            {
                // The native call takes the minimum quality first and the timeout second, the
                // reverse of this method's parameters. Both delegates come from fields, so they
                // stay alive during the asynchronous capture that outlasts this call.
                retCode = MIDIrisAuthNative.StartCapture(MinimumQuality, Timeout, CapturePreviewCallBack, CaptureCompleteCallBack);
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth.StartCapture: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// Gets list of connected devices
        /// </summary>
        /// <param name="DeviceLst">list of device model number to be filled in</param>
        /// <returns>errorcode, 0 on success and error code otherwise</returns>
        public int GetConnectedDevices(List<string> DeviceLst)
        {
            int retCode = -1;
            int count = 0;
            try
            {
                // Queries in two steps: a null array asks only for the count, then an array of
                // that size is passed to be filled.
                retCode = MIDIrisAuthNative.GetConnectedDevices(null, out count);
                if (retCode != 0) return retCode;
                // With a count of 0 the array is empty and nothing is added to the list.
                DEVICE_LIST[] DEVICE_LIST = new DEVICE_LIST[count];
                retCode = MIDIrisAuthNative.GetConnectedDevices(DEVICE_LIST, out count);
                if (retCode != 0) return retCode;
                // Results are appended to the caller's list without clearing it, so repeated calls
                // accumulate entries.
                for (int i = 0; i < DEVICE_LIST.Length; i++)
                    DeviceLst.Add(DEVICE_LIST[i].Model);
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth_Core.dll.GetConnectedDevices: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// Gets list of supported devices
        /// </summary>
        /// <param name="DeviceLst">list of device model number</param>
        /// <returns>errorcode, 0 on success and error code otherwise</returns>
        public int GetSupportedDevices(List<string> DeviceLst)
        {
            int retCode = -1;
            int count = 0;
            try
            {
                // Uses the same count-then-fill pattern as GetConnectedDevices.
                retCode = MIDIrisAuthNative.GetSupportedDevices(null, out count);
                if (retCode != 0) return retCode;
                DEVICE_LIST[] DEVICE_LIST = new DEVICE_LIST[count];
                retCode = MIDIrisAuthNative.GetSupportedDevices(DEVICE_LIST, out count);
                if (retCode != 0) return retCode;
                for (int i = 0; i < DEVICE_LIST.Length; i++)
                    DeviceLst.Add(DEVICE_LIST[i].Model);
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth_Core.dll.GetSupportedDevices: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// Enables logging
        /// </summary>
        /// <param name="eLogLevel">Log level to be set</param>
        /// <param name="pFilePath">Directory path where logs to be written</param>
        /// <returns>0 on success and error code otherwise</returns>
        public int EnableLogs(MIDIRIS_Auth_LOG_LEVEL eLogLevel, string pFilePath)
        {
            int retCode = -1;
            try
            {
                retCode = MIDIrisAuthNative.EnableLogs(eLogLevel, pFilePath);
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth.EnableLogs: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        /// <summary>
        /// Compares two iris images
        /// </summary>
        /// <param name="bytesImageOld">iris image in matrix format</param>
        /// <param name="bytesImageNew">iris image in matrix format</param>
        /// <param name="Score">Out parameter, matching score</param>
        /// <returns>errorcode, 0 on success and error code otherwise</returns>
        public int MatchIrisData(byte[] bytesImageOld, byte[] bytesImageNew, out int Score)
        {
            int retCode = -1;
            try
            {
                // The native matcher writes Score directly. If an exception occurs, the caller
                // gets the rethrown Exception instead of a result.
                retCode = MIDIrisAuthNative.MatchIrisData(bytesImageOld, bytesImageNew, out Score);
            }
            catch (Exception ex) { retCode = -1; WriteLog("MIDIris_Auth.MatchIrisData: " + ex.ToString()); throw new Exception(ex.ToString()); }
            finally { GC.Collect(); }
            return retCode;
        }
        #endregion

        #region Events for Async Capture
        /// <summary>
        /// Public delegate with the same parameter list as p_CapturePreviwCallback; the field above
        /// uses the MIDIrisAuthNative delegate type instead.
        /// </summary>
        public delegate void PREVIEW_CALLBACK(int errorCode, ref MIDIRIS_IMAGE_QUALITY irisQuality, ref MIDIRIS_IMAGE_DATA previewImageData);
        /// <summary>
        /// Equals 640*480 + 1078 = 308278 bytes. It is used only as the size of AutoCapture's
        /// unmanaged buffer.
        /// </summary>
        private int MAX_MAIN_IMAGE_SIZE = (640 * 480) + 1078;//Max Camera Image Size
        /// <summary>
        /// Re-entrancy flag. While one preview frame is being converted and raised, any further
        /// preview callback returns immediately, which drops that frame.
        /// </summary>
        private bool isRunning_CapturePreviwCallback = false;
        private void p_CapturePreviwCallback(int errorCode, ref MIDIRIS_IMAGE_QUALITY QltyInfo, ref MIDIRIS_IMAGE_DATA ImageData)
        {
            if (isRunning_CapturePreviwCallback) return;
            isRunning_CapturePreviwCallback = true;
            try
            {
                // Creates a new CaptureData for each frame. On error it carries only the error
                // code, with no bitmap and zero quality and coordinates.
                CaptureData cd = new CaptureData();
                cd._ErrorCode = errorCode;
                if (errorCode == 0 && ImageData.BitmapImageLen > 0)
                {
                    byte[] tmpImage1 = new byte[ImageData.BitmapImageLen];
                    try
                    {
                        // Copies the native bytes into managed memory, then decodes them as an
                        // image file through a MemoryStream. Any copy or decode failure turns the
                        // result into error code -1 instead of throwing.
                        Marshal.Copy(ImageData.BitmapImage, tmpImage1, 0, ImageData.BitmapImageLen);
                        cd._AutoCaptureBitmap = new System.Drawing.Bitmap(new MemoryStream(tmpImage1));
                        cd._Quality = QltyInfo.Quality;
                        cd._X = QltyInfo.X;
                        cd._Y = QltyInfo.Y;
                        cd._R = QltyInfo.R;
                    }
                    catch { cd._ErrorCode = -1; }
                    finally
                    {
                        // Runs a full collection, waits for finalizers and collects again on every
                        // frame, which adds to the time each preview callback takes.
                        tmpImage1 = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                }
                // The event is raised synchronously inside the native callback, so a slow handler
                // delays the return to the native library. Frames with errors are raised too.
                if (OnPreview != null) OnPreview(cd);
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.p_CapturePreviwCallback: " + ex.ToString()); }
            finally
            {
                // Cleared in finally so that an exception in a handler cannot leave every later
                // frame dropped.
                isRunning_CapturePreviwCallback = false;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
        public delegate void OnPreviewDataHandler(CaptureData ObjCaptureData);
        /// <summary>
        /// Subscribers receive each preview frame that passed the re-entrancy check, as a new
        /// CaptureData.
        /// </summary>
        public event OnPreviewDataHandler OnPreview;

        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref MIDIRIS_IMAGE_QUALITY irisQuality, ref MIDIRIS_IMAGE_DATA imageData);
        /// <summary>
        /// Performs the same conversion as the preview callback, but has no re-entrancy flag and
        /// also stores the result in ObjCaptureData.
        /// </summary>
        private void p_CaptureCompleteCallBack(int ErrorCode, ref MIDIRIS_IMAGE_QUALITY QltyInfo, ref MIDIRIS_IMAGE_DATA ImageData)
        {
            try
            {
                ObjCaptureData = new CaptureData();
                ObjCaptureData._ErrorCode = ErrorCode;
                if (ErrorCode == 0 && ImageData.BitmapImageLen > 0)
                {
                    byte[] tmpImage1 = new byte[ImageData.BitmapImageLen];
                    try
                    {
                        Marshal.Copy(ImageData.BitmapImage, tmpImage1, 0, ImageData.BitmapImageLen);
                        ObjCaptureData._AutoCaptureBitmap = new System.Drawing.Bitmap(new MemoryStream(tmpImage1));
                        ObjCaptureData._Quality = QltyInfo.Quality;
                        ObjCaptureData._X = QltyInfo.X;
                        ObjCaptureData._Y = QltyInfo.Y;
                        ObjCaptureData._R = QltyInfo.R;
                    }
                    catch { ObjCaptureData._ErrorCode = -1; }
                    finally
                    {
                        tmpImage1 = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                }
                // Handler exceptions are caught below and logged, so they do not propagate back
                // into the native library.
                if (OnCaptureCompleted != null)
                    OnCaptureCompleted(ObjCaptureData);
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.p_CaptureCompleteCallBack: " + ex.ToString()); }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
        public delegate void OnCaptureCompletedDataHandler(CaptureData ObjCaptureData);
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;
        #endregion
        #region Events for Device Detection
        public delegate void OnDeviceDetectionHandler(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);
        /// <summary>
        /// Forwards each native detection event on a new thread, so the native callback returns at
        /// once and a handler cannot block it.
        /// </summary>
        private void p_DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            // The thread is marked as a background thread, so it does not keep the process alive
            // at exit.
            new Thread(delegate()
            {
                try
                {
                    // If nobody has subscribed yet, as with events fired during construction, wait
                    // polls for a subscriber. If none appears, the event is dropped.
                    if (OnDeviceDetection == null) wait(500);
                    if (OnDeviceDetection != null) OnDeviceDetection(DeviceName, dvcStatus);
                }
                catch { }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Polls up to MilliSecond times with a 1 ms sleep and stops early once OnDeviceDetection
        /// has a subscriber. The real wait can be longer than MilliSecond milliseconds, because
        /// each sleep can last longer than 1 ms.
        /// </summary>
        private void wait(int MilliSecond)
        {
            try
            {
                while (MilliSecond > 0)
                {
                    if (OnDeviceDetection != null) break;
                    MilliSecond--;
                    Thread.Sleep(1);
                    // Processes pending window messages for the current thread between polls.
                    Application.DoEvents();
                    Application.DoEvents();
                }
            }
            catch { }
        }
        public event OnDeviceDetectionHandler OnDeviceDetection;
        #endregion
        /// <summary>
        /// Static field that any instance's successful InitDevice sets; all instances share its
        /// value.
        /// </summary>
        public static string ModelName = "";
        /// <summary>
        /// Returns the copy stored by the last successful Init, or a default struct before that.
        /// </summary>
        public MIDIris_DEVICE_INFO GetDeviceInfo() { return deviceInfo; }
        /// <summary>
        /// Unlike the other wrappers, this one logs and swallows exceptions, then returns -1
        /// instead of throwing.
        /// </summary>
        public int Uninit()
        {
            int retCode = -1;
            try
            {
                retCode = MIDIrisAuthNative.UninitDevice();
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.Uninit: " + ex.ToString()); } finally { GC.Collect(); }
            return retCode;
        }

        #region All Private Functions
        /// <summary>
        /// Writes the message to file log.
        /// </summary>
        /// <param name="log">Message.</param>
        private void WriteLog(string log)
        {
            // Every failure is swallowed, so logging never throws back into the catch blocks that
            // call it.
            try
            {
                // Logs go to a folder under the application's startup directory, one file per hour
                // named yyyyMMddHH.txt. Each entry starts with a newline and a timestamp with
                // milliseconds.
                string AppPath = Application.StartupPath + "\\MIDIris_Auth_CSharp_Log";
                string FileName = "\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";
                if (!Directory.Exists(AppPath)) Directory.CreateDirectory(AppPath);
                System.IO.File.AppendAllText(AppPath + FileName, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { } finally { GC.Collect(); }
        }
        /// <summary>
        /// Returns the startup directory with a trailing slash. If StartupPath throws it returns an
        /// empty string, and the extracted files then go to the process's current directory.
        /// </summary>
        private string GetApplicationDirPath()
        {
            string DirPath = "";
            try { DirPath = System.Windows.Forms.Application.StartupPath; }
            catch { }
            // Appends '/' only when the path is non-blank and does not already end in '/'. Windows
            // accepts '/' as a path separator.
            if (DirPath.Trim().Length > 0 && !DirPath.EndsWith(@"/"))
                DirPath += @"/";
            return DirPath;
        }
        private void ExtractNativeLibs()
        {
            Assembly Asmbly = null;
            ResourceManager Rm = null;
            try
            {
                // Resource names carry a _32 suffix while the target file names have none; the
                // suffix switches to _64 below for a 64-bit process.
                string sDir = GetApplicationDirPath();
                string Core = "MIDIris_Auth_Core_32";
                string Engine = "iris_engine_v3_32";
                string RecordEngine = "iris_image_record_32";
                string MIS100V2 = "MR014_MIS100V2_Windows_Auth_IPL_32";
                string CoreFile = sDir + "MIDIris_Auth_Core.dll";
                string EngineFile = sDir + "iris_engine_v3.dll";
                string RecordFile = sDir + "iris_image_record.dll";
                string MIS100V2File = sDir + "MR014_MIS100V2_Windows_Auth_IPL.dll";
                // Resources are read from the assembly that called this method, under the base
                // name MIDIris_Auth.NativeResources.
                Asmbly = System.Reflection.Assembly.GetCallingAssembly();
                Rm = new System.Resources.ResourceManager("MIDIris_Auth.NativeResources", Asmbly);
                // IntPtr.Size is 8 in a 64-bit process, so the DLLs written match the process
                // bitness that P/Invoke loads.
                if (System.IntPtr.Size == 8)
                {
                    Core = "MIDIris_Auth_Core_64";
                    Engine = "iris_engine_v3_64";
                    RecordEngine = "iris_image_record_64";
                    MIS100V2 = "MR014_MIS100V2_Windows_Auth_IPL_64";
                }
                // Each library is written in its own try block. A missing resource or a failed
                // write for one DLL is logged, and the remaining DLLs are still written.
                try
                {
                    var BytesOfLib = (Byte[])(Rm.GetObject(Core));
                    // WriteAllBytes replaces any existing file of the same name.
                    File.WriteAllBytes(CoreFile, BytesOfLib);
                }
                catch (Exception ex) { WriteLog("MIDIris_Auth.ExtractNativeLibs: " + ex.ToString()); }
                try
                {
                    var BytesOfLib = (Byte[])(Rm.GetObject(Engine));
                    File.WriteAllBytes(EngineFile, BytesOfLib);
                }
                catch (Exception ex) { WriteLog("MIDIris_Auth.ExtractNativeLibs: " + ex.ToString()); }
                try
                {
                    var BytesOfLib = (Byte[])(Rm.GetObject(RecordEngine));
                    File.WriteAllBytes(RecordFile, BytesOfLib);
                }
                catch (Exception ex) { WriteLog("MIDIris_Auth.ExtractNativeLibs: " + ex.ToString()); }
                try
                {
                    var BytesOfLib = (Byte[])(Rm.GetObject(MIS100V2));
                    File.WriteAllBytes(MIS100V2File, BytesOfLib);
                }
                catch (Exception ex) { WriteLog("MIDIris_Auth.ExtractNativeLibs: " + ex.ToString()); }
            }
            catch (Exception ex) { WriteLog("MIDIris_Auth.ExtractNativeLibs: " + ex.ToString()); }
            finally { Rm = null; Asmbly = null; }
        }
        #endregion
        #endregion
    }
}
