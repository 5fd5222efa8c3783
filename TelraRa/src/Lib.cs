/*
 * Exposes a static facade over the Hid class, and most methods pass calls straight through. It
 * caches two values, the channel count and a divider, which EnumerateDevices, SetActiveDevice and
 * SetActiveDeviceByPath refresh from Hid after changing the device list or the active device.
 * GetAttenuations and SetAttenuations size their arrays from that cached count and do not query
 * Hid for it, so one of those three methods has to run first. Until then the count is zero and
 * both methods work on empty arrays. Group numbers are narrowed to bytes before being returned.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace TelraRa
{
    public static class Lib
    {
        private const string VERSION = "1.0";

        public static string Version()
        {
            return VERSION;
        }

        /// <summary>
        /// Refreshed only by EnumerateDevices and the two SetActiveDevice methods.
        /// </summary>
        static uint _chcount = 0;
        static uint _divider = 1;

        /// <summary>
        /// Converts raw device values to floats by dividing each by the cached divider, so a raw 25
        /// with divider 2 gives 12.5. Only the first cached-count entries are read, so Hid must
        /// return at least that many. The return value is the count copied.
        /// </summary>
        public static int GetAttenuations(ref float[] arrayRef)
        {
            uint[] atts = Hid.GetAttenuations();
            float[] result = new float[_chcount];
            for (int i = 0; i < _chcount; i++)
            {
                result[i] = (float)atts[i] / _divider;
            }
            arrayRef = result;
            return (int)_chcount;
        }


        /// <summary>
        /// Clears Hid's device list before enumerating again, then refreshes the cached count and
        /// divider. True means Enumerate returned a list, even an empty one.
        /// </summary>
        public static bool EnumerateDevices()
        {
            Hid.RemoveAll();
            var devices = Hid.Enumerate();
            _chcount = (uint)Hid.GetChannelsCount();
            _divider = Hid.GetDivider();
            return devices != null;
        }

        public static int GetDevicesCount()
        {
            return Hid.DevicesCount();
        }

        /// <summary>
        /// Enumerates afresh on each call, so the index refers to the current enumeration order. An
        /// out-of-range index yields an empty string.
        /// </summary>
        public static string GetDevicePath(int deviceIndex)
        {
            var cypressDevices = Hid.Enumerate();
            var deviceIDs = cypressDevices.Select(device => device.Path).ToArray();
            if (deviceIndex >= 0 && deviceIndex < deviceIDs.Length)
            {
                return deviceIDs[deviceIndex];
            }
            return string.Empty;
        }

        public static void SetActiveDeviceByPath(string path)
        {
            Hid.SetActiveDevice(path);
            _chcount = (uint)Hid.GetChannelsCount();
            _divider = Hid.GetDivider();
        }

        public static void SetActiveDevice(int index)
        {
            Hid.SetActiveDevice(index);
            _chcount = (uint)Hid.GetChannelsCount();
            _divider = Hid.GetDivider();
        }

        public static bool IsPresent(string path)
        {
            return Hid.IsPresent(path);
        }

        public static int GetChannelsCount()
        {
            return Hid.GetChannelsCount();
        }
        public static string GetModel()
        {
            return Hid.GetModel();
        }
        public static string GetSerial()
        {
            return Hid.GetSerial();
        }
        public static string GetFirmwareDate()
        {
            return Hid.GetFirmwareDate();
        }
        public static string GetFirmwareVersion()
        {
            return Hid.GetFirmwareVersion();
        }
        public static string GetBootloaderVersion()
        {
            return Hid.GetBootloaderVersion();
        }
        public static string GetManufactDate()
        {
            return Hid.GetManufactDate();
        }

        public static bool GetNetworkStatus()
        {
            return Hid.GetNetworkStatus();
        }

        public static string GetIPAddress()
        {
            return Hid.GetNetworkIp();
        }
        public static string GetSubnet()
        {
            return Hid.GetNetworkMask();
        }
        public static string GetGateway()
        {
            return Hid.GetNetworkGateway();
        }
        public static bool GetDHCPState()
        {
            return Hid.GetNetworkDhcp();
        }

        public static bool IsPresentAny()
        {
            return Hid.IsPresentAny();
        }

        public static bool IsNetworkChanged()
        {
            return Hid.IsNetworkChanged();
        }

        public static void SaveNetwork(string ipStr, string maskStr, string gwStr, bool dhcp)
        {
            Hid.SaveNetwork(ipStr, maskStr, gwStr, dhcp);
        }

        public static double GetMaxAttenuation()
        {
            return Hid.GetMaxAttenuation();
        }

        public static double GetAttenuationStep()
        {
            return Hid.GetAttenuationStep();
        }
        public static void SetAttenuation(int channel, double attenuation)
        {
            Hid.SetAttenuation(channel, attenuation);
        }

        public static void SetAllAttenuations(double attenuation)
        {
            Hid.SetAllAttenuations(attenuation);
        }

        /// <summary>
        /// Copies exactly the cached channel count of floats from unmanaged memory, so the caller's
        /// buffer must hold at least that many, then widens them to double.
        /// </summary>
        public static void SetAttenuations(IntPtr values)
        {
            float[] floats = new float[_chcount];
            Marshal.Copy(values, floats, 0, (int)_chcount);
            Hid.SetAttenuations(floats.Select(i => (double)i).ToArray());
        }

        public static double GetDefaultAttenuation()
        {
            return Hid.GetDefaultAttenuation();
        }

        public static void SetDefaultAttenuation(double attenuation)
        {
            Hid.SetDefaultAttenuation(attenuation);
        }

        public static int GetOptimizeFrequencyRange()
        {
            return Hid.GetOptimizeFrequencyRange();
        }

        public static void SetOptimizeFrequencyRange(int range)
        {
            Hid.SetOptimizeFrequencyRange(range);
        }

        public static void ActivateBootloader()
        {
            Hid.ActivateBootloader();
        }

        /// <summary>
        /// Each group number is cast to byte, which keeps only the low 8 bits in an unchecked
        /// context, so 300 becomes 44. The return value is the number of groups.
        /// </summary>
        public static int GetGroups(ref byte[] arrayRef)
        {
            int[] groups = Hid.GetGroups();
            arrayRef = groups.Select(i => (byte)i).ToArray();
            return groups.Length;
        }

    }	
}
