/*
 * Drives Lib and Hid end to end against two attenuator units reached through AttenuatorTransport,
 * checking what each call reports back from the units' own state. xUnit builds a new instance for
 * every test, so each test gets fresh units, a new transport in Hid.Transport and a fresh
 * enumeration. After that enumeration A1 sits at index 0 and B2 at index 1. Some tests change a
 * unit directly, by unplugging it or filling its Telnet slots, and then check how Lib and Hid
 * react.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using AttenuatorDevice;
using TelraRa;
using Xunit;

// Hid keeps one static device list, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelraRa.Tests
{
    /// <summary>
    /// Each Lib job through Lib, Hid and the stand-in attenuators.
    /// </summary>
    public class LibTests
    {
        /// <summary>
        /// The two units differ in every scale: A1 has 24 channels in quarter steps (Divider 4) up
        /// to 120, and B2 has 4 channels in half steps (Divider 2) up to 63. A wrong divider or
        /// channel count therefore shows in the readings.
        /// </summary>
        private readonly AttenuatorUnit _first = Unit("A1", "RA-24-120", 24, 4, 0.25, 120);
        private readonly AttenuatorUnit _second = Unit("B2", "RA-4-63", 4, 2, 0.5, 63);

        public LibTests()
        {
            // The transport has to be in place before enumerating, and the order of the units
            // given to it fixes the list indices the tests rely on.
            Hid.Transport = new AttenuatorTransport(_first, _second);
            Assert.True(Lib.EnumerateDevices());
        }

        private static AttenuatorUnit Unit(string serial, string model, int channels, double divider, double step, double max)
        {
            // The path holds a four-hex-digit product id after PID_, which is the part the unit's
            // BOOT command rewrites. The firmware version is built from the serial, so the two
            // units answer differently.
            return new AttenuatorUnit
            {
                Path = $@"\\?\HID#VID_04B4&PID_A7E1#7&{serial}&0&0000#{{4d1e55b2-f16f-11cf-88cb-001111000030}}",
                Serial = serial, Model = model, ChannelsCount = channels, Divider = divider, MinStep = step, MaxAttenuation = max,
                FirmwareVersion = "2.1." + serial, FirmwareDate = "2026-03-01", BootloaderVersion = "1.4", ManufactDate = "2026-04-15"
            };
        }

        [Fact]
        public void FindsUnitsAndChoosesTheActiveOneByIndexAndByPath()
        {
            Assert.Equal(2, Lib.GetDevicesCount());
            // Lib hands paths back lowercased, so the expected value lowercases the unit's own
            // path.
            Assert.Equal(_second.Path.ToLowerInvariant(), Lib.GetDevicePath(1));

            Lib.SetActiveDeviceByPath(Lib.GetDevicePath(1));
            Assert.Equal("B2", Lib.GetSerial());
            Assert.Equal(4, Lib.GetChannelsCount());

            Lib.SetActiveDevice(0);
            Assert.Equal("A1", Lib.GetSerial());
            Assert.True(Lib.IsPresentAny());
        }

        [Fact]
        public void ReadsTheActiveUnitsInfo()
        {
            Lib.SetActiveDevice(1);
            Assert.Equal("RA-4-63", Lib.GetModel());
            Assert.Equal(63, Lib.GetMaxAttenuation());
            Assert.Equal(0.5, Lib.GetAttenuationStep());
            Assert.Equal("2.1.B2", Lib.GetFirmwareVersion());
            Assert.Equal("2026-03-01", Lib.GetFirmwareDate());
            Assert.Equal("1.4", Lib.GetBootloaderVersion());
            Assert.Equal("2026-04-15", Lib.GetManufactDate());
        }

        [Fact]
        public void SetsAndReadsAttenuationsScaledByTheDivider()
        {
            float[] values = null;

            // The unit stores rounded whole numbers, so values pass as steps of 1/Divider. On A1,
            // 100.25 is 401 and 7.75 is 31, both under its ceiling of 120 × 4 = 480, so both come
            // back unchanged.
            Lib.SetAllAttenuations(100.25);
            Assert.Equal(24, Lib.GetAttenuations(ref values));
            Assert.All(values, v => Assert.Equal(100.25f, v));

            // Channels are numbered from 1, so channel 3 is the third reading.
            Lib.SetAttenuation(3, 7.75);
            Lib.GetAttenuations(ref values);
            Assert.Equal(new[] { 100.25f, 100.25f, 7.75f, 100.25f }, values.Take(4));

            // The halves from 0 to 11.5 are exact in float and are whole quarter steps on A1, so
            // the read-back can be compared exactly.
            var floats = Enumerable.Range(0, 24).Select(i => i * 0.5f).ToArray();
            var unmanaged = Marshal.AllocHGlobal(sizeof(float) * floats.Length);
            Marshal.Copy(floats, 0, unmanaged, floats.Length);
            // The block holds 24 floats, one per channel of A1, and is freed right after the call,
            // so SetAttenuations has to have read it before returning.
            Lib.SetAttenuations(unmanaged);
            Marshal.FreeHGlobal(unmanaged);
            Lib.GetAttenuations(ref values);
            Assert.Equal(floats, values);
        }

        [Fact]
        public void ReadsAnyListedUnitInItsOwnScale()
        {
            var second = Hid.GetDeviceByPath(_second.Path);
            Lib.SetActiveDevice(1);
            Lib.SetAllAttenuations(12.5);

            // A1 is made active before the read, so B2's values must be scaled with B2's own
            // divider, not the active unit's, to read 12.5.
            Lib.SetActiveDevice(0);
            var values = Hid.GetAttenuations(second);
            Assert.Equal(new[] { 12.5, 12.5, 12.5, 12.5 }, values);
            // The read also leaves its result on the device object as that same array.
            Assert.Same(values, second.Attenuations);
        }

        [Fact]
        public void SavesDefaultAttenuationAndFrequencyRange()
        {
            Assert.Equal(-1, Lib.GetOptimizeFrequencyRange());
            // On A1, 30.75 is 123 quarter steps; the unit keeps 123 / 4 and reports 123 back, so
            // the value reads back exactly.
            Lib.SetDefaultAttenuation(30.75);
            Lib.SetOptimizeFrequencyRange(4);

            Assert.Equal(30.75, Lib.GetDefaultAttenuation());
            Assert.Equal(4, Lib.GetOptimizeFrequencyRange());
        }

        [Fact]
        public void SavesNetworkSettingsAndReportsTheChangeUntilRead()
        {
            // Telnet slots are set on the unit directly; the unit answers '-' for the empty slot,
            // and Hid must turn it back into null.
            _first.TelnetSessions = new[] { new IPEndPoint(IPAddress.Loopback, 50123), null };
            Assert.False(Lib.IsNetworkChanged());

            Lib.SaveNetwork("127.0.0.20", "255.0.0.0", "127.0.0.1", false);
            Assert.True(Lib.IsNetworkChanged());
            Assert.Equal("127.0.0.20", Lib.GetIPAddress());
            // Only the unit's NET? query clears the changed flag, so reading the address above
            // must have gone through NET?.
            Assert.False(Lib.IsNetworkChanged());
            Assert.Equal("255.0.0.0", Lib.GetSubnet());
            Assert.Equal("127.0.0.1", Lib.GetGateway());
            Assert.False(Lib.GetDHCPState());
            // NET keeps the unit's earlier connection state, so this reports what the unit had,
            // not anything saved.
            Assert.False(Lib.GetNetworkStatus());
            Assert.Equal(new[] { new IPEndPoint(IPAddress.Loopback, 50123), null }, Hid.GetTelnetStatus());
        }

        [Fact]
        public void ReadsGroupsSetOnTheUnit()
        {
            byte[] groups = null;
            Lib.SetActiveDevice(1);
            // B2 starts with four zero group numbers, one per channel.
            Assert.Equal(4, Lib.GetGroups(ref groups));
            Assert.Equal(new byte[4], groups);

            // The unit accepts a group list only when it has exactly one entry per channel, four
            // here.
            Hid.SetGroups(new[] { 1, 1, 2, 2 });
            Lib.GetGroups(ref groups);
            Assert.Equal(new byte[] { 1, 1, 2, 2 }, groups);
        }

        [Fact]
        public void FirmwareUpdateModeTakesTheUnitOffTheList()
        {
            var path = Lib.GetDevicePath(0);
            // BOOT rewrites the active unit's product id in its path and gets no answer. The path
            // read beforehand then matches no present unit, and the next enumeration keeps only
            // B2, which then reads as the active unit.
            Lib.ActivateBootloader();

            Assert.False(Lib.IsPresent(path));
            Lib.EnumerateDevices();
            Assert.Equal(1, Lib.GetDevicesCount());
            Assert.Equal("B2", Lib.GetSerial());
        }

        [Fact]
        public void EnumerateKeepsListedUnitsAndDropsUnpluggedOnes()
        {
            var listed = Hid.Enumerate();
            _second.Unplug();

            var found = Hid.Enumerate();
            // Enumerating again keeps the very object already listed for a unit that is still
            // present, and drops the unplugged one from path lookups.
            Assert.Same(listed[0], Assert.Single(found));
            Assert.Null(Hid.GetDeviceByPath(_second.Path));

            _second.Plug();
            Assert.Equal("B2", Hid.Enumerate()[1].Serial);
        }

        [Fact]
        public void OutOfRangePathIndexGivesAnEmptyString()
        {
            // With two units listed, 2 and -1 both fall outside 0..1.
            Assert.Equal(string.Empty, Lib.GetDevicePath(2));
            Assert.Equal(string.Empty, Lib.GetDevicePath(-1));
        }

        [Fact]
        public void UnpluggedUnitIsNotPresentAndReadingItFailsWithItsStatus()
        {
            // Only the unit changes, while A1 stays the active device, so reading from it fails
            // with an IOException that names the NotConnected status.
            _first.Unplug();

            Assert.False(Lib.IsPresent(_first.Path));
            var error = Assert.Throws<IOException>(() => Lib.GetFirmwareVersion());
            Assert.Contains(nameof(HidDeviceData.ReadStatus.NotConnected), error.Message);
        }

        [Fact]
        public void RefusedCommandIsAnError()
        {
            // Channel 25 is beyond A1's 24 channels, so the unit answers 'ERR channel', and Lib
            // has to turn that into an IOException.
            Assert.Throws<IOException>(() => Lib.SetAttenuation(25, 1));
        }

        [Fact]
        public void DeviceBroadcastGivesTheWholePathAsMainWindowDecodesIt()
        {
            // MainWindow marshals the filter with no name before registering.
            var filter = new Hid.DevBroadcastDeviceInterface { DbccDevicetype = 5, DbccClassguid = Hid.InterfaceClassGuid };
            // The block is sized from the marshalled struct, so the encoded path and its
            // terminator must fit after offset 28.
            var size = Marshal.SizeOf(filter);
            var broadcast = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(filter, broadcast, false);
                // Windows writes the name in UTF-16 after the 28-byte header and class GUID.
                var name = Encoding.Unicode.GetBytes(_first.Path + "\0");
                Marshal.Copy(name, 0, broadcast + 28, name.Length);

                var devInter = (Hid.DevBroadcastDeviceInterface)Marshal.PtrToStructure(broadcast, typeof(Hid.DevBroadcastDeviceInterface));
                // The name field is turned back into bytes with the default code page, those bytes
                // are read as UTF-16, and the result is lowercased. The test passes only if this
                // yields the path that was written.
                var devPathEncoded = Encoding.Unicode.GetString(Encoding.Default.GetBytes(devInter.DbccName)).ToLower();
                // The name ends at the first null; if there is none, IndexOf gives -1 and Remove
                // throws.
                devPathEncoded = devPathEncoded.Remove(devPathEncoded.IndexOf('\0'));

                Assert.Equal(Lib.GetDevicePath(0), devPathEncoded);
            }
            finally
            {
                Marshal.FreeHGlobal(broadcast);
            }
        }
    }
}
