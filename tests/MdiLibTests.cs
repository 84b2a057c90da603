/*
 * Exercises each wrapper call against three gauges and checks status codes and the exact values
 * from each gauge's repeating readings. Each test initialises the library itself and Dispose frees
 * it, so every test starts from an uninitialised library. The assembly attribute runs the tests
 * one at a time because the library state and the environment variable belong to the whole
 * process. The callbacks record into messages and data, which the assertions compare with the
 * expected sequences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MdiLibCSharp.Tests
{
    /// <summary>
    /// Tests of the wrapper on the stand-in for MDI.dll, with the gauges of devices.txt:
    /// A (values 1.5 2.5), B (E 3) and C (- 4).
    /// </summary>
    public class MdiLibTests : IDisposable
    {
        private const double NO_VAL = MdiLib.NO_VAL;
        private static readonly uint[] All = { 1, 2, 3 };
        /// <summary>
        /// Added and counted under a lock because continuous requests can deliver messages while
        /// the test is counting ticks.
        /// </summary>
        private readonly List<(int, uint, int)> messages = new List<(int, uint, int)>();
        private readonly List<string> data = new List<string>();
        private IntPtr dataContext;
        private readonly MdiLib.MdiMsgCallback msgCallback;
        /// <summary>
        /// These are kept in fields so that unregistering passes the same instance that was
        /// registered.
        /// </summary>
        private readonly MdiLib.MdiDataCallback dataCallback;

        public MdiLibTests()
        {
            msgCallback = (msg, devNo, param) => { lock (messages) messages.Add((msg, devNo, param)); };
            dataCallback = (numDevices, pDevNoArray, pData, context) =>
            {
                var devNos = new int[numDevices];
                var values = new double[numDevices];
                Marshal.Copy(pDevNoArray, devNos, 0, numDevices);
                Marshal.Copy(pData, values, 0, numDevices);
                data.Add(string.Join(" ", devNos.Select((devNo, i) => FormattableString.Invariant($"{devNo}={values[i]}"))));
                dataContext = context;
            };
        }

        public void Dispose()
        {
            // Runs after every test and ignores the result, because MdiFreeLibrary just returns
            // failure when the library was already freed or never initialised.
            MdiLib.MdiFreeLibrary();
        }

        /// <summary>
        /// Changes MDI_DEVICES through the C library, so the native process environment sees the
        /// new value.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private static void Initialize()
        {
            Assert.True(MdiLib.MdiInitializeLibrary(out uint count) > 0);
            Assert.Equal(3u, count);
        }

        private static int Pinned(uint[] devNos, Func<IntPtr, int> call)
        {
            // Pins the array so native code can read it at a fixed address; the finally frees the
            // handle even if the call throws.
            GCHandle handle = GCHandle.Alloc(devNos, GCHandleType.Pinned);
            try
            {
                return call(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        private static int Request(params uint[] devNos)
        {
            return Pinned(devNos, p => MdiLib.MdiRequestData(devNos.Length, p));
        }

        private static double[] Poll(params uint[] devNos)
        {
            var values = new double[devNos.Length];
            // Asserts success, so callers get values only for valid numbers; the tests of invalid
            // numbers call Pinned directly.
            Assert.True(Pinned(devNos, p => MdiLib.MdiPollData(devNos.Length, p, values)) > 0);
            return values;
        }

        private static int GetDevice(uint devNo, out MdiLib.sMdiDevice device)
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<MdiLib.sMdiDevice>());
            try
            {
                int result = MdiLib.MdiGetDevice(devNo, p);
                device = Marshal.PtrToStructure<MdiLib.sMdiDevice>(p);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        private static string Text(byte[] bytes)
        {
            // Unlike the example's Text, this decodes the whole field and trims trailing zero
            // bytes.
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }

        [Fact]
        public void InitializeFindsDevicesForPlainAndWinFormsCallersAndFreeReleasesThem()
        {
            Initialize();
            // A second initialisation fails while the library is loaded, and a second free fails
            // too; WinForms initialisation then finds the same three devices.
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiInitializeLibrary(out uint _));
            Assert.True(MdiLib.MdiFreeLibrary() > 0);
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiFreeLibrary());
            Assert.True(MdiLib.MdiInitializeLibraryForWinForms(out uint count) > 0);
            Assert.Equal(3u, count);
        }

        [Fact]
        public void CallsFailBeforeInitializationAndInitializationFailsWithoutDeviceFile()
        {
            Assert.Equal(MdiLib.MDI_FAILURE, Request(1));
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiRegisterMsgCallback(msgCallback));
            // A missing device file makes initialisation fail with a count of 0; the finally
            // restores devices.txt so later tests can still initialise.
            setenv("MDI_DEVICES", "missing.txt", 1);
            try
            {
                Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiInitializeLibrary(out uint count));
                Assert.Equal(0u, count);
            }
            finally
            {
                setenv("MDI_DEVICES", "devices.txt", 1);
            }
        }

        [Fact]
        public void GetDeviceDescribesDeviceWithItsType()
        {
            Initialize();
            Assert.True(GetDevice(1, out MdiLib.sMdiDevice device) > 0);
            Assert.Equal(1, device.DevNo);
            Assert.Equal("Gauge A", Text(device.DeviceName));
            Assert.Equal("A001", Text(device.Serial));
            Assert.Equal("1.0", Text(device.FwVersion));
            Assert.Equal(MdiLib.tIndicatorSubtype.isMSP2, (MdiLib.tIndicatorSubtype)device.IndicatorSubType);
            Assert.True(GetDevice(3, out device) > 0);
            Assert.False(Enum.IsDefined(typeof(MdiLib.tIndicatorSubtype), (MdiLib.tIndicatorSubtype)device.IndicatorSubType));
            // Devices are numbered from 1 to the count, so both 0 and 4 are invalid.
            Assert.Equal(MdiLib.MDI_INVALID_DEVNO, GetDevice(4, out device));
            Assert.Equal(MdiLib.MDI_INVALID_DEVNO, GetDevice(0, out device));
        }

        [Fact]
        public void GetVersionReportsLibraryAndDriverVersions()
        {
            Initialize();
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<MdiLib.sMdiVersion>());
            try
            {
                Assert.True(MdiLib.MdiGetVersion(p) > 0);
                var version = Marshal.PtrToStructure<MdiLib.sMdiVersion>(p);
                var mdi = version.MdiLib;
                Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { mdi.major, mdi.minor, mdi.micro, mdi.nano });
                Assert.Equal(default(MdiLib.libVersion), version.FtdiLib);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        [Fact]
        public void PollDataGivesMostRecentValuesOfChosenDevices()
        {
            Initialize();
            // Before any request every value is NO_VAL; after one request A has 1.5, while B's
            // error and C's missing answer leave NO_VAL.
            Assert.Equal(new[] { NO_VAL, NO_VAL, NO_VAL }, Poll(All));
            Assert.True(Request(All) > 0);
            Assert.Equal(new[] { 1.5, NO_VAL, NO_VAL }, Poll(All));
            Request(All);
            Request(All);
            // After three requests C keeps 4 because its third read gets no answer, and A is back
            // at 1.5; values come back in the order asked, 3 then 1.
            Assert.Equal(new[] { 4.0, 1.5 }, Poll(3, 1));
            // B read 3 on the second request, but its third read is an error, which replaces the
            // value with NO_VAL.
            Assert.Equal(NO_VAL, Poll(2)[0]);
            var values = new double[2];
            // A single invalid number makes the whole poll fail.
            Assert.Equal(MdiLib.MDI_INVALID_DEVNO, Pinned(new uint[] { 1, 4 }, p => MdiLib.MdiPollData(2, p, values)));
        }

        [Fact]
        public void RequestDataReadsChosenDevicesOnceAndContinuousRequestReadsAllUntilStopped()
        {
            Initialize();
            // The repeated number reads B twice, E then 3, so B ends at 3.0; the request naming
            // device 4 is rejected as a whole, so device 1 stays NO_VAL.
            Assert.True(Request(2, 2) > 0);
            Assert.Equal(MdiLib.MDI_INVALID_DEVNO, Request(1, 4));
            Assert.Equal(new[] { NO_VAL, 3.0, NO_VAL }, Poll(All));

            Assert.True(MdiLib.MdiRegisterMsgCallback(msgCallback) > 0);
            // An interval of 0 fails, and so does a second start while one is running.
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiStartContinuousRequestAllData(0, 0));
            Assert.True(MdiLib.MdiStartContinuousRequestAllData(20, 0) > 0);
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiStartContinuousRequestAllData(20, 0));
            Func<int> ticks = () => { lock (messages) return messages.Count(m => m.Item1 == MdiLib.WM_MDI_Tick); };
            var clock = Stopwatch.StartNew();
            // Waits for three ticks but gives up after 5 seconds, so a stalled timer fails the
            // assertion below instead of hanging the test.
            while (ticks() < 3 && clock.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.True(MdiLib.MdiStopContinuousRequestAllData() > 0);
            int stoppedAt = ticks();
            Assert.True(stoppedAt >= 3);
            Assert.Equal((MdiLib.WM_MDI_Tick, 0u, 3), messages[0]);
            Assert.Equal((MdiLib.WM_MDI_NewMeasVal, 1u, 0), messages[1]);
            // The count is unchanged 100 ms later, which shows that no ticks arrive after stop
            // returns.
            Thread.Sleep(100);
            Assert.Equal(stoppedAt, ticks());
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiStopContinuousRequestAllData());
        }

        [Fact]
        public void DataCallbackReceivesRegisteredDevicesThatAnsweredUntilUnregistered()
        {
            Initialize();
            Assert.Equal(MdiLib.MDI_INVALID_DEVNO, MdiLib.MdiRegisterDataCallback(dataCallback, 1, new uint[] { 4 }, IntPtr.Zero));
            Assert.True(MdiLib.MdiRegisterDataCallback(dataCallback, 2, new uint[] { 1, 3 }, (IntPtr)42) > 0);
            // Only one data callback can be registered at a time.
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiRegisterDataCallback(dataCallback, 0, null, IntPtr.Zero));
            Request(All);
            Request(All);
            // Only registered devices that answered appear: A 1.5 alone first, because C does not
            // answer, then A 2.5 and C 4; B was never registered.
            Assert.Equal(new[] { "1=1.5", "1=2.5 3=4" }, data);
            Assert.Equal((IntPtr)42, dataContext);

            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiUnregisterDataCallback((n, d, v, c) => { }));
            Assert.True(MdiLib.MdiUnregisterDataCallback(dataCallback) > 0);
            // A is read a third time here, which adds nothing to data because the callback is
            // unregistered.
            Request(1);
            Assert.Equal(2, data.Count);
            Assert.True(MdiLib.MdiRegisterDataCallback(dataCallback, 0, null, IntPtr.Zero) > 0);
            Request(All);
            // On A's fourth read, B's error still arrives, as -999999999, while C, which gives no
            // answer, is left out.
            Assert.Equal("1=2.5 2=-999999999", data[2]);
        }

        [Fact]
        public void MsgCallbackReceivesEventMessagesUntilUnregistered()
        {
            Initialize();
            Assert.True(MdiLib.MdiRegisterMsgCallback(msgCallback) > 0);
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiRegisterMsgCallback(msgCallback));
            Request(All);
            var expected = new[]
            {
                (MdiLib.WM_MDI_NewMeasVal, 1u, 0),
                (MdiLib.WM_MDI_DeviceError, 2u, MdiLib.ERR_DeviceError1),
                (MdiLib.WM_MDI_NoRequestAnswer, 3u, 3),
            };
            // A single request sends one message per device in device order: a new value for A, an
            // error code for B and no answer for C.
            Assert.Equal(expected, messages);
            Assert.True(MdiLib.MdiUnregisterMsgCallback() > 0);
            Assert.Equal(MdiLib.MDI_FAILURE, MdiLib.MdiUnregisterMsgCallback());
            Request(All);
            Assert.Equal(3, messages.Count);
        }
    }
}
