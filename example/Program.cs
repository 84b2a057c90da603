/*
 * Initialises the MDI library, prints its version and one line per device, then reads the devices
 * once and then continuously while the registered callbacks print each message and reading. Native
 * structures go through unmanaged buffers that are copied out and then freed. The callbacks are
 * registered before any read and unregistered before the library is freed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MdiLibCSharp.Example
{
    /// <summary>
    /// Example program: finds the devices, describes them, reads them once and then every interval,
    /// printing what the message and data callbacks receive.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The callbacks stay referenced while registered, so the collector keeps their delegates.
        /// </summary>
        private static readonly MdiLib.MdiMsgCallback MsgCallback = OnMessage;
        /// <summary>
        /// Passing these fields rather than method groups gives native code the same delegate
        /// instance on registration and unregistration; the tests show unregistering refuses a
        /// different instance.
        /// </summary>
        private static readonly MdiLib.MdiDataCallback DataCallback = OnData;

        /// <summary>
        /// Runs the example; 1 when the library can't be initialised (for example MDI_DEVICES unset).
        /// </summary>
        public static int Main()
        {
            // Success codes are positive, so zero or a negative code ends the program before any
            // other call.
            if (MdiLib.MdiInitializeLibrary(out uint numDevices) <= 0)
            {
                Console.Error.WriteLine("MdiInitializeLibrary failed: MDI_DEVICES must name a device file");
                return 1;
            }
            Console.WriteLine($"{numDevices} devices found");

            // MdiGetVersion fills memory owned by the caller; the struct is copied out with
            // PtrToStructure and the buffer is freed whether or not the call succeeded.
            IntPtr pVersion = Marshal.AllocHGlobal(Marshal.SizeOf<MdiLib.sMdiVersion>());
            if (MdiLib.MdiGetVersion(pVersion) > 0)
            {
                var version = Marshal.PtrToStructure<MdiLib.sMdiVersion>(pVersion);
                Console.WriteLine($"MDI library {Text(version.MdiLib)}, driver library {Text(version.FtdiLib)}");
            }
            Marshal.FreeHGlobal(pVersion);

            // Device numbers start at 1, so with three devices the array is {1, 2, 3}; it is
            // reused below as the list for the single read.
            var devNos = new uint[numDevices];
            // One buffer serves every device because each struct is copied out before the next
            // call overwrites it.
            IntPtr pDevice = Marshal.AllocHGlobal(Marshal.SizeOf<MdiLib.sMdiDevice>());
            for (uint i = 0; i < numDevices; i++)
            {
                devNos[i] = i + 1;
                if (MdiLib.MdiGetDevice(devNos[i], pDevice) > 0)
                {
                    var device = Marshal.PtrToStructure<MdiLib.sMdiDevice>(pDevice);
                    var type = (MdiLib.tIndicatorSubtype)device.IndicatorSubType;
                    // The subtype prints as its name only when it converts to the enum and back
                    // unchanged and is a defined member; otherwise it prints as the raw number.
                    bool known = (int)type == device.IndicatorSubType && Enum.IsDefined(typeof(MdiLib.tIndicatorSubtype), type);
                    Console.WriteLine($"Device {device.DevNo}: {Text(device.DeviceName)}, serial {Text(device.Serial)}, "
                        + $"firmware {Text(device.FwVersion)}, type {(known ? type.ToString() : device.IndicatorSubType.ToString())}");
                }
            }
            Marshal.FreeHGlobal(pDevice);

            MdiLib.MdiRegisterMsgCallback(MsgCallback);
            // A count of 0 with a null list registers every device; the zero context comes back to
            // OnData, which ignores it.
            MdiLib.MdiRegisterDataCallback(DataCallback, 0, null, IntPtr.Zero);
            if (numDevices > 0)
            {
                var values = new double[numDevices];
                // Pinning stops the array moving while native code reads it through the raw
                // address; the handle is freed after both calls.
                GCHandle handle = GCHandle.Alloc(devNos, GCHandleType.Pinned);
                // The request reads each device once and fires the callbacks; the poll then
                // returns each device's latest value in devNos order, or NO_VAL if none has been
                // read.
                MdiLib.MdiRequestData(devNos.Length, handle.AddrOfPinnedObject());
                if (MdiLib.MdiPollData(devNos.Length, handle.AddrOfPinnedObject(), values) > 0)
                {
                    Console.WriteLine("Poll: " + string.Join(", ", devNos.Select((devNo, i) => $"device {devNo} = {Value(values[i])}")));
                }
                handle.Free();
            }

            Console.WriteLine("Continuous request every 200 ms");
            MdiLib.MdiStartContinuousRequestAllData(200, 0);
            // The 700 ms sleep lets about three 200 ms rounds of callbacks arrive before the stop.
            Thread.Sleep(700);
            MdiLib.MdiStopContinuousRequestAllData();

            MdiLib.MdiUnregisterDataCallback(DataCallback);
            MdiLib.MdiUnregisterMsgCallback();
            MdiLib.MdiFreeLibrary();
            return 0;
        }

        private static void OnMessage(int msg, uint DeviceNo, int param)
        {
            // Finds the name by reflection over MdiLib's public fields that start with WM_MDI_ and
            // equal msg; an unknown code prints as its number.
            string name = typeof(MdiLib).GetFields().FirstOrDefault(f => f.Name.StartsWith("WM_MDI_") && (int)f.GetValue(null) == msg)?.Name;
            Console.WriteLine($"  {name ?? msg.ToString()}: device {DeviceNo}, param {param}");
        }

        private static void OnData(int numDevices, IntPtr pDevNoArray, IntPtr pData, IntPtr context)
        {
            var devNos = new int[numDevices];
            var values = new double[numDevices];
            Marshal.Copy(pDevNoArray, devNos, 0, numDevices);
            Marshal.Copy(pData, values, 0, numDevices);
            Console.WriteLine("  Data: " + string.Join(", ", devNos.Select((devNo, i) => $"device {devNo} = {Value(values[i])}")));
        }

        private static string Value(double value)
        {
            // NO_VAL is compared exactly and printed by name; other values use the invariant
            // culture, so the decimal separator is always a point.
            return value == MdiLib.NO_VAL ? "NO_VAL" : value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Text(MdiLib.libVersion version)
        {
            return $"{version.major}.{version.minor}.{version.micro}.{version.nano}";
        }

        private static string Text(byte[] chars)
        {
            // Fixed-size fields are cut at the first zero byte, so "A001" followed by zeros gives
            // A001; with no zero the whole array is decoded.
            int length = Array.IndexOf(chars, (byte)0);
            return Encoding.ASCII.GetString(chars, 0, length < 0 ? chars.Length : length);
        }
    }
}
