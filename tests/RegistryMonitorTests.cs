/*
 * Tests RegistryMonitor<T> on an HKCU key. Every started monitor pushes its change events into a
 * blocking queue. A test writes the value and then either takes the next event within five seconds
 * or checks that none arrives within one second. The cases cover event types with their before and
 * after values, the constructor's default, pause, stop and dispose, and the error event raised
 * when the watching thread cannot open the key.
 */
using CxAudioSvc.Util;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Xunit;

namespace CxAudioSvc.Tests
{
    public class RegistryMonitorTests : IDisposable
    {
        const string KeyPath = @"Software\CxAudioSvcTests\Monitor";
        /// <summary>
        /// The blocking queue lets the test thread wait for events that are raised on the monitor's
        /// own thread.
        /// </summary>
        readonly BlockingCollection<RegistryMonitor<int>.RegistryValueEventArgs> _events = new();

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CxAudioSvcTests", false);
        }

        RegistryMonitor<int> StartMonitor()
        {
            // The constructor writes the default 0 when Value is missing, so the first reported
            // change has valueBefore 0.
            var monitor = new RegistryMonitor<int>(RegistryHive.CurrentUser, KeyPath, "Value", 0);
            monitor.RegistryKeyChangedEvent += (sender, e) => _events.Add((RegistryMonitor<int>.RegistryValueEventArgs)e);
            Assert.True(monitor.Start());
            // A change made before the thread arms its first notification is not seen
            Thread.Sleep(500);
            return monitor;
        }

        RegistryMonitor<int>.RegistryValueEventArgs NextEvent()
        {
            // The five-second limit makes a missing event fail the test with "no event" instead of
            // hanging it.
            Assert.True(_events.TryTake(out var e, 5000), "no event");
            return e;
        }

        static void Set(object value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            // Passing null deletes the value, which lets a test produce ValueDeleted and then
            // ValueAdded.
            if (value == null) key.DeleteValue("Value"); else key.SetValue("Value", value);
        }

        [Fact]
        public void EventsCarryTheValueBeforeAndAfter()
        {
            using var monitor = StartMonitor();
            Set(5);
            var e = NextEvent();
            // The sequence: 0 to 5 is a modification, deleting gives ValueDeleted with 5 before,
            // and writing 7 to a missing value gives ValueAdded with 7 after.
            Assert.Equal((RegistryMonitor<int>.EventType.ValueModified, 0, 5), (e.type, e.valueBefore, e.valueAfter));
            Set(null);
            e = NextEvent();
            Assert.Equal((RegistryMonitor<int>.EventType.ValueDeleted, 5), (e.type, e.valueBefore));
            Set(7);
            e = NextEvent();
            Assert.Equal((RegistryMonitor<int>.EventType.ValueAdded, 7), (e.type, e.valueAfter));
        }

        [Fact]
        public void ConstructorWritesOnlyAMissingDefaultAndRefusesTypesItCannotStore()
        {
            // double is rejected because CheckType accepts only strings and integer types; the
            // second string constructor leaves "first" in place, showing the default is written
            // only when the value is missing.
            Assert.Throws<ArgumentException>(() => new RegistryMonitor<double>(RegistryHive.CurrentUser, KeyPath, "Value", 1.5));
            new RegistryMonitor<string>(RegistryHive.CurrentUser, KeyPath, "Value", "first");
            new RegistryMonitor<string>(RegistryHive.CurrentUser, KeyPath, "Value", "second");
            Assert.Equal("first", Registry.CurrentUser.OpenSubKey(KeyPath).GetValue("Value"));
        }

        [Fact]
        public void StartIsFalseForAnAbsentValue()
        {
            // The constructor writes the default and Set(null) then removes it, so Start finds no
            // value, returns false and does not monitor.
            var monitor = new RegistryMonitor<int>(RegistryHive.CurrentUser, KeyPath, "Value", 0);
            Set(null);
            Assert.False(monitor.Start());
            Assert.False(monitor.IsMonitoring);
        }

        [Fact]
        public void PausedNotificationsAreDropped()
        {
            using var monitor = StartMonitor();
            // A change made while paused raises no event, yet the next event's valueBefore is 1
            // rather than 0.
            monitor.PauseNotifications = true;
            Set(1);
            Assert.False(_events.TryTake(out _, 1000));
            monitor.PauseNotifications = false;
            Set(2);
            var e = NextEvent();
            Assert.Equal((1, 2), (e.valueBefore, e.valueAfter));
        }

        [Fact]
        public void StopEndsTheThreadAndDisposedCallsThrow()
        {
            var monitor = StartMonitor();
            // After Stop, a change raises no event; after Dispose, Start, Stop and setting
            // PauseNotifications all throw ObjectDisposedException.
            monitor.Stop();
            Assert.False(monitor.IsMonitoring);
            Set(3);
            Assert.False(_events.TryTake(out _, 1000));
            monitor.Dispose();
            Assert.Throws<ObjectDisposedException>(() => monitor.Start());
            Assert.Throws<ObjectDisposedException>(() => monitor.Stop());
            Assert.Throws<ObjectDisposedException>(() => monitor.PauseNotifications = true);
        }

        [Fact]
        public void ErrorEventReportsAKeyThatCannotBeOpened()
        {
            var errors = new BlockingCollection<Exception>();
            var monitor = new RegistryMonitor<int>(RegistryHive.CurrentUser, KeyPath, "Value", 0);
            monitor.ErrorEvent += (sender, e) => errors.Add(e.GetException());
            // ChangePermissions lets the test replace the key's ACL; a Deny on Notify makes the
            // monitor's KEY_NOTIFY open fail, while FullControl keeps every other kind of access.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ChangePermissions | RegistryRights.WriteKey);
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var security = new RegistrySecurity();
            security.AddAccessRule(new RegistryAccessRule(everyone, RegistryRights.FullControl, AccessControlType.Allow));
            var denyNotify = new RegistryAccessRule(everyone, RegistryRights.Notify, AccessControlType.Deny);
            security.AddAccessRule(denyNotify);
            key.SetAccessControl(security);
            // Start still returns true because the value exists; the failure arrives later as an
            // error event from the watching thread.
            Assert.True(monitor.Start());
            Assert.True(errors.TryTake(out var error, 5000), "no error");
            // The Deny rule is removed before the assert so that Dispose can still delete the key;
            // 5 is the Win32 access-denied code.
            security.RemoveAccessRule(denyNotify);
            key.SetAccessControl(security);
            Assert.Equal(5, ((Win32Exception)error).NativeErrorCode);
        }
    }
}
