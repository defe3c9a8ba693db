/*
 * Watches one registry value on a background thread and raises an event each time the value is
 * added, changed or removed. The constructor checks the default value's type and writes that
 * default when the value is absent. Start requires the value to exist and then spawns the worker
 * thread. The worker opens the key, reads a baseline and re-arms a change notification on every
 * pass. It then waits on either that notification or the shared terminate event, comparing each
 * fresh read with the last one before firing. Stop sets the terminate event and joins the thread,
 * and any exception on the worker ends the loop and is raised through ErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CxAudioSvc.Util
{
    /// <summary>
    /// Provides a new thread on which to monitor a registry key for changes.
    /// </summary>
    public class RegistryMonitor<T> : IDisposable
    {
        /// <summary>
        /// Description of a change to a registry key.
        /// </summary>
        public enum EventType { ValueAdded, ValueDeleted, ValueModified, NoChange };

        /// <summary>
        /// Contains information about a change to a registry key.
        /// </summary>
        public class RegistryValueEventArgs : EventArgs
        {
            /// <summary>
            /// Change kind as computed by GetEventType from whether the value existed before and
            /// after the change.
            /// </summary>
            public EventType type;
            /// <summary>
            /// When the value was absent at that moment, this holds whatever Read returned through
            /// its out parameter, so check type before relying on it.
            /// </summary>
            public T valueBefore;
            public T valueAfter;
            public RegistryValueEventArgs(EventType type, T valueBefore, T valueAfter)
            {
                this.type = type;
                this.valueBefore = valueBefore;
                this.valueAfter = valueAfter;
            }
        }

        /// <summary>
        /// Fired when a change is made to the registry key under watch.
        /// </summary>
        public event EventHandler RegistryKeyChangedEvent;

        /// <summary>
        /// Fires the RegistryKeyChanged event. 
        /// </summary>
        protected virtual void OnRegistryKeyChanged(RegistryValueEventArgs args)
        {
            // Paused notifications are dropped, not queued: ThreadLoop still updates its stored
            // previous value, so a change seen while paused is never reported after resuming.
            if (!_pausedNotifying)
            {
                // Copying the delegate into a local keeps the null check and the call on the same
                // instance if a subscriber detaches concurrently.
                EventHandler handler = RegistryKeyChangedEvent;
                if (handler != null)
                {
                    // Runs on the monitor thread, so handlers execute there and the next
                    // notification is not re-armed until they return.
                    handler(this, args);
                }
            }
        }

        /// <summary>
        /// Fired when an exception occurs monitoring the specified key.
        /// </summary>
        public event ErrorEventHandler ErrorEvent;

        /// <summary>
        /// Fires the ErrorEvent event.
        /// </summary>
        protected virtual void OnError(Exception e)
        {
            // Errors are also suppressed while paused, though the monitor thread still ends after
            // one.
            if (!_pausedNotifying)
            {
                ErrorEventHandler handler = ErrorEvent;
                if (handler != null)
                {
                    handler(this, new ErrorEventArgs(e));
                }
            }
        }

        /// <param name="registryHive">
        /// The HKEY to monitor.
        /// </param>
        /// <param name="keyPath">
        /// Path to the key to monitor, starting from registryHive.
        /// </param>
        /// <param name="valueName">
        /// Name of the value to monitor. A null reference ("Nothing" in Visual Basic)
        /// indicates the default value.
        /// </param>
        public RegistryMonitor(RegistryHive registryHive, string keyPath, string valueName, T defaultValue)
        {
            _registryHive = registryHive;
            _registryKey = keyPath;
            _registryValueName = valueName;
            _pausedNotifying = false;
           _defaultValue = defaultValue;

            // The fields are already set when this check fails, and the constructor then throws.
            if (!RegistryUtils.CheckType<T>(defaultValue))
            {
                CxEventLog.Log("RegistryMonitor::RegistryMonitor: CheckType failed", EventLogEntryType.Information);
                throw new ArgumentException();
            }           
            
            // Only a missing value is created; an existing value is left as it is.
            if (!RegistryUtils.KeyExists(registryHive, keyPath, valueName))
            {
                //Create default value
                if (_defaultValue.GetType() == typeof(String))
                {
                    RegistryUtils.Write(registryHive, keyPath, valueName, defaultValue.ToString());
                }
                else
                {
                    // Any non-string T goes through Convert.ToInt32, which throws
                    // OverflowException for values outside the Int32 range, so the constructor
                    // fails instead of writing.
                    RegistryUtils.Write(registryHive, keyPath, valueName, Convert.ToInt32(defaultValue));
                }
            }
        }

        /// <summary>
        /// Stops watching the registry key, and releases all associated resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Stop runs while _disposed is still false, because Stop throws once it is set.
            Stop();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns true iff this RegistryKey is currently monitoring in a registry key.
        /// </summary>
        public bool IsMonitoring
        {
            // Becomes false only when MonitorThread clears _thread on exit, which happens after an
            // error as well as after Stop.
            get { return _thread != null; }
        }

        /// <summary>
        /// If false, this object fires OnRegistryKeyChanged when its registry key changes. 
        /// If true, it still monitors it but no events are fired.
        /// </summary>
        public bool PauseNotifications
        {
            get
            {
                if (_disposed)
                {
                    CxEventLog.Log("RegistryMonitor::PauseNotifications Get: Already disposed error", EventLogEntryType.Information);
                    throw new ObjectDisposedException(null, "This instance is already disposed");
                }
                return _pausedNotifying;
            }
            set
            {
                if (_disposed)
                {
                    CxEventLog.Log("RegistryMonitor::PauseNotifications Set: Already disposed error", EventLogEntryType.Information);
                    throw new ObjectDisposedException(null, "This instance is already disposed");
                }
                // Takes effect at the next notification; while true, changes still move the stored
                // baseline forward.
                _pausedNotifying = value;
            }
        }

        /// <summary>
        /// Starts watching the registry key on a new thread. If already monitoring, returns false.
        /// </summary>
        public bool Start()
        {
            if (_disposed)
            {
                CxEventLog.Log("RegistryMonitor::Start: Already disposed error", EventLogEntryType.Information);
                throw new ObjectDisposedException(null, "This instance is already disposed");
            }       
            
            // Checked before taking the lock: returns false without starting when the value is
            // absent, and returns true when a thread is already running.
            if (!RegistryUtils.KeyExists(_registryHive, _registryKey, _registryValueName))
            {
                CxEventLog.Log("RegistryMonitor::Start: Non-existant key error", EventLogEntryType.Information);
                return false;
            }

            lock (_threadLock)
            {
                if (!IsMonitoring)
                {
                    // Reset is needed because Stop leaves the event set; otherwise the new loop's
                    // while check would exit at once.
                    _eventTerminate.Reset();
                    _thread = new Thread(new ThreadStart(MonitorThread));
                    // A background thread does not keep the process alive if Stop is never called.
                    _thread.IsBackground = true;
                    _thread.Start();
                }
            }
            CxEventLog.Log(string.Format("RegistryMonitor::Start Key = {0}", this._registryValueName), EventLogEntryType.Information);
            return true;
        }

        /// <summary>
        /// Stops watching the registry key. If not monitoring, does nothing.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                CxEventLog.Log("RegistryMonitor::Stop: Already disposed error", EventLogEntryType.Information);
                throw new ObjectDisposedException(null, "This instance is already disposed");
            }
          
            // Clears the pause so a later Start reports changes again.
            _pausedNotifying = false;
            // make local copies (THREAD SAFETY)
            lock (_threadLock)
            {
                Thread thread = _thread;
                if (thread != null)
                {
                    // Wakes the WaitAny in ThreadLoop through its second handle, and Join then
                    // blocks under the lock until MonitorThread returns, so Start cannot spawn a
                    // second thread meanwhile. Calling Stop from an event handler would make the
                    // monitor thread Join itself and never return.
                    _eventTerminate.Set();
                    thread.Join();
                }
            }
            CxEventLog.Log(string.Format("RegistryMonitor::Stop Key = {0}", this._registryValueName), EventLogEntryType.Information);
        }

        private void MonitorThread()
        {
            try
            {
                ThreadLoop();
            }
            catch (Exception exc)
            {
                // Any failure, including a Win32Exception from opening or arming the key, ends
                // monitoring until Start is called again.
                OnError(exc);
            }
            _thread = null;
        }

        private void ThreadLoop()
        {
            IntPtr registryKeyHandle = IntPtr.Zero;

            // open key for Notify (this can be done on another thread than we use for RegNotifyChangeKeyValue)
            int result = RegistryUtils.OpenKeyForNotification(_registryHive, _registryKey, out registryKeyHandle);
            // A nonzero result is a Win32 error code, surfaced as a Win32Exception.
            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            T previousValue = _defaultValue;
            // The baseline is read before the loop, and its out value replaces the default
            // assigned just above.
            bool previousExists = RegistryUtils.Read(_registryHive, _registryKey, _registryValueName, out previousValue);

            try
            {
                using AutoResetEvent eventNotify = new AutoResetEvent(false);
                // WaitAny returns the lowest signalled index, so a notification wins over
                // termination when both are set; the while condition then sees termination on the
                // next pass.
                WaitHandle[] eventHandles = new WaitHandle[] { eventNotify, _eventTerminate };

                while (!_eventTerminate.WaitOne(0, true))
                {
                    SafeHandle syncHandle = eventNotify.SafeWaitHandle;
                    // A notification fires once per registration, so it is re-armed on every pass.
                    result = RegistryUtils.RegisterForKeyNotification(registryKeyHandle, syncHandle);
                    if (result != 0)
                        throw new Win32Exception(result);

                    int whichEvent = WaitHandle.WaitAny(eventHandles);

                    if (whichEvent == 0)
                    {
                        // eventNotify signaled
                        T currentValue = _defaultValue;
                        bool exists = RegistryUtils.Read(_registryHive, _registryKey, _registryValueName, out currentValue);
                        // For example, present before and missing now gives ValueDeleted.
                        EventType eventType = GetEventType(previousExists, exists);

                        // raise OnRegistryChanged if anything has changed...
                        if ((previousExists != exists) || (!EqualityComparer<T>.Default.Equals(previousValue, currentValue)))
                        {
                            RegistryValueEventArgs args = new RegistryValueEventArgs(eventType, previousValue, currentValue);
                            OnRegistryKeyChanged(args);
                            previousExists = exists;
                            previousValue = currentValue;
                        }
                    } // else terminating
                }
            }
            finally
            {
                if (registryKeyHandle != IntPtr.Zero)
                {
                    // Closed in finally so the handle is released on termination and on any
                    // exception thrown after opening.
                    RegistryUtils.CloseKey(registryKeyHandle);
                }
            }
 
        }
        

        /// <summary>
        /// Maps the two existence flags to a change kind: true and false gives ValueDeleted, false
        /// and true gives ValueAdded, and NoChange only when the value is absent both times.
        /// </summary>
        private EventType GetEventType(bool before, bool after)
        {
            if (before && after) return EventType.ValueModified;
            if (before && !after) return EventType.ValueDeleted;
            if (!before && after) return EventType.ValueAdded;
            return EventType.NoChange;
        }


        private object _threadLock = new object();
        private RegistryHive _registryHive;
        private string _registryKey;
        /// <summary>
        /// Also logged as the key name in Start and Stop.
        /// </summary>
        public string _registryValueName;
        private T _defaultValue;

        private bool _pausedNotifying;
        /// <summary>
        /// Shared by Start, Stop and the loop; as a manual-reset event it stays set after Stop
        /// until Start resets it.
        /// </summary>
        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);
        private Thread _thread;
        private bool _disposed;
    }
}
