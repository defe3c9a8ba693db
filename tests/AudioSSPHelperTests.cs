/*
 * Runs AudioSSPHelper against real HKLM keys. Each test writes PreInstall to the service key and
 * builds fake capture endpoints, either under the MMDevices Capture key or as a saved copy under
 * the test's Device\Capture tree. It then constructs the helper and checks the registry the helper
 * leaves behind. The constructor sets KeepSSP to 1 and removes the SspStatus key. Dispose disposes
 * the helper's SspStatus monitor, which it reaches by reflection, and then deletes every endpoint
 * and tree the tests create, so each test starts from the same state.
 */
using CxAudioSvc.Util;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Xunit;
using static CxAudioSvc.Tests.ServiceInstall;

namespace CxAudioSvc.Tests
{
    public class AudioSSPHelperTests : IDisposable
    {
        /// <summary>
        /// Endpoint keys are formed by appending an endpoint name to this path, which is why it
        /// ends in a backslash.
        /// </summary>
        const string Capture = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\";
        const string CxAudioSvcKey = @"SYSTEM\CurrentControlSet\Control\Callario\CxAudioSvc";
        const string Saved = CxAudioSvcKey + @"\Device\Capture\";
        /// <summary>
        /// These two value names are the only ones the saved copies are expected to hold; the
        /// Unlisted asserts check that nothing else is copied.
        /// </summary>
        const string DeviceType = "{34f9eaf0-f3ff-11dd-ac1d-b27c55d89593},1";
        const string SspBypass = "{0c709614-e770-0001-4000-018664542698},2000";
        const string Microphone = "{0.0.1.00000000}.{c0ffee01-0000-0000-0000-000000000001}";
        const string LineIn = "{0.0.1.00000000}.{c0ffee02-0000-0000-0000-000000000002}";
        const string OtherType = "{0.0.1.00000000}.{c0ffee03-0000-0000-0000-000000000003}";
        const string NewMicrophone = "{0.0.1.00000000}.{c0ffee04-0000-0000-0000-000000000004}";
        const string NoProperties = "{0.0.1.00000000}.{c0ffee00-0000-0000-0000-000000000000}";
        /// <summary>
        /// Setup assigns this field; it stays null in tests that never build a helper, which is why
        /// Dispose checks it first.
        /// </summary>
        AudioSSPHelper _helper;

        public AudioSSPHelperTests()
        {
            // KeepSSP is 1 so that the helper acts at all; ServiceTests shows that KeepSSP 0
            // leaves the AppSync key uncreated.
            SetService("KeepSSP", 1);
            Registry.LocalMachine.CreateSubKey(CxAudioSvcKey).Dispose();
            // Removing the AppSync key lets PreInstall0 show that the helper recreates SspStatus
            // with 0.
            Registry.LocalMachine.DeleteSubKeyTree(GlobalDefinitions.AppSyncKey, false);
        }

        public void Dispose()
        {
            // The monitor is null when the helper never created one (PreInstall 2 and 3), so the
            // call is null-conditional; it is disposed so that it does not outlive the test.
            if (_helper != null) Monitor(_helper)?.Dispose();
            foreach (string endpoint in new[] { Microphone, LineIn, OtherType, NewMicrophone, NoProperties })
            {
                Registry.LocalMachine.DeleteSubKeyTree(Capture + endpoint, false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(CxAudioSvcKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(GlobalDefinitions.AppSyncKey, false);
        }

        /// <summary>
        /// Reads the private _syncSspMonitor field by reflection; if that field is renamed, every
        /// test that uses this helper fails.
        /// </summary>
        static RegistryMonitor<int> Monitor(AudioSSPHelper helper)
        {
            var field = typeof(AudioSSPHelper).GetField("_syncSspMonitor", BindingFlags.NonPublic | BindingFlags.Instance);
            return (RegistryMonitor<int>)field.GetValue(helper);
        }

        /// <summary>
        /// Gives the endpoint a Properties subkey with the device type and an FxProperties subkey
        /// with the SSP bypass, and adds an Unlisted value to each subkey.
        /// </summary>
        static void Endpoint(string path, int deviceType, int bypass)
        {
            using var endpoint = Registry.LocalMachine.CreateSubKey(path);
            using (var properties = endpoint.CreateSubKey("Properties"))
            {
                properties.SetValue(DeviceType, deviceType);
                properties.SetValue("Unlisted", "x");
            }
            using var fx = endpoint.CreateSubKey("FxProperties");
            fx.SetValue(SspBypass, bypass);
            fx.SetValue("Unlisted", 9);
        }

        /// <summary>
        /// Returns null when either the key or the value is missing.
        /// </summary>
        static object Value(string path, string name)
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(name);
        }

        static void SetSspStatus(int value)
        {
            using var key = Registry.LocalMachine.CreateSubKey(GlobalDefinitions.AppSyncKey);
            key.SetValue("SspStatus", value);
        }

        /// <summary>
        /// PreInstall must be written before construction, because the PreInstall tests assert as
        /// soon as the constructor returns.
        /// </summary>
        void Setup(int preInstall)
        {
            SetService("PreInstall", preInstall);
            _helper = new AudioSSPHelper();
        }

        /// <summary>
        /// A saved microphone with SSP bypass 7 and a current one under a new GUID with bypass 1
        /// </summary>
        void SetupWithSavedMicrophone(int preInstall)
        {
            // Example: the saved microphone has type 2 and bypass 7, and the current one has the
            // same type under another name with bypass 1, so a restore should change that 1 into
            // 7.
            Endpoint(Saved + Microphone, 2, 7);
            Endpoint(Capture + NewMicrophone, 2, 1);
            Setup(preInstall);
        }

        [Fact]
        public void PreInstall0CreatesSspStatusAndStartsTheMonitor()
        {
            // PreInstall 0 should create SspStatus with 0, leave PreInstall at 0 and start the
            // monitor.
            Setup(0);
            Assert.Equal(0, Value(GlobalDefinitions.AppSyncKey, "SspStatus"));
            Assert.Equal(0, Service("PreInstall"));
            Assert.True(Monitor(_helper).IsMonitoring);
        }

        [Fact]
        public void ChangeOfSspStatusSavesTheListedValuesOnlyWhenAUserIsLoggedOn()
        {
            Endpoint(Capture + Microphone, 2, 7);
            Endpoint(Capture + LineIn, 23, 8);
            Endpoint(Capture + OtherType, 5, 9);
            // Enumerated first, and no reason to skip the endpoints after it
            Registry.LocalMachine.CreateSubKey(Capture + NoProperties).Dispose();
            Setup(0);
            // Gives the monitor time to arm its first notification before SspStatus changes.
            Thread.Sleep(500);

            // With every explorer process ended, CxProcess.IsUserLoggedOn is false, so writing
            // SspStatus 1 must save nothing and create no Device key.
            foreach (var explorer in Process.GetProcessesByName("explorer"))
            {
                explorer.Kill();
                explorer.WaitForExit();
            }
            SetSspStatus(1);
            Thread.Sleep(1500);
            Assert.Null(Registry.LocalMachine.OpenSubKey(CxAudioSvcKey + @"\Device"));

            // Once explorer runs again, a second, different SspStatus value triggers a save.
            Process.Start("explorer.exe");
            Assert.True(WaitUntil(() => Process.GetProcessesByName("explorer").Length > 0));
            SetSspStatus(2);
            // Waits until both listed endpoints appear, then sleeps so that the rest of the copy
            // can finish before the values are checked.
            Assert.True(WaitUntil(() => Value(Saved + Microphone + @"\FxProperties", SspBypass) != null
                                     && Value(Saved + LineIn + @"\FxProperties", SspBypass) != null));
            Thread.Sleep(500);
            // Expected result: types 2 and 23 are saved with their bypass values (7 and 8), type 5
            // is not saved at all, and no Unlisted value is copied.
            Assert.Equal(7, Value(Saved + Microphone + @"\FxProperties", SspBypass));
            Assert.Equal(8, Value(Saved + LineIn + @"\FxProperties", SspBypass));
            Assert.Equal(2, Value(Saved + Microphone + @"\Properties", DeviceType));
            Assert.Null(Value(Saved + Microphone + @"\FxProperties", "Unlisted"));
            Assert.Null(Value(Saved + Microphone + @"\Properties", "Unlisted"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Saved + OtherType));
        }

        [Fact]
        public void PreInstall1RestoresIntoTheNewEndpointDeletesTheSavedTreeAndMonitors()
        {
            // PreInstall 1 should write bypass 7 into NewMicrophone, delete the saved Device tree,
            // reset PreInstall to 0 and start monitoring.
            SetupWithSavedMicrophone(1);
            Assert.Equal(7, Value(Capture + NewMicrophone + @"\FxProperties", SspBypass));
            Assert.Null(Registry.LocalMachine.OpenSubKey(CxAudioSvcKey + @"\Device"));
            Assert.Equal(0, Service("PreInstall"));
            Assert.True(Monitor(_helper).IsMonitoring);
        }

        [Fact]
        public void PreInstall2OnlySetsPreInstallTo1()
        {
            // PreInstall 2 should only change PreInstall to 1: the bypass stays 1, no AppSync key
            // is created and no monitor exists.
            SetupWithSavedMicrophone(2);
            Assert.Equal(1, Service("PreInstall"));
            Assert.Equal(1, Value(Capture + NewMicrophone + @"\FxProperties", SspBypass));
            Assert.Null(Registry.LocalMachine.OpenSubKey(GlobalDefinitions.AppSyncKey));
            Assert.Null(Monitor(_helper));
        }

        [Fact]
        public void PreInstall3RestoresAndKeepsTheSavedTree()
        {
            // PreInstall 3 should restore 7 but keep the saved tree and PreInstall 3, and start no
            // monitor.
            SetupWithSavedMicrophone(3);
            Assert.Equal(7, Value(Capture + NewMicrophone + @"\FxProperties", SspBypass));
            Assert.Equal(7, Value(Saved + Microphone + @"\FxProperties", SspBypass));
            Assert.Equal(3, Service("PreInstall"));
            Assert.Null(Monitor(_helper));
        }

        [Fact]
        public void NumPreInstallIsThePreInstallValueOrMinus1()
        {
            // numPreInstall follows the registry each time it is read: 3 while the value exists,
            // and -1 once it is deleted.
            SetService("PreInstall", 3);
            Assert.Equal(3, AudioSSPHelper.numPreInstall);
            using (var key = Registry.LocalMachine.OpenSubKey(GlobalDefinitions.CxAudioSvcKey, true))
            {
                key.DeleteValue("PreInstall");
            }
            Assert.Equal(-1, AudioSSPHelper.numPreInstall);
        }
    }
}
