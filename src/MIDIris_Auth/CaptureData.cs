/*
 * Holds one captured or preview iris frame: the decoded bitmap, the quality score, the X, Y and R
 * values and an error code. Only this assembly fills them; callers can only read them.
 */
namespace MIDIris_Auth
{
    public class CaptureData
    {
        internal System.Drawing.Bitmap _AutoCaptureBitmap;
        internal int _Quality, _X, _Y, _R, _ErrorCode;
        public System.Drawing.Bitmap AutoCaptureBitmap{ get { return _AutoCaptureBitmap; } }
        public int ErrorCode{ get { return _ErrorCode; }}
        public int Quality { get { return _Quality; } }
        public int X { get { return _X; } }
        public int Y { get { return _Y; } }
        public int R { get { return _R; } }
    }
}
