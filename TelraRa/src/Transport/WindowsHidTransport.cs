/*
 * Implements IHidTransport on Windows through platform calls. GetDevicePaths asks setupapi for
 * every present interface of the HID class and returns each one's path. Open turns a path into a
 * kernel32 handle: overlapped for reading, plain for writing. Write sends one report
 * synchronously, while Read starts an overlapped ReadFile, waits on an event for at most the
 * timeout and reports the outcome as a HidDeviceData status. No state is kept between calls; each
 * Read allocates and frees its own buffer, OVERLAPPED block and event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace TelraRa.Transport
{
    /// <summary>
    /// The Windows HID calls: device paths from setupapi, handles, writes and overlapped reads from
    /// kernel32. Nothing here runs until a member is called, so the type loads on any system.
    /// </summary>
    public class WindowsHidTransport : IHidTransport
    {
        /// <summary>
        /// Combined with DIGCF_DEVICEINTERFACE, restricts SetupDiGetClassDevs to devices present
        /// now that expose interfaces, rather than every installed device.
        /// </summary>
        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_DEVICEINTERFACE = 0x10;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// FILE_SHARE_READ | FILE_SHARE_WRITE, so the read handle and the write handle of one path
        /// can both be open at once.
        /// </summary>
        private const uint FILE_SHARE_READ_WRITE = 0x03;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Same bit value as GENERIC_WRITE, but it goes in the flags argument, not the access mask.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int ERROR_IO_PENDING = 997;
        private const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;

        /// <summary>
        /// Mirrors SP_DEVICE_INTERFACE_DATA; Reserved is pointer sized, so Marshal.SizeOf gives 32
        /// in a 64-bit process (4 + 16 + 4 + 8) and 28 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SpDeviceInterfaceData
        {
            public int CbSize;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [DllImport("hid.dll")]
        private static extern void HidD_GetHidGuid(out Guid hidGuid);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData,
            ref Guid interfaceClassGuid, int memberIndex, ref SpDeviceInterfaceData deviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData,
            IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out int requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr file, byte[] buffer, int bytesToWrite, out int bytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr file, IntPtr buffer, int bytesToRead, out int bytesRead, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, out int bytesTransferred, bool wait);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, int milliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool CancelIo(IntPtr file);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Throws when the device information set cannot be had.
        /// </summary>
        public string[] GetDevicePaths()
        {
            HidD_GetHidGuid(out var hidGuid);
            var deviceInfoSet = SetupDiGetClassDevs(ref hidGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // A failed call returns INVALID_HANDLE_VALUE, which is -1, not zero.
            if (deviceInfoSet == new IntPtr(-1))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var paths = new List<string>();
            try
            {
                // setupapi checks CbSize against the structure's size; the one struct is reused
                // for every index.
                var interfaceData = new SpDeviceInterfaceData { CbSize = Marshal.SizeOf(typeof(SpDeviceInterfaceData)) };
                // Enumeration stops at the first index the call fails on, normally the one past
                // the last interface.
                for (var index = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, index, ref interfaceData); index++)
                {
                    // With no buffer this call fails on purpose and only reports, in size, how
                    // many bytes the detail needs.
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out var size, IntPtr.Zero);
                    var detail = Marshal.AllocHGlobal(size);
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W is 8 in a 64-bit process and 6 in a
                        // 32-bit one; the path follows it at offset 4.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        // An interface whose detail cannot be read is skipped rather than failing
                        // the whole list.
                        if (SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, out size, IntPtr.Zero))
                        {
                            paths.Add(Marshal.PtrToStringUni(IntPtr.Add(detail, 4)));
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }
            }
            finally
            {
                // Runs even when a call above throws, so the information set is released on every
                // path.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return paths.ToArray();
        }

        /// <summary>
        /// The read handle is overlapped so that a read can time out; the write handle is not.
        /// </summary>
        public IntPtr Open(string path, bool forRead)
        {
            // A failed open comes back as the invalid handle value, -1, without throwing.
            return CreateFile(path, forRead ? GENERIC_READ : GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero,
                OPEN_EXISTING, forRead ? FILE_FLAG_OVERLAPPED : 0, IntPtr.Zero);
        }

        public bool Write(IntPtr handle, byte[] report)
        {
            // The handle is not overlapped, so WriteFile blocks until done; a short write counts
            // as a failure, as does a failed call.
            return WriteFile(handle, report, report.Length, out var written, IntPtr.Zero) && written == report.Length;
        }

        public HidDeviceData Read(IntPtr handle, int reportLength, int timeout)
        {
            // Unmanaged memory, because the system may write into the buffer and the OVERLAPPED
            // block after ReadFile has returned pending, and a managed array could have moved by
            // then.
            var buffer = Marshal.AllocHGlobal(reportLength);
            var overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            // Manual-reset and initially unsignaled, so the wait below ends only once this read
            // completes or fails.
            var waitEvent = CreateEvent(IntPtr.Zero, true, false, null);
            try
            {
                Marshal.StructureToPtr(new NativeOverlapped { EventHandle = waitEvent }, overlapped, false);
                // True means the read finished at once and bytesRead already holds its length.
                if (!ReadFile(handle, buffer, reportLength, out var bytesRead, overlapped))
                {
                    var error = Marshal.GetLastWin32Error();
                    // Anything but pending is already a failure; ERROR_DEVICE_NOT_CONNECTED
                    // becomes NotConnected and every other code ReadError.
                    if (error != ERROR_IO_PENDING)
                    {
                        return new HidDeviceData(error == ERROR_DEVICE_NOT_CONNECTED
                            ? HidDeviceData.ReadStatus.NotConnected
                            : HidDeviceData.ReadStatus.ReadError);
                    }

                    // Hid passes 1000 ms, so a unit that sends nothing costs one second before
                    // Request throws.
                    var waitResult = WaitForSingleObject(waitEvent, timeout);
                    if (waitResult != WAIT_OBJECT_0)
                    {
                        // The buffer may be freed only once the cancelled read has completed.
                        CancelIo(handle);
                        // Blocks until the cancelled read has finished; its result is not used.
                        GetOverlappedResult(handle, overlapped, out bytesRead, true);
                        return new HidDeviceData(waitResult == WAIT_TIMEOUT
                            ? HidDeviceData.ReadStatus.WaitTimedOut
                            : HidDeviceData.ReadStatus.WaitFail);
                    }
                    // The event is already signaled, so this does not wait; false carries the
                    // read's own error code.
                    if (!GetOverlappedResult(handle, overlapped, out bytesRead, false))
                    {
                        return new HidDeviceData(Marshal.GetLastWin32Error() == ERROR_DEVICE_NOT_CONNECTED
                            ? HidDeviceData.ReadStatus.NotConnected
                            : HidDeviceData.ReadStatus.ReadError);
                    }
                }
                if (bytesRead == 0)
                {
                    return new HidDeviceData(HidDeviceData.ReadStatus.NoDataRead);
                }

                // The array is exactly as long as what was read; byte 0 is the report ID, which
                // Hid skips.
                var data = new byte[bytesRead];
                Marshal.Copy(buffer, data, 0, bytesRead);
                return new HidDeviceData(data, HidDeviceData.ReadStatus.Success);
            }
            finally
            {
                // Runs on every return path, releasing the event, the OVERLAPPED block and the
                // buffer in reverse order of creation.
                CloseHandle(waitEvent);
                Marshal.FreeHGlobal(overlapped);
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void Close(IntPtr handle)
        {
            // CloseHandle's result is not passed back to the caller.
            CloseHandle(handle);
        }
    }
}
