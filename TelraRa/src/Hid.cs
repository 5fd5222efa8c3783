using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using TelraRa.Transport;

namespace TelraRa
{
    /// <summary>
    /// Keeps the list of found attenuators and the active one, and reaches each unit through its
    /// own handles: a request is a line of ASCII text sent in output reports, its answer a line read
    /// back in input reports. Raw attenuation counts are dB times the unit's divider.
    /// </summary>
    public static class Hid
    {
        private const int VendorId = 0x04B4;
        private const int ProductId = 0xA7E1;
        /// <summary>
        /// Report ID byte followed by 64 bytes of text, zero padded.
        /// </summary>
        private const int ReportLength = 65;
        private const int ReadTimeout = 1000;

        /// <summary>
        /// The HID device interface class.
        /// </summary>
        public static readonly Guid InterfaceClassGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");

        /// <summary>
        /// The operating system's HID calls; Windows unless replaced.
        /// </summary>
        public static IHidTransport Transport { get; set; } = new WindowsHidTransport();

        private static readonly List<DeviceInfo> Devices = new List<DeviceInfo>();
        private static DeviceInfo _activeDevice;

        #region Windows device notifications
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        public struct DevBroadcastHdr
        {
            public uint DbchSize;
            public uint DbchDevicetype;
            public uint DbchReserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DevBroadcastDeviceInterface
        {
            public uint DbccSize;
            public uint DbccDevicetype;
            public uint DbccReserved;
            public Guid DbccClassguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public char[] DbccName;
        }
        #endregion

        #region Device list
        /// <summary>
        /// Lists the attenuators present now. Units already listed keep their DeviceInfo; a new one
        /// gets its handles opened and its info read. Null when the search itself fails.
        /// </summary>
        public static List<DeviceInfo> Enumerate()
        {
            string[] paths;
            try
            {
                paths = AttenuatorPaths();
            }
            catch (Exception)
            {
                return null;
            }

            foreach (var gone in Devices.Where(d => !paths.Contains(d.Path)).ToList())
            {
                RemoveDevice(gone);
            }
            foreach (var path in paths.Where(p => GetDeviceByPath(p) == null))
            {
                var device = new DeviceInfo { Path = path, Vendor = VendorId.ToString("X4") };
                OpenDeviceHandles(device);
                try
                {
                    GetDeviceInfo(device);
                }
                catch (IOException)
                {
                    // Listed all the same; HasValidInfo stays false.
                }
                Devices.Add(device);
            }
            if (_activeDevice == null)
            {
                _activeDevice = Devices.FirstOrDefault();
            }
            return Devices.ToList();
        }

        public static void RemoveAll()
        {
            CloseAllHandles();
            Devices.Clear();
            _activeDevice = null;
        }

        public static int DevicesCount()
        {
            return Devices.Count;
        }

        public static bool IsPresent(string path)
        {
            return AttenuatorPaths().Contains(path.ToLowerInvariant());
        }

        public static bool IsPresentAny()
        {
            return AttenuatorPaths().Length > 0;
        }

        public static DeviceInfo GetDeviceByPath(string path)
        {
            return Devices.FirstOrDefault(d => d.Path == path.ToLowerInvariant());
        }

        public static void OpenAllHandles()
        {
            Devices.ForEach(OpenDeviceHandles);
        }

        public static void OpenDeviceHandles(DeviceInfo device)
        {
            if (device.IsOpen) return;
            device.ReadHandle = Transport.Open(device.Path, true);
            device.WriteHandle = Transport.Open(device.Path, false);
            device.IsOpen = true;
        }

        public static void CloseAllHandles()
        {
            Devices.ForEach(CloseDeviceHandles);
        }

        /// <summary>
        /// Reads the unit's model, serial, channels and limits into it.
        /// </summary>
        public static void GetDeviceInfo(DeviceInfo device)
        {
            device.HasValidInfo = false;
            var fields = Request(device, "INFO").Split(';');
            device.Model = fields[0];
            device.Serial = fields[1];
            device.ChannelsCount = int.Parse(fields[2], CultureInfo.InvariantCulture);
            device.Divider = ParseDouble(fields[3]);
            device.MinStep = ParseDouble(fields[4]);
            device.MaxAttenuation = ParseDouble(fields[5]);
            device.HasValidInfo = true;
        }

        /// <summary>
        /// Closes and drops the unit; null is ignored.
        /// </summary>
        public static void RemoveDevice(DeviceInfo device)
        {
            if (device == null) return;
            CloseDeviceHandles(device);
            Devices.Remove(device);
            if (_activeDevice == device)
            {
                _activeDevice = Devices.FirstOrDefault();
            }
        }

        public static void SetActiveDevice(string path)
        {
            _activeDevice = GetDeviceByPath(path);
        }

        public static void SetActiveDevice(int index)
        {
            _activeDevice = Devices[index];
        }

        public static void SetActiveDevice(DeviceInfo device)
        {
            _activeDevice = device;
        }
        #endregion

        #region Active device
        public static int GetChannelsCount()
        {
            return _activeDevice?.ChannelsCount ?? 0;
        }

        /// <summary>
        /// 1 while no unit is active, so that nothing divides by zero.
        /// </summary>
        public static uint GetDivider()
        {
            return _activeDevice == null ? 1 : (uint)_activeDevice.Divider;
        }

        public static string GetModel()
        {
            return _activeDevice?.Model;
        }

        public static string GetSerial()
        {
            return _activeDevice?.Serial;
        }

        public static double GetMaxAttenuation()
        {
            return _activeDevice?.MaxAttenuation ?? 0;
        }

        public static double GetAttenuationStep()
        {
            return _activeDevice?.MinStep ?? 0;
        }

        public static string GetFirmwareDate()
        {
            return Request(_activeDevice, "FWDATE");
        }

        public static string GetFirmwareVersion()
        {
            return Request(_activeDevice, "FWVER");
        }

        public static string GetBootloaderVersion()
        {
            return Request(_activeDevice, "BLVER");
        }

        public static string GetManufactDate()
        {
            return Request(_activeDevice, "MFGDATE");
        }

        /// <summary>
        /// Raw counts as the active unit holds them.
        /// </summary>
        public static uint[] GetAttenuations()
        {
            return ParseList(Request(_activeDevice, "ATT?")).Select(uint.Parse).ToArray();
        }

        /// <summary>
        /// Channels count from 1; the unit applies the value to the channel's whole group.
        /// </summary>
        public static void SetAttenuation(int channel, double attenuation)
        {
            Request(_activeDevice, $"ATT {channel} {ToRaw(attenuation)}");
        }

        public static void SetAllAttenuations(double attenuation)
        {
            Request(_activeDevice, $"ATTALL {ToRaw(attenuation)}");
        }

        /// <summary>
        /// One value per channel.
        /// </summary>
        public static void SetAttenuations(double[] attenuations)
        {
            Request(_activeDevice, "ATTS " + string.Join(",", attenuations.Select(ToRaw)));
        }

        public static double GetDefaultAttenuation()
        {
            return uint.Parse(Request(_activeDevice, "DEF?")) / _activeDevice.Divider;
        }

        public static void SetDefaultAttenuation(double attenuation)
        {
            Request(_activeDevice, $"DEF {ToRaw(attenuation)}");
        }

        /// <summary>
        /// Index into the program's frequency ranges, 0 for none; -1 from a unit without frequency
        /// optimization.
        /// </summary>
        public static int GetOptimizeFrequencyRange()
        {
            return int.Parse(Request(_activeDevice, "FREQ?"), CultureInfo.InvariantCulture);
        }

        public static void SetOptimizeFrequencyRange(int range)
        {
            Request(_activeDevice, $"FREQ {range}");
        }

        /// <summary>
        /// Group number per channel, index c-1 for channel c; all zeros from a unit without groups.
        /// </summary>
        public static int[] GetGroups()
        {
            return ParseList(Request(_activeDevice, "GRP?")).Select(g => int.Parse(g, CultureInfo.InvariantCulture)).ToArray();
        }

        public static void SetGroups(int[] groups)
        {
            Request(_activeDevice, "GRP " + string.Join(",", groups));
        }

        /// <summary>
        /// The unit restarts in firmware-update mode at once, so no answer is read.
        /// </summary>
        public static void ActivateBootloader()
        {
            Send(_activeDevice, "BOOT");
        }

        public static NetworkInfo GetNetworkSettings()
        {
            var fields = Request(_activeDevice, "NET?").Split(';');
            return new NetworkInfo
            {
                IsConnected = fields[0] == "1",
                Ip = fields[1],
                Mask = fields[2],
                Gateway = fields[3],
                IsDhcpEnabled = fields[4] == "1"
            };
        }

        public static bool GetNetworkStatus()
        {
            return GetNetworkSettings().IsConnected;
        }

        public static string GetNetworkIp()
        {
            return GetNetworkSettings().Ip;
        }

        public static string GetNetworkMask()
        {
            return GetNetworkSettings().Mask;
        }

        public static string GetNetworkGateway()
        {
            return GetNetworkSettings().Gateway;
        }

        public static bool GetNetworkDhcp()
        {
            return GetNetworkSettings().IsDhcpEnabled;
        }

        /// <summary>
        /// Whether the unit's network settings changed since they were last read.
        /// </summary>
        public static bool IsNetworkChanged()
        {
            return Request(_activeDevice, "NETCHG?") == "1";
        }

        public static void SaveNetwork(string ip, string mask, string gateway, bool dhcp)
        {
            Request(_activeDevice, $"NET {ip};{mask};{gateway};{(dhcp ? 1 : 0)}");
        }

        /// <summary>
        /// Remote ends of the unit's Telnet sessions, null for a free session slot.
        /// </summary>
        public static IPEndPoint[] GetTelnetStatus()
        {
            return ParseList(Request(_activeDevice, "TELNET?")).Select(session =>
            {
                if (session == "-") return null;
                var colon = session.LastIndexOf(':');
                return new IPEndPoint(IPAddress.Parse(session.Substring(0, colon)), int.Parse(session.Substring(colon + 1)));
            }).ToArray();
        }
        #endregion

        /// <summary>
        /// The unit's values in dB, also kept in its Attenuations.
        /// </summary>
        public static double[] GetAttenuations(DeviceInfo device)
        {
            device.Attenuations = ParseList(Request(device, "ATT?")).Select(raw => uint.Parse(raw) / device.Divider).ToArray();
            return device.Attenuations;
        }

        #region Reports
        /// <summary>
        /// Present HID paths with the attenuator's vendor and product id, lowercase.
        /// </summary>
        private static string[] AttenuatorPaths()
        {
            var ids = $"vid_{VendorId:x4}&pid_{ProductId:x4}";
            return Transport.GetDevicePaths().Select(p => p.ToLowerInvariant()).Where(p => p.Contains(ids)).ToArray();
        }

        private static void CloseDeviceHandles(DeviceInfo device)
        {
            if (!device.IsOpen) return;
            Transport.Close(device.ReadHandle);
            Transport.Close(device.WriteHandle);
            device.IsOpen = false;
        }

        /// <summary>
        /// Writes the command line in as many output reports as it takes.
        /// </summary>
        private static void Send(DeviceInfo device, string command)
        {
            var bytes = Encoding.ASCII.GetBytes(command + "\n");
            for (var offset = 0; offset < bytes.Length; offset += ReportLength - 1)
            {
                var report = new byte[ReportLength];
                Array.Copy(bytes, offset, report, 1, Math.Min(ReportLength - 1, bytes.Length - offset));
                if (!Transport.Write(device.WriteHandle, report))
                {
                    throw new IOException($"Writing to {device.Path} failed");
                }
            }
        }

        /// <summary>
        /// Sends the command and reads input reports until the answer line is complete. A read
        /// that fails, or an answer beginning with ERR, throws.
        /// </summary>
        private static string Request(DeviceInfo device, string command)
        {
            Send(device, command);
            var answer = new StringBuilder();
            while (answer.ToString().IndexOf('\n') < 0)
            {
                var data = Transport.Read(device.ReadHandle, ReportLength, ReadTimeout);
                if (data.Status != HidDeviceData.ReadStatus.Success)
                {
                    throw new IOException($"Reading from {device.Path} failed: {data.Status}");
                }
                answer.Append(Encoding.ASCII.GetString(data.Data, 1, data.Data.Length - 1).TrimEnd('\0'));
            }

            var line = answer.ToString().TrimEnd('\n');
            if (line.StartsWith("ERR"))
            {
                throw new IOException($"{device.Path} refused {command}: {line}");
            }
            return line;
        }

        private static string[] ParseList(string text)
        {
            return text.Length == 0 ? new string[0] : text.Split(',');
        }

        private static double ParseDouble(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static uint ToRaw(double attenuation)
        {
            return (uint)Math.Round(attenuation * _activeDevice.Divider);
        }
        #endregion
    }
}
