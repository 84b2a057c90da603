using System;
using System.Runtime.InteropServices;

namespace MdiLibCSharp
{
    /// <summary>
    /// Mdi-Lib wrapper class.
    /// </summary>
    public class MdiLib
    {
        /// <summary>
        /// Constant value for undefined data
        /// </summary>
        public const int NO_VAL = -999999999;
        /// <summary>
        /// Constant value for successfull calls
        /// </summary>
        public const int MDI_SUCCESS = 0;
        /// <summary>
        /// Constant value for failed calls
        /// </summary>
        public const int MDI_FAILURE = -1;
        /// <summary>
        /// Constant value for invalid device numbers
        /// </summary>
        public const int MDI_INVALID_DEVNO = -2;

        /// <summary>
        /// Windows message id offset start value
        /// </summary>
        public const int WM_USER = 0x400;

        /// <summary>
        /// Windows message call back number (constant).  This message is sent every interval to indicate a new
        /// data collection starts. Parameter is the number of devices found. If no devices are available the
        /// parameter equals zero.
        /// </summary>
        public const int WM_MDI_Tick = WM_USER + 0xBB9;

        /// <summary>
        /// Windows message call back number (constant).  This message is sent every time a new measurement data
        /// from a devices has been read. It uses the associated device number and the parameter is -1 if an
        /// error occured while communicating with the device or 0 on success.
        /// </summary>
        public const int WM_MDI_NewMeasVal = WM_USER + 0xBBA;

        /// <summary>
        /// Windows message call back number (constant).  This message is sent if the number of connected
        /// devices changes. The parameter gives the actual number of devices connected. 
        /// </summary>
        public const int WM_MDI_DeviceCountChanged = WM_USER + 0xBBB;

        /// <summary>
        /// Windows message call back number (constant).  This message is sent when a device took longer than
        /// 500 ms to answer to a data request message. The parameter allows to check which device did not
        /// answer the request. 
        /// </summary>
        public const int WM_MDI_NoRequestAnswer = WM_USER + 0xBBC;

        /// <summary>
        /// Windows message call back number (constant). This message is sent if a device error result has been received from
        /// a downlink device. Only valid for a few devices.
        /// </summary>
        public const int WM_MDI_DeviceError = WM_USER + 0xBBD;

        /// <summary>
        /// Windows message call back number (constant). Only for internal purpose (test) use.
        /// </summary>
        public const int WM_MDI_Diag = WM_USER + 0xBBE;

        /// <summary>
        /// device error value, referred by WM_MDI_DeviceError message.
        /// data value is sent as NO_VAL
        /// </summary>
        public const int ERR_DeviceError1 = 1;


        /// <summary>
        /// declaration of C callback-function data type
        /// </summary>
        /// <param name="numDevices">number of elements of the pDevNoArray and pData array</param>
        /// <param name="pDevNoArray">pointer to an array of the involved device numbers</param>
        /// <param name="pData">pointer to the measured values</param>
        /// <param name="context">pointer to user defined context. Set by MdiRegisterDataCallback() and given back to the callback function.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void MdiDataCallback(int numDevices, IntPtr pDevNoArray, IntPtr pData, IntPtr context);

        /// <summary>
        /// declaration of C callback-function message id and parameter data type
        /// Windows message ID,
        /// device number issued with the message
        /// parameter for the message (depends on message ID)
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void MdiMsgCallback(int msg, uint DeviceNo, int param);

        /// <summary>
        /// Structure given back by MdiGetVersion
        /// </summary>
        public struct libVersion
        {
            /// <summary>
            /// Major version
            /// </summary>
            public int major;
            /// <summary>
            /// Minor version
            /// </summary>
            public int minor;
            /// <summary>
            /// Micro version
            /// </summary>
            public int micro;
            /// <summary>
            /// additional version number
            /// </summary>
            public int nano;
        }

        /// <summary>
        /// Device types
        /// </summary>
        public enum tIndicatorSubtype : byte
        {
            /// <summary>
            /// Internal or unknown
            /// </summary>
            isNone = 0,
            /// <summary>
            /// The explicit 1 starts the numbering. Every later member takes the previous value
            /// plus one, so the order of this list fixes each device type's number. These numbers
            /// are compared against the integers the native library writes into
            /// sMdiDevice.IndicatorSubType. Inserting, removing or reordering a member shifts all
            /// the members after it and breaks that match.
            /// </summary>
            isOpto = 1,
            isOptoDuplex,
            is108385,
            is16EXu,
            is2000usb,
            isMillimar,
            is817CLM,
            isMSP2,
            is838EAu,
            is800EWu,
            isSmartCable,
            is832M,
            isProbeUSB,
            isMCI,
            /// <summary>
            /// Last member, implicitly 15. The enum is stored as a byte, but
            /// sMdiDevice.IndicatorSubType is an int, so a cast such as
            /// (tIndicatorSubtype)dev.IndicatorSubType is needed. That cast keeps only the low 8
            /// bits when the value is outside 0..255. A value from 16 to 255 casts without error
            /// but matches no named member, so Enum.IsDefined or a default branch is needed before
            /// treating the result as a known device type.
            /// </summary>
            isDKU1
        }

        /// <summary>
        /// This struct contains device description (meta data) returned by MdiInitializeLibrary() and MdiGetDevice()
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct sMdiDevice
        {
            /// <summary>
            /// device number
            /// </summary>
            public int DevNo;
            /// <summary>
            /// name of the device
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] DeviceName;
            /// <summary>
            /// serial number of the device
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] Serial;
            /// <summary>
            /// firmware version of the device
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] FwVersion;
            /// <summary>
            /// indicator subtype (device type)
            /// </summary>
            public int IndicatorSubType;
        }


        /// <summary>
        /// Structure for the version complex, returned by MdiGetVersion()
        /// </summary>
        public struct sMdiVersion
        {
            /// <summary>
            /// library version number
            /// </summary>
            public libVersion MdiLib;
            /// <summary>
            /// version number of the ftd2xx driver library
            /// </summary>
            public libVersion FtdiLib;
        }

        /// <summary>
        /// Every DllImport in this class shares this one file name. Attribute arguments must be
        /// compile-time constants, so this has to stay a const and cannot be set at run time.
        /// Changing it moves all entry points to the new file together. Platform Invoke loads the
        /// file when one of the extern methods is first called, not when the class is loaded. So a
        /// missing or unloadable file shows up at that first call, usually as a
        /// DllNotFoundException or BadImageFormatException. The callback registration comments
        /// require a 32 bit module, so the hosting process must run with the same bitness as this
        /// library, or loading fails with BadImageFormatException.
        /// </summary>
        private const string DLLName = "MDI.dll";

        /// <summary>
        /// Initialize the library, i.e. creates the device thread that communicates with the devices and initiates the device search.
        /// </summary>
        /// <param name="NumDevices">If initialization succeeded, NumDevices contains the number of activated devices found, otherwise zero.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiInitializeLibrary(out uint NumDevices);

        /// <summary>
        /// Initialize the library and associates windows messages with the calling process. This function must be used if the calling process has a Windows Form,
        /// else than MdiInitializeLibrary()
        /// </summary>
        /// <param name="NumDevices">If initialization succeeded, NumDevices contains a number greater than 0. Zero indicates failure.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiInitializeLibraryForWinForms(out uint NumDevices);

        /// <summary>
        /// Closes all devices, stops device thread, destroys device thread and clears device structure.
        /// </summary>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiFreeLibrary();

        /// <summary>
        /// Returns the device description structure for a single device.
        /// </summary>
        /// <param name="DevNo">The device number whose description is desired.</param>
        /// <param name="pDevice">A pointer to a sMdiDevice structure to accept the description of the device.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiGetDevice(uint DevNo, IntPtr pDevice);  /* struct could be issued instead of IntPtr*/

        /// <summary>
        /// Returns the version number of the MDI library and of the FTD2xx driver library.
        /// </summary>
        /// <param name="pVersion">A pointer to a sMdiVersion structure.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiGetVersion(IntPtr pVersion);


        /// <summary>
        /// Functions reads the most recent measured values from the indicated devices.
        /// </summary>
        /// <param name="numDevices">number of elements of the pDevNoArray and pData array.</param>
        /// <param name="pDevNoArray">points to an array of the device numbers that shall be involved.</param>
        /// <param name="pData">points to the array into that the measured values are to be stored. The array must contain
        /// at least numDevices elements.The i-th return value corresponds to the device in the pDevNoArray with index i.
        /// The value for a device equals the most recently measured value that has been sent to the library from that device.
        /// This value may be the NO_VAL value, if no value has been sent from the device up to the call of MdiPollData.
        /// The NO_VAL value can be detected using the equal operator “==” and the NO_VAL constant for the data type double.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiPollData(int numDevices, IntPtr pDevNoArray, [Out] double[] pData);

        /// <summary>
        /// Triggers the devices on one side of the optical duplex cable to send data. 
        /// </summary>
        /// <param name="numDevices">number of elements of the pDevNoArray and pData array.</param>
        /// <param name="pDevNoArray">points to an array of the device numbers that shall be involved.</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiRequestData(int numDevices, IntPtr pDevNoArray);

        /// <summary>
        /// Initializes the library to periodically request data from all connected activated devices that work in pull-mode.
        /// This function can only be done on side of the optical duplex cable.
        /// </summary>
        /// <param name="interval">Specifies the interval in milliseconds, i.e. after interval milliseconds after the call a new data transmission from all
        /// devices in pull mode is triggered.</param>
        /// <param name="par">Not defined yet. Should be set to 0 (zero).</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiStartContinuousRequestAllData(uint interval, int par);

        /// <summary>
        /// Stops the periodic data request initialized by MdiStartContinuousRequestAllData().
        /// </summary>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiStopContinuousRequestAllData();

        /// <summary>
        /// Registers a DLL or EXE callback function. Only one callback can be set at a time. If another callback shall be set, the library needs to be re-initialized
        /// using MdiFreeLibrary() and MdiInitializeLibrary().
        /// The callback function must be the member of a 32 bit DLL or EXE module (dynamic library or executable program). Static libraries can not be used.
        /// The callback is registered for single device or a group of devices. These devices must be activated. A device group does not mean that device do really belong together.
        /// It is just a collection of devices. The caller must specify the list of device numbers for registration or NULL for all devices.
        /// The callback function will be called whenever measured data has been received from the downlink devices and these devices also belong to the registered device list.
        /// 
        /// Notes on  callback function definition:
        /// callback function must be callable from any thread. To be callable from any thread usually means that the calling from any threads must be made thread safe. 
        /// Use MDI_CALLBACK before your function name in the DLL or EXE for definition of call back functions. MDI_CALLBACK is important for compatibility
        /// with development environments other than C/C++ (e.g. LabVIEW, Basic etc.).
        /// Attention: the Indicator device sends about several (1-3) data updates per second which corresponds to a 300-1000 ms data acquisition interval, but the PC receives up
        /// to 2 data updates per second which equals to 500 ms interval if the device number is given in the device list.
        /// </summary>
        /// <param name="callback_func">Function pointer to the callback function</param>
        /// <param name="numDevices">number of elements of the pDevNoArray and pData array. Should be 0 if all devices shall be registered.</param>
        /// <param name="pDevNoArray">points to an array of the device numbers that shall be involved. NULL if all devices shall be registered.</param>
        /// <param name="pContext">Pointer to arbitrary user defined data. This parameter is returned as the context parameter when the callback function is called. The callback function can interpret the
        /// given address as valid memory area or references. Use NULL if no context is desired. This parameter can be used to send self-defined additional parameters to the callback function </param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>

        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiRegisterDataCallback(MdiDataCallback callback_func, int numDevices, uint[] pDevNoArray, IntPtr pContext);

        /// <summary>
        /// Unregisters the a previously registered DLL or EXE callback function.
        /// </summary>
        /// <param name="callback_func">Pointer to the DLL or EXE function."/></param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiUnregisterDataCallback(MdiDataCallback callback_func);

        /// <summary>
        /// Registers a DLL or EXE callback function for windows messages. Only one callback can be set at a time. If another callback shall be set, the library must be re-initialized using MdiFreeLibrary() and MdiInitializeLibrary().
        /// Normally, window messages are defined for CWnd derived classes, but the current SDK is not restricted to MFC (Microsoft Foundation Classes) devlopment environments. Therefore the SDK callback can be used
        /// in arbitrary development environments.
        /// Each callback in your implementation procedure should be a member of a 32 bit DLL or EXE module. Static libraries cannot be used.
        /// Use MDI_CALLBACK before your function name in the DLL or EXE for definition of call back functions. MDI_CALLBACK is important for compatibility with development environments other than C/C++ (e.g. LabVIEW or Basic).
        /// </summary>
        /// <param name="callback_func">Function pointer to the callback function</param>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiRegisterMsgCallback(MdiMsgCallback callback_func);

        /// <summary>
        /// Unregisters the a previously registered DLL or EXE callback function for windows messages.
        /// </summary>
        /// <returns>A value greater than 0 indicates success. Zero or a negative number indicates failure. Treat zero or less as an error.</returns>
        [DllImport(DLLName, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MdiUnregisterMsgCallback();
    }

}
