/*
 * Finds particular devices in the Windows device tree by setup class and hardware ID, then resets
 * them through SetupAPI and the configuration manager: it disables and re-enables them, removes
 * their device nodes, or deletes their driver package. Most routines build an info set of every
 * installed device and walk it by index. They keep only devices of one class whose hardware IDs
 * contain a given substring and whose node status can be read, then act and release the set in a
 * finally block. CheckError turns Win32 errors into exceptions, which each routine's catch
 * swallows, so a failed reset returns silently. Main runs only the card-reader toggle, waits one
 * second, then has the root node re-enumerated.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Win7Finger
{
    static class Program
    {
        /// <summary>
        /// Fills deviceInfoData for the element at memberIndex; the loops here find the end of the
        /// set by testing the last Win32 error for ERROR_NO_MORE_ITEMS rather than the returned
        /// bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex,
        out SP_DEVINFO_DATA deviceInfoData);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        /// <summary>
        /// Stores a class-install parameter block for one device; FixDevice and FixNH50Ax_HDA pass
        /// an SP_PROPCHANGE_PARAMS whose header names DIF_PROPERTYCHANGE, sized as the whole
        /// structure, 20 bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(
                IntPtr deviceInfoSet,
                [System.Runtime.InteropServices.In] ref SP_DEVINFO_DATA deviceInfoData,
                [System.Runtime.InteropServices.In] ref SP_PROPCHANGE_PARAMS classInstallParams,
                uint ClassInstallParamsSize);

        /// <summary>
        /// ClassGuid is passed by reference so it marshals as a GUID pointer; callers pass
        /// Guid.Empty with DIGCF_ALLCLASSES, so the set spans every class and the class filter is
        /// applied per element in the loops.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW([System.Runtime.InteropServices.In] ref Guid ClassGuid,
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPWStr)]string Enumerator,
            IntPtr parent, uint flags);

        /// <summary>
        /// Applies the change stored by SetupDiSetClassInstallParams for the same set and element,
        /// so the two calls must run in that order.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [System.Runtime.InteropServices.In] ref SP_DEVINFO_DATA deviceInfoData);
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiRemoveDevice(IntPtr deviceInfoSet, [System.Runtime.InteropServices.In] ref SP_DEVINFO_DATA deviceInfoData);
        /// <summary>
        /// Fills a caller-owned buffer; RequiredSize comes back as the byte count the property
        /// needs, which GetStringPropertyForDevice uses both to grow its buffer and as the number
        /// of bytes to copy out.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryPropertyW(
        IntPtr DeviceInfoSet,
        [System.Runtime.InteropServices.In] ref SP_DEVINFO_DATA DeviceInfoData,
        uint Property,
        out uint PropertyRegDataType,
        IntPtr PropertyBuffer,
        uint PropertyBufferSize,
        [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Out] ref uint RequiredSize);

        /// <summary>
        /// Reads the node's status flags and problem number; the routines act only on a CR_SUCCESS
        /// result, and DN_HAS_PROBLEM is the only status bit any of them examines.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        static extern int CM_Get_DevNode_Status(
        ref int pulStatus,
        ref int pulProblemNumber,
        uint dnDevInst,
        int ulFlags);

        private const uint DIGCF_DEFAULT = 0x00000001;  // only valid with DIGCF_DEVICEINTERFACE
        private const uint DIGCF_PRESENT = 0x00000002;
        /// <summary>
        /// Passed alone, without DIGCF_PRESENT, so the sets built here also hold devices that are
        /// installed but not attached at the moment.
        /// </summary>
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Last error left when a device has no value for the requested property;
        /// GetStringPropertyForDevice turns it into a null result.
        /// </summary>
        private const uint ERROR_INVALID_DATA = 13;
        /// <summary>
        /// Last error that marks the end of enumeration; every device loop breaks on it.
        /// </summary>
        private const uint ERROR_NO_MORE_ITEMS = 259;
        private const uint ERROR_ELEMENT_NOT_FOUND = 1168;
        /// <summary>
        /// Install function code placed in SP_CLASSINSTALL_HEADER to say the block that follows is
        /// an SP_PROPCHANGE_PARAMS.
        /// </summary>
        private const uint DIF_PROPERTYCHANGE = 0x00000012;


        /// <summary>
        /// Configuration manager calls return this on success.
        /// </summary>
        private const int CR_SUCCESS = 0;

        /// <summary>
        /// ComPort and Ports hold the same GUID; Guid equality ignores the letter case of the
        /// source text, so either field matches the same devices.
        /// </summary>
        static private Guid ComPort = new Guid("{4d36e978-e325-11ce-bfc1-08002be10318}");
        /// <summary>
        /// Class filter of FixNH50Ax_USB31, FixNH50ADS_USB31 and both FixPBB50RCV_TypeC methods.
        /// </summary>
        static private Guid USB = new Guid("{36fc9e60-c465-11cf-8056-444553540000}");

        static private Guid Sensor = new Guid("{5175D334-C371-4806-B3BA-71FD53C9258D}");

        static private Guid Net = new Guid("{4D36E972-E325-11CE-BFC1-08002BE10318}");
        static private Guid CDROM = new Guid("{4D36E965-E325-11CE-BFC1-08002BE10318}");
        static private Guid DiskDrive = new Guid("{4D36E967-E325-11CE-BFC1-08002BE10318}");
        static private Guid Display = new Guid("{4D36E968-E325-11CE-BFC1-08002BE10318}");
        static private Guid FDC = new Guid("{4D36E969-E325-11CE-BFC1-08002BE10318}");
        static private Guid FloppyDisk = new Guid("{4D36E980-E325-11CE-BFC1-08002BE10318}");
        static private Guid HDC = new Guid("{4D36E96A-E325-11CE-BFC1-08002BE10318}");
        static private Guid HIDClass = new Guid("{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}");
        static private Guid IEEE1394 = new Guid("{6BDD1FC1-810F-11D0-BEC7-08002BE2092F}");
        static private Guid Image = new Guid("{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}");
        static private Guid Keyboard = new Guid("{4D36E96B-E325-11CE-BFC1-08002BE10318}");
        static private Guid Modem = new Guid("{4D36E96D-E325-11CE-BFC1-08002BE10318}");
        static private Guid Mouse = new Guid("{4D36E96F-E325-11CE-BFC1-08002BE10318}");
        static private Guid Media = new Guid("{4D36E96C-E325-11CE-BFC1-08002BE10318}");
        static private Guid Ports = new Guid("{4D36E978-E325-11CE-BFC1-08002BE10318}");
        static private Guid SCSIAdapter = new Guid("{4D36E97B-E325-11CE-BFC1-08002BE10318}");

        /// <summary>
        /// Class filter of FixNH50Ax_HDA and RemoveCLV0002.
        /// </summary>
        static private Guid SystemGuid = new Guid("{4D36E97D-E325-11CE-BFC1-08002BE10318}");
        /// <summary>
        /// Class filter of FixNLxxRU_CardReader_DisableEnable, the one routine Main runs.
        /// </summary>
        static private Guid MTD = new Guid("{4D36E970-E325-11CE-BFC1-08002BE10318}");

        static private string VID = null;
        static private string PID = null;
        static private string Device = null;
        // The fixes record their entries in the vendor's OutLog, under the source that
        // UncheckFingerPrintReaderSavePower writes with.
        static System.Diagnostics.EventLog eventLog1 = new System.Diagnostics.EventLog() { Source = "PowerBIOSServer_Out", Log = "OutLog" };
        /// <summary>
        /// Without a StructLayout attribute a C# struct still lays out sequentially, so its three
        /// 4-byte fields marshal in declared order, 12 bytes in all.
        /// </summary>
        public struct COPYDATASTRUCT
    {
        public Int32 dwData;
        public Int32 cbData;
        public uint lpData;
    }
        /// <summary>
        /// Property indexes for SetupDiGetDeviceRegistryPropertyW, cast to uint at each call; the
        /// routines here only read SPDRP_HARDWAREID.
        /// </summary>
        public enum SPDRP
        {
            SPDRP_DEVICEDESC = 0,
            /// <summary>
            /// A multi-string; decoded whole, its IDs stay separated by NUL characters, so a
            /// Contains test can match inside any one of them.
            /// </summary>
            SPDRP_HARDWAREID = 1,
            SPDRP_COMPATIBLEIDS = 2,
            SPDRP_UNUSED0 = 3,
            SPDRP_SERVICE = 4,
            SPDRP_UNUSED1 = 5,
            SPDRP_UNUSED2 = 6,
            SPDRP_CLASS = 7,
            SPDRP_CLASSGUID = 8,
            SPDRP_DRIVER = 9,
            SPDRP_CONFIGFLAGS = 10,
            SPDRP_MFG = 11,
            SPDRP_FRIENDLYNAME = 12,
            SPDRP_LOCATION_INFORMATION = 13,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 14,
            SPDRP_CAPABILITIES = 15,
            SPDRP_UI_NUMBER = 16,
            SPDRP_UPPERFILTERS = 17,
            SPDRP_LOWERFILTERS = 18,
            SPDRP_BUSTYPEGUID = 19,
            SPDRP_LEGACYBUSTYPE = 20,
            SPDRP_BUSNUMBER = 21,
            SPDRP_ENUMERATOR_NAME = 22,
            SPDRP_SECURITY = 23,
            SPDRP_SECURITY_SDS = 24,
            SPDRP_DEVTYPE = 25,
            SPDRP_EXCLUSIVE = 26,
            SPDRP_CHARACTERISTICS = 27,
            SPDRP_ADDRESS = 28,
            SPDRP_UI_NUMBER_DESC_FORMAT = 29,
            SPDRP_DEVICE_POWER_DATA = 30,
            SPDRP_REMOVAL_POLICY = 31,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 32,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 33,
            SPDRP_INSTALL_STATE = 34,
            SPDRP_LOCATION_PATHS = 35,
        }

        private const int DeviceFailed = 0;
        private const int DeviceDisabled = 1;
        private const int DeviceStopping = 2;
        private const int DeviceRunning = 3;
        private const int DeviceProblem = 4;

        /// <summary>
        /// Bit tested by FixDevice, FixNH50Ax_HDA and FixNH50Ax_USB31 before they reset a device;
        /// e.g. status 0x0000040A has it set (0x40A &amp; 0x400 = 0x400), while 0x0000000A does
        /// not.
        /// </summary>
        private const int DN_HAS_PROBLEM = 0x00000400;
        private const int CM_PROB_DISABLED = 0x00000016;
        private const int DN_PRIVATE_PROBLEM = 0x00008000;
        private const int DN_STARTED = 8;

        /// <summary>
        /// With a null device ID this flag locates the root of the device tree in
        /// ScanForHardwareChanges.
        /// </summary>
        private const int CM_LOCATE_DEVNODE_NORMAL = 0;

        /// <summary>
        /// Eight bytes: cbSize must hold that size, and InstallFunction names the kind of parameter
        /// block that follows the header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// cbSize must equal Marshal.SizeOf of this struct before enumeration: 28 bytes in a 32-bit
        /// process and 32 in a 64-bit one, where reserved grows to 8 bytes. devInst is the node
        /// handle the CM_ functions later take.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// The header comes first so SetupAPI can read its install function: 8 + 3 × 4 = 20 bytes.
        /// HwProfile 0 with a config-specific scope selects the current hardware profile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        /// <summary>
        /// Values for SP_PROPCHANGE_PARAMS.Scope; the disable/enable routines use ConfigSpecific.
        /// </summary>
        internal enum Scopes
        {
            Global = 0x0000001,
            ConfigSpecific = 0x0000002,
            ConfigGeneral = 0x0000004
        }

        /// <summary>
        /// Starts at 1, so the implicit values run Disable 2, PropChange 3, Start 4, Stop 5; these
        /// are the codes written into StateChange.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable,
            PropChange,
            Start,
            Stop
        }
        /// <summary>
        /// Together with DIREG_DEV and KEY_QUERY_VALUE, RemoveCLV0002 uses this to open the
        /// device's hardware key for value queries only.
        /// </summary>
        const uint DICS_FLAG_GLOBAL = 0x00000001;
        const uint DIREG_DEV = 0x00000001;
        const UInt32 KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Byte size of the buffer RemoveCLV0002 reads PortName into: room for 511 UTF-16
        /// characters plus a terminator.
        /// </summary>
        const int BUFFER_SIZE = 1024;
        const int utf16terminatorSize_bytes = 2; // UTF16 has 2 bytes terminating zero character
        [DllImport("User32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);
        [DllImport("user32.dll")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key,
        string def, StringBuilder retStr, int bufferSize, string filePath);
        [System.Runtime.InteropServices.DllImport("DataAddress.dll")]
        private static extern uint DataAddress(IntPtr data1);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll")]
        public static extern uint CM_Locate_DevNode(ref uint DevInst, string pDeviceID, uint Flags);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", SetLastError = true)]
        public static extern uint CM_Reenumerate_DevNode(uint DevInst, uint Flags);


        /// <summary>
        /// Returns a CR_ code; the routines that call this pair ignore it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Disable_DevNode(uint dnDevInst, uint ulFlags);

        [System.Runtime.InteropServices.DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Enable_DevNode(uint dnDevInst, uint ulFlags);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE, -1 as a pointer, on failure; RemoveCLV0002 compares the
        /// result against that value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Setupapi", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr hDeviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            uint scope,
            uint hwProfile,
            uint keyType,
            uint samDesired
        );
      
        /// <summary>
        /// lpcbData goes in as the buffer size in bytes and comes back as the number of bytes
        /// stored, terminator included.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            Byte[] lpData,
            ref uint lpcbData
        );

        /// <summary>
        /// The RegCloseKey function closes a handle to the specified registry key.
        /// 
        /// LONG RegCloseKey(
        ///    __in  HKEY hKey
        /// );
        /// </summary>
        /// <param name="hKey">Handle to the open key to be closed. The handle must have been opened by the RegCreateKeyEx, RegOpenKeyEx, or RegConnectRegistry function.</param>
        /// <returns>If the function succeeds, the return value is ERROR_SUCCESS. If the function fails, the return value is a nonzero error code defined in Winerror.h.</returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern int RegCloseKey(
            IntPtr hKey
        );

        /// <summary>
        /// Takes the file name of an installed driver package; SUOI_FORCEDELETE lets the removal go
        /// ahead even while devices still use the package.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupUninstallOEMInf(string InfFileName, SetupUOInfFlags Flags, IntPtr Reserved);


        private enum SetupUOInfFlags : uint
        {
            NONE = 0,
            SUOI_FORCEDELETE = 0x00000001
        }

        /// <summary>
        /// Toggles the card reader, waits one second, then asks for a re-enumeration of the root
        /// node. ScanForHardwareChanges' result code is dropped, and the toggle's own errors never
        /// reach here because it catches them.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            FixNLxxRU_CardReader_DisableEnable();
            Thread.Sleep(1000);
            ScanForHardwareChanges();
            return;
        }

        /// <summary>
        /// Turns a Win32 error code into an ApplicationException. The default -1 reads the thread's
        /// last error, which the declarations used here keep because they set SetLastError; any
        /// other value is checked as given. Zero passes, anything else throws, e.g. code 5 gives
        /// "Error disabling hardware device (Code 5): SetupDiChangeState" whatever the operation
        /// was.
        /// </summary>
        static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
            {
                throw new ApplicationException(
                  string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
            }
        }

        /// <summary>
        /// Reads one registry property of a device as UTF-16 text through an unmanaged buffer of
        /// 512 bytes, or of the property's size where that is larger, which is always freed in the
        /// finally block.
        /// </summary>
        static string GetStringPropertyForDevice(IntPtr info,
            SP_DEVINFO_DATA devdata, uint propId)
        {
            uint regType;
            IntPtr ptrBuf = IntPtr.Zero;
            try
            {
                // 512 bytes is a first guess; the call reports the true byte count in
                // requiredSize, e.g. a 700-byte ID list leads to a reallocation to 700 and a
                // second read.
                uint bufSize = 512;
                ptrBuf = Marshal.AllocHGlobal((int)bufSize);
                uint requiredSize = 0;
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata,
                  propId, out regType, ptrBuf, bufSize, ref requiredSize);
                if (requiredSize > bufSize)
                {
                    bufSize = requiredSize;
                    ptrBuf = Marshal.ReAllocHGlobal(ptrBuf, (IntPtr)bufSize);
                    SetupDiGetDeviceRegistryPropertyW(info, ref devdata,
                      propId, out regType, ptrBuf, bufSize, ref requiredSize);
                }

                // Exactly requiredSize bytes are copied, so the decoded string keeps the NUL
                // separators and terminators of a multi-string.
                byte[] bufout = new byte[requiredSize];
                Marshal.Copy(ptrBuf, bufout, 0, (int)requiredSize);
                int error = Marshal.GetLastWin32Error();
                // ERROR_INVALID_DATA means the device has no value for this property; any other
                // nonzero code throws through CheckError to the calling routine.
                if (error == ERROR_INVALID_DATA)
                    return null;
                CheckError("SetupDiGetDeviceProperty", error);
                return Encoding.Unicode.GetString(bufout);
            }
            finally
            {
                if (ptrBuf != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrBuf);
            }
        }

        /// <summary>
        /// Locates the root device node (null device ID) and asks it to re-enumerate with flag
        /// 0x00000004. Returns -1 if the root cannot be located, -2 if re-enumeration fails, and 0
        /// otherwise; it throws nothing and writes no log.
        /// </summary>
        public static int ScanForHardwareChanges()
        {
            uint dev = 0;
            if(CM_Locate_DevNode(ref dev, null, CM_LOCATE_DEVNODE_NORMAL) !=0)
            {
                return -1;
            }
            if (CM_Reenumerate_DevNode(dev, 0x00000004) != 0) { return -2; }
               
            return 0;
        }

        /// <summary>
        /// Takes the first device of class class_guid whose hardware IDs contain HW_ID as a
        /// substring and whose status can be read. Only if that status has DN_HAS_PROBLEM, it
        /// disables the device and re-enables it two seconds later; either way the method then
        /// stops.
        /// </summary>
        private static void FixDevice(string HW_ID,Guid class_guid)
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                // Holds every installed device of every class.
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // A nonzero last error here throws, and the catch below returns without
                // enumerating.
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                    devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                    uint i = 0;
                    while (true)
                    {

                        SetupDiEnumDeviceInfo(info, i, out devdata);
                        if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        {
                            break;
                        }
                    sbuf = "";
                        // devdata is rewritten by each enumeration call, so classGuid and devInst
                        // always describe element i.
                        if (devdata.classGuid == class_guid)
                        {
                            sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sbuf != null)
                            {
                                if (sbuf.Contains(HW_ID))
                                {
                                    int status = 0;
                                    int problemcode = 0;
                                    // A failed status read skips this device and the scan goes on;
                                    // a successful one ends the method after the optional reset
                                    // below.
                                    if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                    {
                                        if ((status & DN_HAS_PROBLEM) != 0)
                                        {
                                            // Logs the searched ID, not the device's full ID list.
                                            eventLog1.WriteEntry("Fix " + HW_ID);

                                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                                            header.cbSize = (uint)Marshal.SizeOf(header);
                                            header.InstallFunction = DIF_PROPERTYCHANGE;

                                            SP_PROPCHANGE_PARAMS prop = new SP_PROPCHANGE_PARAMS();
                                            prop.ClassInstallHeader = header;

                                            // Disable is written first; the same prop is reused
                                            // for Enable below, so Scope and HwProfile carry over.
                                            prop.StateChange = (uint)StateChangeAction.Disable;
                                            prop.Scope = (uint)Scopes.ConfigSpecific;
                                            prop.HwProfile = 0;

                                            SetupDiSetClassInstallParams(info, ref devdata,
                                                ref prop, (uint)Marshal.SizeOf(prop));
                                            // If any CheckError in this sequence throws, the catch
                                            // returns at once, so a failure after the disable step
                                            // means the enable step never runs.
                                            CheckError("SetupDiSetClassInstallParams", -1);
                                            SetupDiChangeState(info, ref devdata);
                                            CheckError("SetupDiChangeState", -1);

                                            // Two-second gap between the disable and the enable.
                                            Thread.Sleep(2000);
                                            prop.StateChange = (uint)StateChangeAction.Enable;
                                            SetupDiSetClassInstallParams(info, ref devdata,
                                                ref prop, (uint)Marshal.SizeOf(prop));
                                            CheckError("SetupDiSetClassInstallParams", -1);
                                            SetupDiChangeState(info, ref devdata);
                                            CheckError("SetupDiChangeState", -1);
                                                
                                        }
                                
                                return;

                                }
                                }
                            }
                        }
                        // Reached for every element that did not end the method, including matches
                        // whose status could not be read.
                        ++i;
                    }
                return;
            }
            catch
            {
                // Exceptions from CheckError or from the property read end the routine silently;
                // the finally block still frees the set.
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Runs the same problem-gated disable/enable sequence as FixDevice for the first
        /// System-class device whose IDs contain either of two PCI ID strings. It differs by
        /// logging the device's whole ID list instead of the searched ID.
        /// </summary>
        private static void FixNH50Ax_HDA()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid==SystemGuid)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if(sbuf != null)
                        {
                            if (sbuf.Contains("PCI\\VEN_10DE&DEV_1AEB") || sbuf.Contains("PCI\\VEN_10DE&DEV_10F9"))
                            {
                                int status = 0;
                                int problemcode = 0;
                                if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                    {
                                        // sbuf still holds the raw multi-string, NUL separators
                                        // included.
                                        eventLog1.WriteEntry("Fix " + sbuf);
                                        SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                                        header.cbSize = (uint)Marshal.SizeOf(header);
                                        header.InstallFunction = DIF_PROPERTYCHANGE;

                                        SP_PROPCHANGE_PARAMS prop = new SP_PROPCHANGE_PARAMS();
                                        prop.ClassInstallHeader = header;

                                        prop.StateChange = (uint)StateChangeAction.Disable;
                                        prop.Scope = (uint)Scopes.ConfigSpecific;
                                        prop.HwProfile = 0;

                                        SetupDiSetClassInstallParams(info, ref devdata,
                                            ref prop, (uint)Marshal.SizeOf(prop));
                                        CheckError("SetupDiSetClassInstallParams", -1);
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState", -1);

                                        Thread.Sleep(2000);

                                        prop.StateChange = (uint)StateChangeAction.Enable;
                                        SetupDiSetClassInstallParams(info, ref devdata,
                                            ref prop, (uint)Marshal.SizeOf(prop));
                                        CheckError("SetupDiSetClassInstallParams", -1);
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState", -1);
                                    }
                                    // Returns after the first match whose status reads, even when
                                    // the problem flag was clear.
                                    return;
                                }
                            }
                        }
                    }
                    ++i;
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Acts on the first USB-class device with either of two PCI ID strings whose status reads
        /// and shows DN_HAS_PROBLEM. It removes the device, waits two seconds and calls
        /// SetupDiChangeState on the same element.
        /// </summary>
        private static void FixNH50Ax_USB31()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid == USB)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (sbuf != null)
                        {
                            if (sbuf.Contains("PCI\\VEN_10DE&DEV_1AEC") || sbuf.Contains("PCI\\VEN_10DE&DEV_1ADA"))
                            {
                                int status = 0;
                                int problemcode = 0;
                                if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                    {
                                        eventLog1.WriteEntry("Fix " + sbuf);
                                        // The removal's result and last error are not checked; the
                                        // CheckError below reads the error left by
                                        // SetupDiChangeState.
                                        SetupDiRemoveDevice(info, ref devdata);

                                        Thread.Sleep(2000);

                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState", -1);
                                    }
                                    return;
                                }
                            }
                        }
                    }
                    ++i;
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Toggles the first USB-class device with the given PCI ID string whose status reads,
        /// through the configuration manager directly: disable, half a second's pause, enable.
        /// There is no problem-flag test and no log entry.
        /// </summary>
        private static void FixNH50ADS_USB31()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid == USB)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (sbuf != null)
                        {
                            if (sbuf.Contains("PCI\\VEN_10DE&DEV_1ADB"))
                            {
                                int status = 0;
                                int problemcode = 0;
                                if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                        // Both CM_ results are ignored, so an enable that fails
                                        // after a successful disable goes unreported.
                                        CM_Disable_DevNode(devdata.devInst, 0);
                                        Thread.Sleep(500);
                                        CM_Enable_DevNode(devdata.devInst, 0);
                                    return;
                                }
                            }
                        }
                    }
                    ++i;
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Does not stop at the first match: every USB-class device whose IDs contain any listed
        /// VID/PID string and whose status reads is removed, with one line per removal gathered in
        /// lbuf. The lines are logged as a single entry after the walk, so an exception part-way
        /// through loses the lines for devices already removed.
        /// </summary>
        public static void FixPBB50RCV_TypeC_Remove()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            string sbuf;
            string lbuf = "";
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                        devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                        uint i = 0;
                        while (true)
                        {
                            SetupDiEnumDeviceInfo(info, i, out devdata);
                            if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                                break;
                            sbuf = "";
                            if (devdata.classGuid == USB)
                            {
                                sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                                if (sbuf != null)
                                {
                                    // A repeated ID in this list repeats a test that already
                                    // failed for this device, so it does not change which devices
                                    // match.
                                    if (sbuf.Contains("USB\\VID_05E3&PID_0626") || sbuf.Contains("USB\\VID_05E3&PID_0618") ||
                                        sbuf.Contains("USB\\VID_05E3&PID_0610") || sbuf.Contains("USB\\VID_05E3&PID_0752")||
                                        sbuf.Contains("USB\\VID_0835&PID_D101") || sbuf.Contains("USB\\VID_05E3&PID_0608") ||
                                        sbuf.Contains("USB\\VID_0835&PID_D111") || sbuf.Contains("USB\\VID_17E9&PID_6004")||
                                        sbuf.Contains("USB\\VID_0451&PID_ACE1") || sbuf.Contains("USB\\VID_05E3&PID_0620") ||
                                        sbuf.Contains("USB\\VID_05E3&PID_0610") ||
                                        sbuf.Contains("USB\\VID_05E3&PID_0608") || sbuf.Contains("USB\\VID_17E9&PID_6008"))
                                        {
                                            int status = 0;
                                            int problemcode = 0;
                                            if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                            {
                                                    // e.g. each match adds "Remove " + its whole ID list
                                                    // + CRLF.
                                                    lbuf = lbuf + "Remove " + sbuf + "\r\n";
                                                    SetupDiRemoveDevice(info, ref devdata);
                                            }
                                        }
                                    }
                            }
                            ++i;
                        }
                        // Written even when nothing matched, in which case lbuf is still the empty
                        // string it started as.
                        eventLog1.WriteEntry(lbuf);
                        return;
                    }
                    catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Disables and at once re-enables the first USB-class device whose IDs contain the given
        /// VID/PID and whose status reads. There is no pause, no problem-flag test and no log
        /// entry; with no match the loop ends at ERROR_NO_MORE_ITEMS and the method falls through
        /// to the finally block.
        /// </summary>
        public static void FixPBB50RCV_TypeC_Rescan()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid == USB)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (sbuf != null)
                        {
                            if (sbuf.Contains("USB\\VID_8564&PID_4100"))
                            {
                                int status = 0;
                                int problemcode = 0;
                                if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    CM_Disable_DevNode(devdata.devInst, 0);
                                    CM_Enable_DevNode(devdata.devInst, 0);
                                    return;
                                }
                            }
                        }
                    }
                    ++i;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }


        /// <summary>
        /// Finds the first MTD-class device whose IDs contain the given PCI ID string and whose
        /// status reads, disables it, waits one second and enables it again. Both CM_ results are
        /// ignored and nothing is logged.
        /// </summary>
        public static void FixNLxxRU_CardReader_DisableEnable()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid == MTD)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (sbuf != null)
                        {
                            if (sbuf.Contains("PCI\\VEN_10EC&DEV_522A"))
                            {
                                int status = 0;
                                int problemcode = 0;
                                if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    CM_Disable_DevNode(devdata.devInst, 0);
                                    Thread.Sleep(1000);
                                    CM_Enable_DevNode(devdata.devInst, 0);
                                    return;
                                }
                            }
                        }
                    }
                    ++i;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Shows a message box for each System-class device that has hardware IDs, so it blocks
        /// until each one is closed. On the first whose IDs contain ACPI\CLV0002, it reads the
        /// PortName value from the device's hardware key and passes that text to
        /// SetupUninstallOEMInf with forced deletion, then returns.
        /// </summary>
        public static void RemoveCLV0002()
        {
            Guid classguid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref classguid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);
                string sbuf;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;
                    sbuf = "";
                    if (devdata.classGuid == SystemGuid)
                    {
                        sbuf = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);

                        if (sbuf != null)
                        {
                            MessageBox.Show("devicepath=" + sbuf);

                            if (sbuf.Contains("ACPI\\CLV0002"))
                            {
                                 MessageBox.Show("Found");
                                IntPtr regKey = SetupDiOpenDevRegKey(info, ref devdata,
                                DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE);
                                // A failed open is only reported; the query below still runs with
                                // that handle.
                                if (regKey == new IntPtr(-1))
                                    MessageBox.Show("Failed to open a registry key for device-specific configuration information");

                                byte[] portName = new byte[BUFFER_SIZE];
                                // nSize starts as the buffer capacity, 1024, and the query
                                // replaces it with the byte count actually stored.
                                uint nSize = (uint)portName.Length;
                                string sportName;
                                try
                                {
                                    uint type;
                                    int result = RegQueryValueEx(regKey, "PortName", 0,out type, portName, ref nSize);
                                    if (result != 0)
                                    {
                                        MessageBox.Show("Can not read registry value PortName for device " + devdata.classGuid.ToString()+ ", result= " + result.ToString());
                                        // Returning here still runs the inner finally, which
                                        // closes the key, and then the outer one, which frees the
                                        // set.
                                        return;
                                    }
                                }
                                finally
                                {
                                    RegCloseKey(regKey);
                                }
                                // Drops the 2-byte terminator: e.g. nSize 24 leaves 22 bytes, 11
                                // characters. A count below 2 would make the length negative and
                                // throw, which the outer catch turns into a silent return.
                                sportName = Encoding.Unicode.GetString(portName, 0, (int)nSize - utf16terminatorSize_bytes);
                                MessageBox.Show("InfPath= " + sportName);
                                // The returned bool is ignored; the method returns whether or not
                                // the package was removed.
                                SetupUninstallOEMInf(sportName,SetupUOInfFlags.SUOI_FORCEDELETE,IntPtr.Zero);
                                return;
                            }
                        }
                    }
                    ++i;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Runs pnputil through PowerShell to remove the CLV0002 device and force-delete its driver
        /// package. The listing is read once its process has exited; the later steps are timed with
        /// fixed sleeps rather than by waiting for each process to exit.
        /// </summary>
        public static void CLV0002_DeleteDriver()
        {
            string infname = "";

            try
            {
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "powershell.exe";
                // PowerShell runs this command line, so the redirection writes pnputil's listing
                // to oem.txt in the current directory, the same place ReadAllLines opens below.
                process.StartInfo.Arguments = "pnputil -e > oem.txt";
                process.Start();
                // oem.txt is complete only once the listing command has finished.
                process.WaitForExit();
                process.Close();

                Thread.Sleep(2000);
                string[] lines = System.IO.File.ReadAllLines(@".\oem.txt");
                int ln = 0;
                foreach (var line in lines)
                {
                    // The name comes from the line just before the first one containing "CLV",
                    // taking the text after its first colon, e.g. "Name : x.inf" yields "x.inf". A
                    // match on the very first line makes ln - 1 equal -1, and a line with no colon
                    // has no element [1]; either throws, and the catch ends the method before any
                    // removal.
                    if (line.Contains("CLV"))
                    {
                        infname = lines[ln - 1];
                        infname = infname.Split(':')[1].Trim();
                        break;
                    }
                    ln++;
                }

                // The same Process object is reused: Close released the previous process, and each
                // Start launches a new one with the updated arguments. None of these later runs is
                // waited on.
                process.StartInfo.FileName = "powershell.exe";
                process.StartInfo.Arguments = "pnputil /remove-device \"ACPI\\CLV0002\\1\"";
                process.Start();
                process.Close();

                Thread.Sleep(2000);

                // Only a non-empty name made of word characters, dots and hyphens reaches the
                // command line. The empty name left when no "CLV" line was found skips the driver
                // deletion.
                if (System.Text.RegularExpressions.Regex.IsMatch(infname, @"^[\w.\-]+$"))
                {
                    process.StartInfo.FileName = "powershell.exe";
                    process.StartInfo.Arguments = "pnputil -f -d " + infname;
                    process.Start();
                    process.Close();
                }


                Thread.Sleep(2000);
                process.StartInfo.FileName = "powershell.exe";
                // Deletes the listing file; this runs even when no driver name was found.
                process.StartInfo.Arguments = "Remove-Item -Path .\\oem.txt";
                process.Start();
                process.Close();



                Thread.Sleep(2000);
            }
            catch
            {
                // Any exception, such as oem.txt being unreadable, ends the method silently.
                return;
            }
            return;
        }

    }
}
