/*
 * Plain mutable data holder with no logic or validation, so keeping its values consistent is left
 * to whatever code assigns them.
 */
using System;

namespace TelraRa
{
    public class DeviceInfo
    {
        public string Path { get; set; }
        public string Vendor { get; set; }
        public string Serial { get; set; }
        public string Model { get; set; }
        public int ChannelsCount { get; set; }
        public double Divider { get; set; }
        public double MinStep { get; set; }
        public double MaxAttenuation { get; set; }
        /// <summary>
        /// Null until assigned, and the array itself is exposed, so callers can change its elements
        /// without using the setter.
        /// </summary>
        public double[] Attenuations { get; set; }
        /// <summary>
        /// Internal, so these handles are visible only within this assembly; both are IntPtr.Zero
        /// until set.
        /// </summary>
        internal IntPtr ReadHandle { get; set; }
        internal IntPtr WriteHandle { get; set; }
        public bool IsOpen { get; set; }
        public bool HasValidInfo { get; set; }
    }
}
