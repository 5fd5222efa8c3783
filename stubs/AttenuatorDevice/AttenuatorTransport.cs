// Stand-in for the operating system's HID calls, which reach no real attenuator here: it serves
// any number of simulated AttenuatorUnits to TelraRa.Hid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TelraRa;
using TelraRa.Transport;

namespace AttenuatorDevice
{
    /// <summary>
    /// Lists the plugged units' paths and carries reports between Hid and the units: the text of
    /// output reports up to a newline is one command, and its answer line comes back in input
    /// reports.
    /// </summary>
    public class AttenuatorTransport : IHidTransport
    {
        private class OpenHandle
        {
            public AttenuatorUnit Unit;
            public string Path;
            public readonly StringBuilder Received = new StringBuilder();
            public readonly Queue<byte[]> Answers = new Queue<byte[]>();
        }

        private readonly Dictionary<IntPtr, OpenHandle> _handles = new Dictionary<IntPtr, OpenHandle>();
        private int _lastHandle;

        public List<AttenuatorUnit> Units { get; }

        public AttenuatorTransport(params AttenuatorUnit[] units)
        {
            Units = units.ToList();
        }

        public string[] GetDevicePaths()
        {
            return Units.Where(u => u.IsPlugged).Select(u => u.Path).ToArray();
        }

        /// <summary>
        /// Both handles of one unit share its answers: a path's read handle reads what was written
        /// through its write handle.
        /// </summary>
        public IntPtr Open(string path, bool forRead)
        {
            var unit = Units.FirstOrDefault(u => u.IsPlugged && string.Equals(u.Path, path, StringComparison.OrdinalIgnoreCase));
            if (unit == null) return new IntPtr(-1);
            var shared = _handles.Values.FirstOrDefault(h => h.Unit == unit && h.Path == unit.Path);
            var handle = new IntPtr(++_lastHandle);
            _handles[handle] = shared ?? new OpenHandle { Unit = unit, Path = unit.Path };
            return handle;
        }

        /// <summary>
        /// A report to a unit that is gone is lost, as it is on the wire.
        /// </summary>
        public bool Write(IntPtr handle, byte[] report)
        {
            if (!_handles.TryGetValue(handle, out var open)) return false;
            if (!IsConnected(open)) return true;

            open.Received.Append(Encoding.ASCII.GetString(report, 1, report.Length - 1).TrimEnd('\0'));
            var text = open.Received.ToString();
            var newline = text.IndexOf('\n');
            if (newline < 0) return true;
            open.Received.Clear();

            var answer = open.Unit.Answer(text.Substring(0, newline));
            if (answer == null) return true;
            var bytes = Encoding.ASCII.GetBytes(answer + "\n");
            for (var offset = 0; offset < bytes.Length; offset += report.Length - 1)
            {
                var input = new byte[report.Length];
                Array.Copy(bytes, offset, input, 1, Math.Min(report.Length - 1, bytes.Length - offset));
                open.Answers.Enqueue(input);
            }
            return true;
        }

        /// <summary>
        /// NotConnected once the unit is unplugged or has left the path it was opened on; an
        /// empty answer queue times out at once.
        /// </summary>
        public HidDeviceData Read(IntPtr handle, int reportLength, int timeout)
        {
            if (!_handles.TryGetValue(handle, out var open) || !IsConnected(open))
            {
                return new HidDeviceData(HidDeviceData.ReadStatus.NotConnected);
            }
            return open.Answers.Count == 0
                ? new HidDeviceData(HidDeviceData.ReadStatus.WaitTimedOut)
                : new HidDeviceData(open.Answers.Dequeue(), HidDeviceData.ReadStatus.Success);
        }

        public void Close(IntPtr handle)
        {
            _handles.Remove(handle);
        }

        private static bool IsConnected(OpenHandle open)
        {
            return open.Unit.IsPlugged && open.Unit.Path == open.Path;
        }
    }
}
