/*
 * Drives two simulated attenuators, of 4 and 8 channels, which AttenuatorTransport serves to Hid
 * in place of the Windows calls. After EnumerateDevices, it makes each unit active in turn and
 * prints its serial, model and channel count. It then writes a ramp of values through an unmanaged
 * float buffer, sets channel 1 to 20.5 and prints what it reads back.
 */
using System;
using System.Runtime.InteropServices;
using AttenuatorDevice;
using TelraRa;

// Two stand-in units of different channel counts, driven through Lib only.
Hid.Transport = new AttenuatorTransport(
    new AttenuatorUnit
    {
        Path = @"\\?\hid#vid_04b4&pid_a7e1#7&2f1c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
        Serial = "EX-0001", Model = "RA-4-95", ChannelsCount = 4, Divider = 4, MinStep = 0.25, MaxAttenuation = 95
    },
    new AttenuatorUnit
    {
        Path = @"\\?\hid#vid_04b4&pid_a7e1#7&3a0d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
        Serial = "EX-0002", Model = "RA-8-63", ChannelsCount = 8, Divider = 2, MinStep = 0.5, MaxAttenuation = 63
    });

Lib.EnumerateDevices();
for (var index = 0; index < Lib.GetDevicesCount(); index++)
{
    Lib.SetActiveDevice(index);
    Console.WriteLine($"Unit {index}: serial {Lib.GetSerial()}, model {Lib.GetModel()}, {Lib.GetChannelsCount()} channels");

    var values = new float[Lib.GetChannelsCount()];
    for (var channel = 0; channel < values.Length; channel++)
    {
        // Gives 0, 1.5, 3 and so on; the eight-channel unit gets 0 up to 10.5.
        values[channel] = channel * 1.5f;
    }
    var unmanaged = Marshal.AllocHGlobal(sizeof(float) * values.Length);
    Marshal.Copy(values, 0, unmanaged, values.Length);
    Lib.SetAttenuations(unmanaged);
    Marshal.FreeHGlobal(unmanaged);
    Lib.SetAttenuation(1, 20.5);

    // Passed by ref so the call can hand back an array, with its count returned separately.
    float[] readBack = null;
    var count = Lib.GetAttenuations(ref readBack);
    Console.WriteLine($"  {count} attenuations read back (dB): {string.Join(", ", readBack)}");
}
