/*
 * Finds a present device in the Windows Media setup class whose driver registry key has a matching
 * MatchingDeviceId, and caches that open key handle for reuse. GetDriverKey walks the SetupAPI
 * device enumeration, opens each driver key read-only and tests that value. The other helpers work
 * on raw registry handles: RegCopyKeyValue copies values and subkeys from one open key to another
 * by recursion, and the Get/Set helpers read or write one string, DWORD or QWORD value through
 * unmanaged buffers. Registry access goes through the P/Invoke declarations in this class, and
 * Microsoft.Win32 supplies only the RegistryValueKind enum.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CxAudioSvc.Util
{
    /// <summary>
    /// The helper methods are protected, so only derived classes can call them, and each instance
    /// keeps its own cached driver key handle.
    /// </summary>
    public class DriverKeyReg
    {
        /// <summary>
        /// Bit flags for SetupDiGetClassDevs. GetDriverKey passes only DIGCF_PRESENT, so devices
        /// that are not attached now are left out of the set.
        /// </summary>
        [Flags]
        public enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }
        #region P/Invoke

        /// <summary>
        /// Character capacity of the value and subkey name buffers in RegCopyKeyValue, passed both
        /// as the StringBuilder size and as the in/out length.
        /// </summary>
        protected const int MAX_PATH = 260;
        /// <summary>
        /// Failure value returned by SetupDiGetClassDevs and SetupDiOpenDevRegKey. It is compared
        /// after a cast to IntPtr, so -1 matches the all-ones handle in both 32- and 64-bit
        /// processes.
        /// </summary>
        protected const long INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Predefined root key handles. The unchecked cast makes 0x80000000 a negative int, and new
        /// IntPtr(int) sign-extends it, so a 64-bit process gets 0xFFFFFFFF80000000.
        /// </summary>
        protected static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        protected static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        protected static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        protected static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        protected static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        protected static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        protected static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

        /// <summary>
        /// Arguments for SetupDiOpenDevRegKey. DICS_FLAG_GLOBAL picks the global key rather than a
        /// per-profile one, and DIREG_DRV picks the driver (software) key rather than the hardware
        /// key.
        /// </summary>
        protected const int DICS_FLAG_GLOBAL = 0x00000001;
        protected const int DIREG_DEV = 0x00000001;
        protected const int DIREG_DRV = 0x00000002;
        protected const int DIREG_BOTH = 0x00000004;
        protected const int ERROR_MORE_DATA = 234;
        protected const int ERROR_SUCCESS = 0;
        protected const int READ_CONTROL = 0x00020000;
        protected const int SYNCHRONIZE = 0x00100000;
        protected const int STANDARD_RIGHTS_READ = READ_CONTROL;
        protected const int STANDARD_RIGHTS_WRITE = READ_CONTROL;
        protected const int KEY_QUERY_VALUE = 0x0001;
        protected const int KEY_SET_VALUE = 0x0002;
        protected const int KEY_CREATE_SUB_KEY = 0x0004;
        protected const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        protected const int KEY_NOTIFY = 0x0010;
        protected const int KEY_CREATE_LINK = 0x0020;
        protected const int KEY_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// KEY_READ is 0x20000 plus QUERY_VALUE 0x1, ENUMERATE_SUB_KEYS 0x8 and NOTIFY 0x10, which
        /// gives 0x20019. KEY_WRITE is 0x20000 plus SET_VALUE 0x2 and CREATE_SUB_KEY 0x4, which
        /// gives 0x20006.
        /// </summary>
        protected const int KEY_READ = 0x20019;
        protected const int KEY_WRITE = 0x20006;

        /// <summary>
        /// View bits. RegCopyKeyValue adds KEY_WOW64_64KEY so that a 32-bit process also reaches
        /// subkeys in the 64-bit view.
        /// </summary>
        protected const int KEY_WOW64_32KEY = 0x00200;
        protected const int KEY_WOW64_64KEY = 0x00100;

        /// <summary>
        /// Type codes that match RegistryValueKind numbering: REG_SZ 1 is RegistryValueKind.String
        /// and REG_DWORD 4 is RegistryValueKind.DWord.
        /// </summary>
        protected const int REG_NONE = 0;
        protected const int REG_SZ = 1;
        protected const int REG_EXPAND_SZ = 2;
        protected const int REG_BINARY = 3;
        protected const int REG_DWORD = 4;
        protected const int REG_DWORD_LITTLE_ENDIAN = 4;
        protected const int REG_DWORD_BIG_ENDIAN = 5;
        protected const int REG_LINK = 6;
        protected const int REG_MULTI_SZ = 7;
        protected const int REG_RESOURCE_LIST = 8;
        protected const int REG_FULL_RESOURCE_DESCRIPTOR = 9;
        protected const int REG_RESOURCE_REQUIREMENTS_LIST = 10;

        protected const string RegKeyMMDeviceRender = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render";
        protected const string RegKeyMMDeviceCapture = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture";

        /// <summary>
        /// Fills the caller's GUID array with the class GUIDs registered under a class name.
        /// GetDriverKey passes a one-element array by reference to its first item.
        /// </summary>
        [DllImport(@"setupapi.dll", EntryPoint = "SetupDiClassGuidsFromName", SetLastError = true)]
        public static extern bool SetupDiClassGuidsFromName(string ClassName, ref Guid ClassGuidArray1stItem, uint
            ClassGuidArraySize, out uint RequiredSize);

        /// <summary>
        /// Returns a device information set that must be freed with SetupDiDestroyDeviceInfoList,
        /// or INVALID_HANDLE_VALUE on failure.
        /// </summary>
        [DllImport(@"setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto)]
        public static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            uint Flags);

        /// <summary>
        /// Returns false once MemberIndex is past the last device, and that is what ends the loop
        /// in GetDriverKey.
        /// </summary>
        [DllImport(@"setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            uint MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport(@"setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure, not zero. A returned key is closed with
        /// RegCloseKey.
        /// </summary>
        [DllImport("Setupapi", EntryPoint = "SetupDiOpenDevRegKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr hDeviceInfoSet,

            ref SP_DEVINFO_DATA deviceInfoData,
            int scope,
            int hwProfile,
            int parameterRegistryValueKind,
            int samDesired);

        /// <summary>
        /// Wide overload used for MatchingDeviceId. lpcbData is a byte count on input and on
        /// output, and the string is written into the StringBuilder.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW", SetLastError = true)]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Raw-buffer overload with default ANSI marshaling. The helpers call it first with a null
        /// buffer to learn the size through lpcbData, then again with a buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "RegQueryValueEx")]
        public static extern uint RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            ref RegistryValueKind lpType,
            IntPtr lpData,
            ref int lpcbData);

        /// <summary>
        /// Writes cbData bytes from lpData. The name is marshaled as ANSI, which matches the ANSI
        /// buffers built by SetRegNamedValue.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "RegSetValueEx")]
        public static extern uint RegSetValueEx(
            IntPtr hKey,
            [MarshalAs(UnmanagedType.LPStr)] String lpValueName,
            Int32 Reserved,
            RegistryValueKind dwType,
            IntPtr lpData,
            Int32 cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", SetLastError = true)]
        public static extern int RegOpenKeyEx(
            IntPtr hKey,
            string subKey,
            uint options,
            int samDesired,
            out IntPtr phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyEx")]
        public static extern int RegCreateKeyEx(
            IntPtr hKey,
            string lpSubKey,
            IntPtr Reserved,
            string lpClass,
            RegOption dwOptions,
            RegSAM samDesired,
            ref SECURITY_ATTRIBUTES lpSecurityAttributes,
            out IntPtr phkResult,
            out RegResult lpdwDisposition);

        /// <summary>
        /// lpcbName is the buffer size in characters on input and the name length on output.
        /// lpftLastWriteTime receives a FILETIME as a 64-bit integer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegEnumKeyEx")]
        public static extern int RegEnumKeyEx(
            IntPtr hkey,
            uint index,
            StringBuilder lpName,
            ref uint lpcbName,
            IntPtr reserved,
            IntPtr lpClass,
            IntPtr lpcbClass,
            out long lpftLastWriteTime);

        /// <summary>
        /// Only the name is requested. The type and data pointers are zero, so RegCopyKeyValue
        /// fetches the data separately.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumValue(IntPtr hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcValueName, IntPtr lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        public static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool bWatchSubtree,
            int dwNotifyFilter,
            SafeHandle hEvent,
            bool fAsynchronous);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(
            IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKeyEx(
            IntPtr hKey,
            string lpSubKey,
            uint samDesired,
            uint Reserved);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKey(
            IntPtr hKey,
            string lpSubKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int SHDeleteKey(
            IntPtr hKey,
            string lpSubKey);

        /// <summary>
        /// Typed access mask for RegCreateKeyEx. Read and Execute share 0x20019, and WOW64_Res
        /// combines both view bits.
        /// </summary>
        [Flags]
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        [Flags]
        public enum RegOption
        {
            NonVolatile = 0x0000,
            Volatile = 0x0001,
            CreateLink = 0x0002,
            BackupRestore = 0x0004,
            OpenLink = 0x0008
        }

        public enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Record for one device, filled by SetupDiEnumDeviceInfo. Reserved is pointer sized, so
        /// Marshal.SizeOf gives 28 bytes on 32-bit and 32 on 64-bit (4+16+4, padded to 24, plus 8).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Cached driver key of the matched device. Zero means no match yet, so GetDriverKey
        /// searches again on its next call.
        /// </summary>
        private IntPtr _driverKey = IntPtr.Zero;

        #endregion

        #region Methods

        /// <summary>
        /// Returns the cached key if one is set. Otherwise it keeps the first present Media device
        /// whose MatchingDeviceId contains the first id substring, or the second one when
        /// isEnabledRTK is true, and returns zero if none matches. Only a call that performs a
        /// search uses isEnabledRTK.
        /// </summary>
        protected IntPtr GetDriverKey(bool isEnabledRTK = false)
        {
            if (IntPtr.Zero == this._driverKey)
            {
                var found = false;

                IntPtr driverKey = IntPtr.Zero;
                IntPtr deviceInfoSet = IntPtr.Zero;
                uint requiredSize;
                // One slot, so only the first GUID for the class name is read.
                Guid[] guidArray = { new Guid() };

                uint deviceIndex = 0;
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                // SetupAPI checks cbSize against the struct size, so it must be set before the
                // first enumeration call.
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                if (SetupDiClassGuidsFromName("Media", ref guidArray[0], 1, out requiredSize))
                {
                    deviceInfoSet = SetupDiGetClassDevs(ref guidArray[0], IntPtr.Zero, IntPtr.Zero, (uint)DiGetClassFlags.DIGCF_PRESENT);
                    if (deviceInfoSet != (IntPtr)INVALID_HANDLE_VALUE)
                    {
                        // The post-increment tries indices 0, 1, 2 and so on, reusing the same
                        // struct, until the call fails past the last device.
                        while (SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex++, ref deviceInfoData))
                        {
                            driverKey = SetupDiOpenDevRegKey(deviceInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DRV, KEY_READ);
                            if (driverKey != (IntPtr)INVALID_HANDLE_VALUE)
                            {
                                // Len is 1024 bytes on input, and the call updates it.
                                uint Len = 1024;
                                StringBuilder matchingDeviceId = new StringBuilder(1024);

                                uint lpType;

                                var iRet = RegQueryValueEx(driverKey, "MatchingDeviceId", 0, out lpType, matchingDeviceId, ref Len);
                                if (iRet == ERROR_SUCCESS)
                                {
                                    // Contains is case-sensitive, so the lower- and upper-case
                                    // spellings are tested and a mixed-case id matches neither. On
                                    // a match the key stays open and break skips RegCloseKey.
                                    if (matchingDeviceId.ToString().Contains("ven_14f1") || matchingDeviceId.ToString().Contains("VEN_14F1"))
                                    {
                                        found = true;
                                        break;
                                    }
                                    else if (isEnabledRTK)
                                    {
                                        if (matchingDeviceId.ToString().Contains("ven_10ec") || matchingDeviceId.ToString().Contains("VEN_10EC"))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                // Keys of devices that do not match, or whose query failed, are
                                // closed before the next device is tried.
                                RegCloseKey(driverKey);
                            }
                        }
                        // This also runs after a break, so the device set is freed either way
                        // while the matched registry key stays open.
                        SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    }
                }

                // Without a match, driverKey still holds the last handle, already closed, or
                // INVALID_HANDLE_VALUE, so it is reset to zero before being cached.
                if (!found)
                {
                    driverKey = IntPtr.Zero;
                }

                this._driverKey = driverKey;
            }

            return this._driverKey;
        }

        /// <summary>
        /// Copies the values at this level first, then opens or creates each matching target subkey
        /// and recurses into it. Target values with the same names are overwritten and nothing is
        /// removed. Does nothing if either handle is zero.
        /// </summary>
        protected void RegCopyKeyValue(IntPtr sourceKey, IntPtr targetKey)
        {
            if (IntPtr.Zero != sourceKey && IntPtr.Zero != targetKey)
            {
                uint iRet = 0;
                uint index = 0;

                // Visits values by index until RegEnumValue returns anything other than
                // ERROR_SUCCESS, normally the end of the list.
                do
                {
                    StringBuilder valueName = new StringBuilder(MAX_PATH);
                    uint valueNameLen = MAX_PATH;
                    iRet = RegEnumValue(sourceKey, index, valueName, ref valueNameLen, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (iRet == ERROR_SUCCESS)
                    {
                        IntPtr dataPtr = IntPtr.Zero;
                        int dataLen = 0;
                        RegistryValueKind vKind = RegistryValueKind.Unknown;
                        // Size probe: with a null buffer, dataLen receives the byte size and vKind
                        // the type. Its status is not checked; the size decides.
                        RegQueryValueEx(sourceKey, valueName.ToString(), 0, ref vKind, IntPtr.Zero, ref dataLen);

                        // A value whose reported size is zero is not written to the target.
                        if (0 != dataLen)
                        {
                            dataPtr = Marshal.AllocHGlobal(dataLen);
                            if (ERROR_SUCCESS == RegQueryValueEx(sourceKey, valueName.ToString(), 0, ref vKind, dataPtr, ref dataLen))
                            {
                                // Same name, type and bytes, so binary, string and numeric data
                                // are copied as they are.
                                RegSetValueEx(targetKey, valueName.ToString(), 0, vKind, dataPtr, dataLen);
                            }

                            if (IntPtr.Zero != dataPtr)
                            {
                                Marshal.FreeHGlobal(dataPtr);
                            }
                        }
                    }

                    index++;
                }
                while (iRet == ERROR_SUCCESS);

                // Both handles are reset to zero after each pass, so a failed open in a later pass
                // cannot close an earlier handle again.
                IntPtr sSubKeyHandle = IntPtr.Zero, tSubKeyHandle = IntPtr.Zero;
                uint subIndex = 0;

                int res = 0;
                int resEnum = 0;
                do
                {
                    StringBuilder subKey = new StringBuilder(MAX_PATH);
                    uint subKeyLen = MAX_PATH;
                    long lpftLastWriteTime = 0;
                    resEnum = RegEnumKeyEx(sourceKey, subIndex, subKey, ref subKeyLen, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out lpftLastWriteTime);
                    if (ERROR_SUCCESS == resEnum)
                    {
                        // Opens an existing target subkey first. If that fails, the subkey is
                        // created and then reopened with the same access, and the creation handle
                        // is closed so that only tSubKeyHandle stays open.
                        res = RegOpenKeyEx(targetKey, subKey.ToString(), 0, KEY_READ | KEY_WRITE | KEY_WOW64_64KEY, out tSubKeyHandle);
                        if (ERROR_SUCCESS != res)
                        {
                            IntPtr createdKey = IntPtr.Zero;
                            SECURITY_ATTRIBUTES securityAttr = new SECURITY_ATTRIBUTES();

                            RegResult regResult = RegResult.CreatedNewKey;
                            res = RegCreateKeyEx(targetKey, subKey.ToString(), IntPtr.Zero, string.Empty, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.AllAccess, ref securityAttr, out createdKey, out regResult);
                            if (ERROR_SUCCESS == res)
                            {
                                res = RegOpenKeyEx(targetKey, subKey.ToString(), 0, KEY_READ | KEY_WRITE | KEY_WOW64_64KEY, out tSubKeyHandle);
                                RegCloseKey(createdKey);
                            }
                        }

                        if (ERROR_SUCCESS == res)
                        {
                            // Recursion happens only when both the target and the source subkeys
                            // opened.
                            res = RegOpenKeyEx(sourceKey, subKey.ToString(), 0, KEY_READ | KEY_WOW64_64KEY, out sSubKeyHandle);
                            if (ERROR_SUCCESS == res)
                            {
                                RegCopyKeyValue(sSubKeyHandle, tSubKeyHandle);
                            }
                        }
                    }

                    RegCloseKey(sSubKeyHandle);
                    RegCloseKey(tSubKeyHandle);
                    sSubKeyHandle = tSubKeyHandle = IntPtr.Zero;
                    subIndex++;
                }
                while (ERROR_SUCCESS == resEnum);
            }
        }

        /// <summary>
        /// Probes the size, then reads. Succeeds only for REG_SZ data, decoded as ANSI. On failure
        /// it returns false and leaves val unchanged.
        /// </summary>
        protected bool GetRegStringValue(IntPtr pKey, string valName, ref string val)
        {
            IntPtr valStr = IntPtr.Zero;
            bool iRet = false;

            var maxBuffer = 0;
            RegistryValueKind valType = RegistryValueKind.Unknown;
            var rRet = RegQueryValueEx(pKey, valName, 0, ref valType, IntPtr.Zero, ref maxBuffer);
            // A size still at zero means the probe reported nothing, so no buffer is allocated and
            // false is returned.
            if (0 != maxBuffer)
            {
                valStr = Marshal.AllocHGlobal(maxBuffer);
                rRet = RegQueryValueEx(pKey, valName, 0, ref valType, valStr, ref maxBuffer);
                if ((ERROR_SUCCESS == rRet) && (RegistryValueKind.String == valType))
                {
                    val = Marshal.PtrToStringAnsi(valStr);
                    iRet = true;
                }
            }

            if (IntPtr.Zero != valStr)
            {
                Marshal.FreeHGlobal(valStr);
            }

            return iRet;
        }

        /// <summary>
        /// Same probe-then-read pattern as GetRegStringValue. It accepts only REG_DWORD data, reads
        /// the first four bytes as an Int32, and leaves val unchanged on failure.
        /// </summary>
        protected bool GetRegDwordValue(IntPtr pKey, string valName, ref int val)
        {
            IntPtr valPtr = IntPtr.Zero;
            bool iRet = false;

            var maxBuffer = 0;
            RegistryValueKind valType = RegistryValueKind.Unknown;
            var rRet = RegQueryValueEx(pKey, valName, 0, ref valType, IntPtr.Zero, ref maxBuffer);

            if (0 != maxBuffer)
            {
                valPtr = Marshal.AllocHGlobal(maxBuffer);
                rRet = RegQueryValueEx(pKey, valName, 0, ref valType, valPtr, ref maxBuffer);
                if ((ERROR_SUCCESS == rRet) && (RegistryValueKind.DWord == valType))
                {
                    val = Marshal.ReadInt32(valPtr);
                    iRet = true;
                }
            }

            if (IntPtr.Zero != valPtr)
            {
                Marshal.FreeHGlobal(valPtr);
            }

            return iRet;
        }

        /// <summary>
        /// Marshals sourceObj according to sourceType and writes it as the named value of
        /// sourceKey. The object must be a string, int or long that matches the kind, or the cast
        /// throws InvalidCastException.
        /// </summary>
        protected bool SetRegNamedValue(IntPtr sourceKey, string sourceValue, RegistryValueKind sourceType, object sourceObj)
        {
            bool iRet = false;

            int objSize = 0;
            IntPtr tmpObjPtr = IntPtr.Zero;

            switch (sourceType)
            {
                case RegistryValueKind.String:
                    // Character count plus the terminator, so "abc" gives 4 bytes.
                    objSize = ((string)sourceObj).Length + 1;
                    tmpObjPtr = Marshal.StringToHGlobalAnsi((string)sourceObj);
                    break;

                case RegistryValueKind.DWord:
                    objSize = Marshal.SizeOf(typeof(int));
                    tmpObjPtr = Marshal.AllocHGlobal(objSize);
                    Marshal.WriteInt32(tmpObjPtr, (int)sourceObj);
                    break;

                case RegistryValueKind.QWord:
                    objSize = Marshal.SizeOf(typeof(long));
                    tmpObjPtr = Marshal.AllocHGlobal(objSize);
                    Marshal.WriteInt64(tmpObjPtr, (long)sourceObj);
                    break;
            }

            // For any other kind the pointer stays zero and objSize is 0, so a zero-length value
            // of that kind is written.
            var cRet = RegSetValueEx(sourceKey, sourceValue, 0, sourceType, tmpObjPtr, objSize);
            iRet = (ERROR_SUCCESS == cRet);

            // The unmanaged copy is freed whether or not the write succeeded.
            if (IntPtr.Zero != tmpObjPtr)
            {
                Marshal.FreeHGlobal(tmpObjPtr);
            }

            return iRet;
        }

        #endregion
    }
}
