namespace TelraRa
{
    /// <summary>
    /// Result of one device read: the payload bytes together with a status saying whether the read
    /// worked.
    /// </summary>
    public class HidDeviceData
    {
        public HidDeviceData(ReadStatus status)
        {
            // A failed read never leaves Data null, so callers can check Length without a null
            // test.
            Data = new byte[0];
            Status = status;
        }
        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }
        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
        public enum ReadStatus
        {
            Success,            //  Read success
            WaitTimedOut,       //  Overlapped I/O event wait timeout
            WaitFail,           //  Overlapped I/O event wait fail error
            NoDataRead,         //  Zero bytes read
            ReadError,          //  Other read error
            NotConnected        //  Device not connected
        }
    }
}
