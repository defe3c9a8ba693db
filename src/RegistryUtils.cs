using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace CxAudioSvc.Util
{
    /// <summary>
    /// Reads, writes and watches single registry values
    /// </summary>
    static class RegistryUtils
    {
        private const int KEY_NOTIFY = 0x0010;
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        /// <summary>
        /// True when the value exists, with it converted to T; otherwise value is default(T)
        /// </summary>
        public static bool Read<T>(RegistryHive hive, string keyPath, string valueName, out T value)
        {
            value = default(T);
            object data = GetValue(hive, keyPath, valueName);
            if (data == null)
            {
                return false;
            }
            value = (T)Convert.ChangeType(data, typeof(T));
            return true;
        }

        /// <summary>
        /// Writes an int as REG_DWORD or a string as REG_SZ, creating the key when it is missing
        /// </summary>
        public static void Write(RegistryHive hive, string keyPath, string valueName, object value)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Whether the value exists
        /// </summary>
        public static bool KeyExists(RegistryHive hive, string keyPath, string valueName)
        {
            return GetValue(hive, keyPath, valueName) != null;
        }

        /// <summary>
        /// The value's data, or null when the key or the value is missing
        /// </summary>
        private static object GetValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(keyPath, RegistryRights.QueryValues))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Whether a value of type T can be stored: a string, or an integer that Convert.ToInt32 takes
        /// </summary>
        public static bool CheckType<T>(T value)
        {
            TypeCode code = Type.GetTypeCode(typeof(T));
            return code == TypeCode.String || (code >= TypeCode.SByte && code <= TypeCode.UInt64);
        }

        /// <summary>
        /// Opens the key for change notification; returns the Win32 error code, 0 on success
        /// </summary>
        public static int OpenKeyForNotification(RegistryHive hive, string keyPath, out IntPtr handle)
        {
            return DriverKeyReg.RegOpenKeyEx(new IntPtr((int)hive), keyPath, 0, KEY_NOTIFY, out handle);
        }

        /// <summary>
        /// Arms one asynchronous notification of a value change on eventHandle; returns the Win32 error code
        /// </summary>
        public static int RegisterForKeyNotification(IntPtr handle, SafeHandle eventHandle)
        {
            return DriverKeyReg.RegNotifyChangeKeyValue(handle, false, REG_NOTIFY_CHANGE_LAST_SET, eventHandle, true);
        }

        public static void CloseKey(IntPtr handle)
        {
            DriverKeyReg.RegCloseKey(handle);
        }
    }
}
