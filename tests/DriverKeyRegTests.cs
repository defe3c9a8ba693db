/*
 * Tests DriverKeyReg's inherited helpers through a subclass that exposes them: finding a vendor's
 * driver key, copying a key recursively, and writing and reading typed values through raw handles.
 * The device-lookup test writes a fake HDAUDIO enumeration entry and a driver subkey 0099 under
 * the class key. Dispose removes only what the test added: the whole class key if the test created
 * it, otherwise just 0099.
 */
using CxAudioSvc.Util;
using Microsoft.Win32;
using System;
using Xunit;

namespace CxAudioSvc.Tests
{
    public class DriverKeyRegTests : IDisposable
    {
        /// <summary>
        /// This GUID is written as the device's ClassGUID and forms the start of its Driver value,
        /// which points at class subkey 0099.
        /// </summary>
        const string MediaGuid = "{4d36e96c-e325-11ce-bfc1-08002be10318}";
        const string MediaClass = @"SYSTEM\CurrentControlSet\Control\Class\" + MediaGuid;
        const string Device = @"SYSTEM\CurrentControlSet\Enum\HDAUDIO\FUNC_01&VEN_TEST&DEV_0001";
        const string TestKey = @"Software\CxAudioSvcTests";
        /// <summary>
        /// Captured when the fixture is constructed, before the test writes anything, so that
        /// Dispose knows whether to delete the class key or only 0099.
        /// </summary>
        readonly bool _classExisted = Registry.LocalMachine.OpenSubKey(MediaClass) != null;

        /// <summary>
        /// A subclass, the way the project's helpers call DriverKeyReg
        /// </summary>
        class Subclass : DriverKeyReg
        {
            /// <summary>
            /// These wrappers call the inherited members from inside a subclass, the way the
            /// project's helpers reach them.
            /// </summary>
            public IntPtr DriverKey(bool isEnabledRTK) => GetDriverKey(isEnabledRTK);
            public void Copy(IntPtr source, IntPtr target) => RegCopyKeyValue(source, target);
            public bool GetString(IntPtr key, string name, ref string value) => GetRegStringValue(key, name, ref value);
            public bool GetDword(IntPtr key, string name, ref int value) => GetRegDwordValue(key, name, ref value);
            public bool Set(IntPtr key, string name, RegistryValueKind kind, object value) => SetRegNamedValue(key, name, kind, value);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Device, false);
            Registry.LocalMachine.DeleteSubKeyTree(_classExisted ? MediaClass + @"\0099" : MediaClass, false);
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
        }

        /// <summary>
        /// 14F1 is found whatever the flag, 10EC only when isEnabledRTK is true, and 8086 never;
        /// found means a non-zero handle whose MatchingDeviceId names the vendor.
        /// </summary>
        [Theory]
        [InlineData("VEN_14F1", false, true)]
        [InlineData("VEN_10EC", false, false)]
        [InlineData("VEN_10EC", true, true)]
        [InlineData("VEN_8086", true, false)]
        public void GetDriverKeyOpensTheMediaDeviceOfTheVendor(string vendor, bool isEnabledRTK, bool found)
        {
            using (var media = Registry.LocalMachine.CreateSubKey(MediaClass))
            {
                media.SetValue("Class", "Media");
                using var driver = media.CreateSubKey("0099");
                driver.SetValue("MatchingDeviceId", $@"HDAUDIO\FUNC_01&{vendor}&DEV_0001");
            }
            // The device instance subkey carries ClassGUID and Driver, and Driver is the class
            // GUID plus \0099, the subkey written above.
            using (var device = Registry.LocalMachine.CreateSubKey(Device + @"\1&cxtest&0"))
            {
                device.SetValue("ClassGUID", MediaGuid);
                device.SetValue("Driver", MediaGuid + @"\0099");
            }
            var subclass = new Subclass();
            IntPtr key = subclass.DriverKey(isEnabledRTK);
            string matchingDeviceId = null;
            Assert.Equal(found, key != IntPtr.Zero);
            // When no key is found the handle is zero, so GetString must return false and leave
            // matchingDeviceId null, which makes the Contains check false as well.
            Assert.Equal(found, subclass.GetString(key, "MatchingDeviceId", ref matchingDeviceId));
            Assert.Equal(found, matchingDeviceId?.Contains(vendor) == true);
        }

        [Fact]
        public void RegCopyKeyValueCopiesValuesAndNestedSubkeys()
        {
            // Source has one value at its top and another two levels down, so the copy must
            // recurse through Sub into Deeper.
            using (var source = Registry.CurrentUser.CreateSubKey(TestKey + @"\Source"))
            {
                source.SetValue("Name", "text");
                using var deeper = source.CreateSubKey(@"Sub\Deeper");
                deeper.SetValue("Number", 7);
            }
            using (var source = Registry.CurrentUser.OpenSubKey(TestKey + @"\Source"))
            using (var target = Registry.CurrentUser.CreateSubKey(TestKey + @"\Target"))
            {
                // The raw handles come from DangerousGetHandle, and both using blocks keep the
                // keys open until the copy returns.
                new Subclass().Copy(source.Handle.DangerousGetHandle(), target.Handle.DangerousGetHandle());
            }
            Assert.Equal("text", Registry.CurrentUser.OpenSubKey(TestKey + @"\Target").GetValue("Name"));
            Assert.Equal(7, Registry.CurrentUser.OpenSubKey(TestKey + @"\Target\Sub\Deeper").GetValue("Number"));
        }

        [Fact]
        public void ValuesAreWrittenReadBackAndReported()
        {
            var subclass = new Subclass();
            using (var key = Registry.CurrentUser.CreateSubKey(TestKey))
            {
                IntPtr handle = key.Handle.DangerousGetHandle();
                // Each kind is written through the raw handle; the QWord is read back through
                // RegistryKey to show it was stored as a 64-bit value.
                Assert.True(subclass.Set(handle, "String", RegistryValueKind.String, "text"));
                Assert.True(subclass.Set(handle, "Dword", RegistryValueKind.DWord, 5));
                Assert.True(subclass.Set(handle, "Qword", RegistryValueKind.QWord, 6L));
                string text = null;
                int number = 0;
                Assert.True(subclass.GetString(handle, "String", ref text));
                Assert.True(subclass.GetDword(handle, "Dword", ref number));
                Assert.Equal(("text", 5), (text, number));
                // A read fails with false on a type mismatch in either direction and on a missing
                // name.
                Assert.False(subclass.GetDword(handle, "String", ref number));
                Assert.False(subclass.GetString(handle, "Dword", ref text));
                Assert.False(subclass.GetDword(handle, "Missing", ref number));
                Assert.Equal(6L, key.GetValue("Qword"));
            }
            // OpenSubKey without the writable flag returns a read-only key, so writing to it must
            // report false.
            using (var readOnly = Registry.CurrentUser.OpenSubKey(TestKey))
            {
                Assert.False(subclass.Set(readOnly.Handle.DangerousGetHandle(), "Dword", RegistryValueKind.DWord, 1));
            }
        }
    }
}
