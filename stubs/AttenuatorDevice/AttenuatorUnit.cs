// Stand-in for one attenuator unit, which can't be had here: it keeps the unit's state and answers
// the command lines that TelraRa.Hid sends.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using TelraRa;

namespace AttenuatorDevice
{
    /// <summary>
    /// One simulated attenuator, described by whoever creates it. Values are kept within
    /// 0..MaxAttenuation, a channel set applies to its whole group, and firmware-update mode moves
    /// the unit off the attenuator's product id.
    /// </summary>
    public class AttenuatorUnit
    {
        private const string BootloaderProductId = "pid_b007";

        private uint[] _attenuations;
        private int[] _groups;

        public string Path { get; set; }
        public string Serial { get; set; }
        public string Model { get; set; }
        public int ChannelsCount { get; set; }
        public double Divider { get; set; } = 1;
        public double MinStep { get; set; }
        public double MaxAttenuation { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareDate { get; set; }
        public string BootloaderVersion { get; set; }
        public string ManufactDate { get; set; }
        /// <summary>
        /// The attenuation every channel starts with.
        /// </summary>
        public double DefaultAttenuation { get; set; }
        /// <summary>
        /// -1: no frequency optimization.
        /// </summary>
        public int FrequencyRange { get; set; } = -1;
        /// <summary>
        /// Group number per channel; all zeros (the default): no group support.
        /// </summary>
        public int[] Groups
        {
            get => _groups ?? (_groups = new int[ChannelsCount]);
            set => _groups = value;
        }
        public NetworkInfo Network { get; set; } = new NetworkInfo();
        /// <summary>
        /// Remote ends of the Telnet sessions, null for a free slot.
        /// </summary>
        public IPEndPoint[] TelnetSessions { get; set; } = new IPEndPoint[0];
        public bool IsPlugged { get; private set; } = true;
        public bool IsNetworkChanged { get; private set; }

        private uint[] Attenuations => _attenuations ??
            (_attenuations = Enumerable.Repeat(Clamp(DefaultAttenuation * Divider), ChannelsCount).ToArray());

        public void Unplug()
        {
            IsPlugged = false;
        }

        public void Plug()
        {
            IsPlugged = true;
        }

        /// <summary>
        /// The answer line to one command line, or null for a command the unit does not answer.
        /// </summary>
        internal string Answer(string request)
        {
            var space = request.IndexOf(' ');
            var command = space < 0 ? request : request.Substring(0, space);
            var argument = space < 0 ? string.Empty : request.Substring(space + 1);
            switch (command)
            {
                case "INFO":
                    return string.Join(";", Model, Serial, ChannelsCount, Format(Divider), Format(MinStep), Format(MaxAttenuation));
                case "FWVER":
                    return FirmwareVersion;
                case "FWDATE":
                    return FirmwareDate;
                case "BLVER":
                    return BootloaderVersion;
                case "MFGDATE":
                    return ManufactDate;
                case "ATT?":
                    return string.Join(",", Attenuations);
                case "ATT":
                    var parts = argument.Split(' ');
                    var channel = int.Parse(parts[0]);
                    if (channel < 1 || channel > ChannelsCount) return "ERR channel";
                    for (var c = 1; c <= ChannelsCount; c++)
                    {
                        if (c == channel || (Groups[channel - 1] != 0 && Groups[c - 1] == Groups[channel - 1]))
                        {
                            Attenuations[c - 1] = Clamp(double.Parse(parts[1]));
                        }
                    }
                    return "OK";
                case "ATTALL":
                    _attenuations = Enumerable.Repeat(Clamp(double.Parse(argument)), ChannelsCount).ToArray();
                    return "OK";
                case "ATTS":
                    var values = argument.Split(',');
                    if (values.Length != ChannelsCount) return "ERR count";
                    _attenuations = values.Select(v => Clamp(double.Parse(v))).ToArray();
                    return "OK";
                case "DEF?":
                    return Clamp(DefaultAttenuation * Divider).ToString();
                case "DEF":
                    DefaultAttenuation = Clamp(double.Parse(argument)) / Divider;
                    return "OK";
                case "FREQ?":
                    return FrequencyRange.ToString();
                case "FREQ":
                    FrequencyRange = int.Parse(argument);
                    return "OK";
                case "GRP?":
                    return string.Join(",", Groups);
                case "GRP":
                    var groups = argument.Split(',').Select(int.Parse).ToArray();
                    if (groups.Length != ChannelsCount) return "ERR count";
                    Groups = groups;
                    return "OK";
                case "BOOT":
                    Path = Regex.Replace(Path, "pid_[0-9a-f]{4}", BootloaderProductId, RegexOptions.IgnoreCase);
                    return null;
                case "NET?":
                    IsNetworkChanged = false;
                    return string.Join(";", Network.IsConnected ? 1 : 0, Network.Ip, Network.Mask, Network.Gateway,
                        Network.IsDhcpEnabled ? 1 : 0);
                case "NET":
                    var fields = argument.Split(';');
                    Network = new NetworkInfo
                    {
                        IsConnected = Network.IsConnected,
                        Ip = fields[0],
                        Mask = fields[1],
                        Gateway = fields[2],
                        IsDhcpEnabled = fields[3] == "1"
                    };
                    IsNetworkChanged = true;
                    return "OK";
                case "NETCHG?":
                    return IsNetworkChanged ? "1" : "0";
                case "TELNET?":
                    return string.Join(",", TelnetSessions.Select(s => s?.ToString() ?? "-"));
                default:
                    return "ERR unknown command " + command;
            }
        }

        private uint Clamp(double raw)
        {
            return (uint)Math.Max(0, Math.Min(Math.Round(raw), MaxAttenuation * Divider));
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
