using System;

namespace TelraRa.Transport
{
    /// <summary>
    /// The operating system's HID calls that Hid needs to reach a unit.
    /// </summary>
    public interface IHidTransport
    {
        /// <summary>
        /// Paths of every HID device present now.
        /// </summary>
        string[] GetDevicePaths();

        /// <summary>
        /// Opens a device for reading (overlapped) or for writing.
        /// </summary>
        IntPtr Open(string path, bool forRead);

        /// <summary>
        /// Writes one output report; false when the write failed.
        /// </summary>
        bool Write(IntPtr handle, byte[] report);

        /// <summary>
        /// Reads one input report of the given length, waiting at most timeout milliseconds.
        /// </summary>
        HidDeviceData Read(IntPtr handle, int reportLength, int timeout);

        void Close(IntPtr handle);
    }
}
