/*
 * Keeps per-endpoint capture processing settings in the registry across device changes, if the
 * KeepSSP value turns this on. Capture endpoints under RegKeyMMDeviceCapture are snapshotted into
 * a private Device\Capture tree. Later, each snapshot's FxProperties values are copied back onto
 * endpoints that have the same device type. Setup runs from the constructor and acts on the
 * PreInstall value: it may sleep 15 seconds, restore with SetupSSP, delete the snapshot tree, and
 * start a RegistryMonitor on SspStatus whose change events call OnRegistryKeyChanged, which saves
 * a fresh snapshot through SaveSSP. SaveSSP and SetupSSP both copy through CopyRegSSPByWin32,
 * which keeps only a fixed list of value names but walks every subkey and creates any that are
 * missing in the target.
 */
namespace CxAudioSvc.Util
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// this class will periodically monitor the specific registry key changes
    /// to enable the sync between UI and driver when Audio Jack changed
    /// </summary>
    class AudioSSPHelper : DriverKeyReg
    {
        private enum SyncSspValues
        {
            Bypass = 0,             // 0 - Bypass
            OnlyMyVoice = 1,        // 1 - Only My Voice
            Conference = 2,         // 2 - Conference
            MultiAngle = 3,         // 3 - Multi Angle
            VoiceRecog = 4,         // 4 - Voice Recognition
            AlexaAsr = 5,
        }
        /// <summary>
        /// Null until EnabledAudioSSPRecovery is first read. After that the cached result is
        /// returned, so later changes to KeepSSP are not seen by this process.
        /// </summary>
        static bool? _enabledAudioSSPRecovery = null;
        // Value of KeepSSP under the HKLM\SYSTEM\CurrentControlSet\Services\CxAudioSvc" registry key
        public static bool EnabledAudioSSPRecovery
        {
            get
            {
                // by default, the sync between UI and driver is not enabled
                if (_enabledAudioSSPRecovery == null)
                {
                    // Set to false before the read so that a missing or unreadable KeepSSP still
                    // caches a result and is not read again on every call.
                    _enabledAudioSSPRecovery = false;
                    int value = 0;
                    if (RegistryUtils.Read<int>(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "KeepSSP", out value))
                    {
                        // Only exactly 1 enables recovery; for example, KeepSSP = 0 or KeepSSP = 2
                        // caches false.
                        _enabledAudioSSPRecovery = (value == 1);
                    }
                }
                // The cast is on a value assigned just above, so it is never null here.
                return (bool)_enabledAudioSSPRecovery;
            }
        }

        /// <summary>
        /// True only while Setup handles a PreInstall of 1, from the read until the monitor has
        /// been started. OnRegistryKeyChanged skips SaveSSP while it is set.
        /// </summary>
        private bool _preInstall = false; // Default value of PreInstall under the HKLM\SYSTEM\CurrentControlSet\Services\CxAudioSvc" registry key
        /// <summary>
        /// Created and started at most once per instance, in Setup, when PreInstall reads 0 or 1.
        /// Its change event drives OnRegistryKeyChanged.
        /// </summary>
        private RegistryMonitor<Int32> _syncSspMonitor = null; // Thread of monitoring Sync SSP value in Registry
        /// <summary>
        /// Shared by all instances; only the numPreInstall getter writes it.
        /// </summary>
        private static int _numPreInstall = 0; // Last PreInstall value read, -1 if it couldn't be read

        /// <summary>
        /// Get value of numPreInstall from CxAudioSvc under the HKLM\SYSTEM\CurrentControlSet\Services\CxAudioSvc" registry key
        /// </summary>
        public static int numPreInstall
        {
            get
            {
                int value = 0;
                // The registry is read on every access, unlike the cached EnabledAudioSSPRecovery.
                // A stored PreInstall of -1 cannot be told apart from a failed read.
                if (RegistryUtils.Read<int>(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", out value))
                {
                    _numPreInstall = value;
                }
                else
                {
                    _numPreInstall = -1;
                }
                return _numPreInstall;
            }
        }

        /// <summary>
        /// SaveSSP opens this root with create-subkey access. Setup deletes its Device subtree
        /// after a restore.
        /// </summary>
        static readonly string RegKeyCxAudioSvc = @"SYSTEM\CurrentControlSet\Control\Callario\CxAudioSvc";
        static readonly string RegKeyCxAudioSvcDev = @"SYSTEM\CurrentControlSet\Control\Callario\CxAudioSvc\Device";
        /// <summary>
        /// SaveSSP writes one snapshot subkey here for each qualifying endpoint, named like the
        /// endpoint subkey. SetupSSP enumerates these subkeys to find saved settings.
        /// </summary>
        static readonly string RegKeyCxAudioSvcDevCapture = @"SYSTEM\CurrentControlSet\Control\Callario\CxAudioSvc\Device\Capture";
        /// <summary>
        /// Each value name is a property key in GUID,PID text form, compared with registry value
        /// names as a plain string.
        /// </summary>
        static readonly string RegValuePKEY_Endpoint_ID = @"{a4a2c5a8-d979-4939-b4d5-aa85d6f08162},0";            //PKEY_AudioEndpoint_GUID PID=0
        static readonly string RegValuePKEY_DEVICE_ID = @"{233164c8-1b2c-4c7d-bc68-b671687a2567},1";              //PKEY_DeviceInterface_FriendlyName
        /// <summary>
        /// This name, the DeviceDesc name and the default-binding name are the three ways SaveSSP
        /// and SetupSSP classify an endpoint's Properties key. They are tried in that order, and
        /// the first one that reads as a DWORD decides.
        /// </summary>
        static readonly string RegValuePKEY_DEVICETYPE_NAME = @"{34f9eaf0-f3ff-11dd-ac1d-b27c55d89593},1";        //PKEY_Device_FriendlyName
        static readonly string RegValuePKEY_DEVICETYPEEX_NAME = @"{34f9eaf0-f3ff-11dd-ac1d-b27c55d89593},0";      //PKEY_Device_DeviceDesc
        static readonly string RegValuePKEY_APO_NAME = @"{a4a2c5a8-d979-4939-b4d5-aa85d6f08162},11";              //FxProperties_MyAPO_BindingIndex PID=11
        static readonly string RegValuePKEY_DEVICETYPEDEFAULT_NAME = @"{a4a2c5a8-d979-4939-b4d5-aa85d6f08162},10"; //FxProperties_DefaultAPO_BindingIndex PID=10
        /// <summary>
        /// These SSP names, the processing-mode and bypass names below, and the three device-type
        /// names plus the APO name above make up the filter list in CopyRegSSPByWin32.
        /// </summary>
        static readonly string RegValuePKEY_SSP_BYPASS = @"{0c709614-e770-0001-4000-018664542698},2000";          //FxPropertyKey_SSP_Bypass PID=2000
        static readonly string RegValuePKEY_SSP_CFG_MODE = @"{0c709614-e770-0001-4000-018664542698},2001";        //FxPropertyKey_SSP_Cfg_Mode PID=2001
        static readonly string RegValuePKEY_SSP_FFP_MODE = @"{0c709614-e770-0001-4000-018664542698},2002";        //FxPropertyKey_SSP_Ffp_Mode PID=2002
        static readonly string RegValuePKEY_SSP_WIDW_MODE = @"{0c709614-e770-0001-4000-018664542698},2003";       //FxPropertyKey_SSP_WindWat_Mode PID=2003
        static readonly string RegValuePKEY_SSP_AEC_ON = @"{0c709614-e770-0001-4000-018664542698},2004";          //FxPropertyKey_SSP_EnableAec PID=2004
        static readonly string RegValuePKEY_SSP_ON = @"{0c709614-e770-0001-4000-018664542698},2005";              //FxPropertyKey_SSP_SSPOn PID=2005
        static readonly string RegValuePKEY_CAFAPO_PROCESSING_MODE = @"{fe710d99-0ee4-4a3e-a109-7993bf8d6ccd},100";  //Upstream - capture - with enabled audio processing, aka HB.MyAPOKey ProcessingMode
        static readonly string RegValuePKEY_CAFAPO_DISABLE_DSP="{fe710d99-0ee4-4a3e-a109-7993bf8d6ccd},5";  //Disable DSP, aka BypassPreset
        static readonly string RegValuePKEY_CAFAPO_Internal_BYPASS = @"{62ed63e1-4ba0-45ba-b9c5-07a20f57f1dd},-1224170752";
        static readonly string RegValuePKEY_CAFAPO_External_BYPASS = @"{62ed63e2-4ba0-45ba-b9c5-07a20f57f1dd},-1224170752";
        static readonly string RegValuePKEY_CAFAPO_2Mic_BYPASS = @"{62ed63e3-4ba0-45ba-b9c5-07a20f57f1dd},-1224170752";

        /// <summary>
        /// Setup runs inside the constructor. When KeepSSP enables recovery, creating an instance
        /// can block the calling thread for 15 seconds and touches the registry.
        /// </summary>
        public AudioSSPHelper()
        {
            Setup();
        }

        /// <summary>
        /// Set up for the Sync of UI and Driver
        /// 
        /// From scratch for Pre-Install Status Management
        /// PreInstall     State
        ///  0              Not docking  or driver not installed
        ///  1              Powered on and RegKey exist
        ///  2              Not powered on (RegKey doesn't exist)
        ///  3              Notification from device to power on                                        15 seconds after 2->3 state change sync is setup
        /// </summary>
        public void Setup()
        {
            // With recovery disabled, nothing is read, written or monitored, so later SspStatus
            // changes never reach SaveSSP.
            if (!(EnabledAudioSSPRecovery))
            {
                return;
            }

            int value = 0;

            // If PreInstall cannot be read, Setup does nothing further: no restore and no monitor.
            if (RegistryUtils.Read<int>(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", out value))
            {
                // Example: PreInstall = 1 sets _preInstall and takes the restore path below;
                // PreInstall = 0 leaves it false and only starts the monitor.
                _preInstall = (value == 1);
                // A value of 2 is rewritten as 1 and nothing else happens in this call. The next
                // Setup call then sees 1, restores and starts monitoring.
                if (value == 2)
                {
                    // 2 - State will be set to 1 (avoiding a endless loop with states 2 & 3)
                    RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", 1);
                }

                // A value of 3 restores after a 15 second blocking wait. It leaves PreInstall
                // unchanged, starts no monitor and keeps the snapshot tree.
                if (value == 3)
                {
                    Thread.Sleep(15000);
                    SetupSSP();
                }

                // Covers 0 and 1, and negative values behave like 0. Any value above 3 falls
                // through every branch and is ignored.
                if (value < 2)
                {
                    if (_preInstall)
                    {
                        // Same blocking wait as the state 3 branch. The snapshot tree is deleted
                        // only after SetupSSP has copied from it, so the next SaveSSP rebuilds it
                        // from the current endpoints.
                        Thread.Sleep(15000);
                        SetupSSP();
                        // Delete duplicate reg key
                        DeleteSubKeyTree(RegistryHive.LocalMachine, RegKeyCxAudioSvc, "Device");
                    }
                    // The null check stops repeated Setup calls on one instance from starting a
                    // second monitor or attaching a second handler.
                    if (_syncSspMonitor == null)
                    {
                        _syncSspMonitor = new RegistryMonitor<Int32>(RegistryHive.LocalMachine,
                                                                     GlobalDefinitions.AppSyncKey,
                                                                     "SspStatus", 0);
                        // The handler is attached before Start, so changes reported once
                        // monitoring begins reach OnRegistryKeyChanged.
                        _syncSspMonitor.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                        _syncSspMonitor.Start();
                    }
                    // Cleared only after the monitor is running. PreInstall is then reset to 0 so
                    // that later Setup calls skip the restore.
                    _preInstall = false;
                    RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", 0);
                }
            }
        }

        /// <summary>
        /// Restores saved capture settings in two passes. The first pass indexes each snapshot
        /// under Device\Capture by device type. The second pass walks endpoints under
        /// RegKeyMMDeviceCapture and, when an endpoint matches an index entry of the same kind,
        /// copies that snapshot's FxProperties into the endpoint's FxProperties. pSourceKey stays
        /// open across both passes because the second pass opens snapshot subkeys relative to it.
        /// </summary>
        void SetupSSP()
        {
            int nRet = -1;
            int nRetEx = -1;
            int nRetDefault2 = -1;
            int nRetEx2 = -1;
            IntPtr pSourceKey = IntPtr.Zero;
            IntPtr pSavedFxKey = IntPtr.Zero;
            IntPtr pKey = IntPtr.Zero;
            IntPtr pSourceKey2 = IntPtr.Zero;
            IntPtr pTargetKey2 = IntPtr.Zero;
            // One index per classification, mapping a device-type value to a snapshot subkey name.
            // The first snapshot seen for a type wins: snapshots A then B, both with type 2, leave
            // dicTypeString[2] = A.
            Dictionary<int, string> dicTypeString = new Dictionary<int, string>();
            Dictionary<int, string> dicTypeStringEx = new Dictionary<int, string>();
            Dictionary<int, string> dicTypeStringDefault = new Dictionary<int, string>();

            // If Device\Capture cannot be opened, all three indexes stay empty and the second pass
            // is skipped.
            nRet = RegOpenKeyEx(HKEY_LOCAL_MACHINE, RegKeyCxAudioSvcDevCapture, 0, KEY_READ, out pSourceKey);
            if (nRet == 0)  // Success
            {
                UInt32 nDevNum = 0;
                do
                {
                    // A fresh buffer and length are set up on each pass, since RegEnumKeyEx
                    // overwrites the length with the size of the returned name.
                    StringBuilder subKeyName = new StringBuilder(MAX_PATH);
                    UInt32 subKeyNameLen = MAX_PATH;
                    long lastWriteTime = 0;

                    // Enumeration stops at the first nonzero result, which is how the end of the
                    // subkey list is detected.
                    nRet = RegEnumKeyEx(pSourceKey, nDevNum, subKeyName, ref subKeyNameLen, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out lastWriteTime);
                    if (nRet == 0)
                    {
                        // Open Properties of device type
                        nRetEx = RegOpenKeyEx(pSourceKey, subKeyName.ToString() + "\\" + "Properties", 0, KEY_READ, out pKey);
                        if (nRetEx == 0)
                        {
                            // Get device type
                            int valueDevice = 0;
                            // Only the first property found is used. A Properties key holding the
                            // FriendlyName DWORD never reaches the DeviceDesc or default-binding
                            // checks.
                            if (GetRegDwordValue(pKey, RegValuePKEY_DEVICETYPE_NAME, ref valueDevice))
                            {
                                if (!dicTypeString.ContainsKey(valueDevice))
                                {
                                    dicTypeString.Add(valueDevice, subKeyName.ToString());
                                }
                            }
                            else if (GetRegDwordValue(pKey, RegValuePKEY_DEVICETYPEEX_NAME, ref valueDevice))
                            {
                                if (!dicTypeStringEx.ContainsKey(valueDevice))
                                {
                                    dicTypeStringEx.Add(valueDevice, subKeyName.ToString());
                                }
                            }
                            else if(GetRegDwordValue(pKey, RegValuePKEY_DEVICETYPEDEFAULT_NAME, ref valueDevice))
                            {
                                string cxApoName=string.Empty;
                                if(GetRegStringValue(pKey,RegValuePKEY_APO_NAME,ref cxApoName))
                                {
                                    // Default-binding snapshots are indexed only when their APO
                                    // binding string contains the fixed substring tested here.
                                    if (cxApoName.Contains("cxapo") && !dicTypeStringDefault.ContainsKey(valueDevice))
                                    {
                                        dicTypeStringDefault.Add(valueDevice, subKeyName.ToString());
                                    }
                                }
                            }
                        }
                    }

                    // Free 
                    if (IntPtr.Zero != pKey)
                    {
                        // Closed and reset on every iteration so no handle carries into the next
                        // subkey or into the second pass, which reuses pKey as its enumeration
                        // root.
                        RegCloseKey(pKey);
                        pKey = IntPtr.Zero;
                    }
                    nDevNum++;
                } while (nRet == 0);
            }

            // The second pass runs only if at least one snapshot was indexed.
            if ((dicTypeString.Count != 0) || (dicTypeStringEx.Count != 0) || dicTypeStringDefault.Count != 0)
            {
                // pKey now holds the endpoint tree root, not a Properties key as in the first
                // pass, and is closed only in the final cleanup.
                nRetEx = RegOpenKeyEx(HKEY_LOCAL_MACHINE, RegKeyMMDeviceCapture, 0, KEY_READ, out pKey);
                if (nRetEx == 0)  // Success
                {
                    UInt32 nDevNum = 0;
                    do
                    {
                        StringBuilder subKeyName = new StringBuilder(MAX_PATH);
                        UInt32 subKeyNameLen = MAX_PATH;
                        long lastWriteTime = 0;
                        nRetEx = RegEnumKeyEx(pKey, nDevNum, subKeyName, ref subKeyNameLen, IntPtr.Zero,
                                              IntPtr.Zero, IntPtr.Zero, out lastWriteTime);
                        if (nRetEx == 0)
                        {
                            // Open Properties of device type
                            nRetEx2 = RegOpenKeyEx(pKey, subKeyName.ToString() + "\\" + "Properties", 0, KEY_READ, out pSourceKey2);
                            if (nRetEx2 == 0)
                            {
                                // Get old device type (eqv.NT) and sync setting
                                int valueDevice = 0;
                                // A live endpoint is classified exactly as a snapshot was. It is
                                // matched only against the index of the same kind, so a
                                // FriendlyName type never matches a DeviceDesc entry.
                                if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPE_NAME, ref valueDevice))
                                {
                                    if (dicTypeString.ContainsKey(valueDevice))
                                    {
                                        // The target is the endpoint's FxProperties with write
                                        // access, and the source is the matching snapshot's
                                        // FxProperties; both must open or nothing is copied.
                                        // Example: an endpoint with FriendlyName DWORD 2 and
                                        // dicTypeString[2] = X receives the filtered values of
                                        // Device\Capture\X\FxProperties.
                                        nRetEx2 = RegOpenKeyEx(pKey, subKeyName.ToString() + "\\" + "FxProperties", 0, KEY_READ | KEY_SET_VALUE, out pTargetKey2);
                                        nRetDefault2 = RegOpenKeyEx(pSourceKey, dicTypeString[valueDevice] + "\\" + "FxProperties", 0, KEY_READ, out pSavedFxKey);
                                        if (nRetEx2 == 0 && nRetDefault2 == 0)
                                        {
                                            // Several endpoints with the same type all receive the
                                            // same snapshot.
                                            CopyRegSSPByWin32(pSavedFxKey, pTargetKey2);
                                        }
                                        // Free 
                                        if (IntPtr.Zero != pSavedFxKey)
                                        {
                                            RegCloseKey(pSavedFxKey);
                                            pSavedFxKey = IntPtr.Zero;
                                        }
                                        if (IntPtr.Zero != pTargetKey2)
                                        {
                                            RegCloseKey(pTargetKey2);
                                            pTargetKey2 = IntPtr.Zero;
                                        }
                                    }
                                }
                                else if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPEEX_NAME, ref valueDevice))
                                {
                                    // This branch and the default-binding branch write an
                                    // information event-log entry for each endpoint they classify,
                                    // before any matching.
                                    CxEventLog.Log("AudioSSPHelper 5", EventLogEntryType.Information);
                                    if (dicTypeStringEx.ContainsKey(valueDevice))
                                    {
                                        nRetEx2 = RegOpenKeyEx(pKey, subKeyName.ToString() + "\\" + "FxProperties", 0, KEY_READ | KEY_SET_VALUE, out pTargetKey2);
                                        nRetDefault2 = RegOpenKeyEx(pSourceKey, dicTypeStringEx[valueDevice] + "\\" + "FxProperties", 0, KEY_READ, out pSavedFxKey);
                                        if (nRetEx2 == 0 && nRetDefault2 == 0)
                                        {
                                            CopyRegSSPByWin32(pSavedFxKey, pTargetKey2);
                                        }
                                        // Free 
                                        if (IntPtr.Zero != pSavedFxKey)
                                        {
                                            RegCloseKey(pSavedFxKey);
                                            pSavedFxKey = IntPtr.Zero;
                                        }
                                        if (IntPtr.Zero != pTargetKey2)
                                        {
                                            RegCloseKey(pTargetKey2);
                                            pTargetKey2 = IntPtr.Zero;
                                        }
                                    }
                                }
                                else if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPEDEFAULT_NAME, ref valueDevice))
                                {
                                    CxEventLog.Log("AudioSSPHelper 6", EventLogEntryType.Information);
                                    string cxApoName = string.Empty;
                                    // The APO substring test is applied to the live endpoint too,
                                    // mirroring the first pass, so both sides must carry it.
                                    if (GetRegStringValue(pSourceKey2, RegValuePKEY_APO_NAME, ref cxApoName))
                                    {
                                        if (cxApoName.Contains("cxapo") && dicTypeStringDefault.ContainsKey(valueDevice))
                                        {
                                            nRetEx2 = RegOpenKeyEx(pKey, subKeyName.ToString() + "\\" + "FxProperties", 0, KEY_READ | KEY_SET_VALUE, out pTargetKey2);
                                            nRetDefault2 = RegOpenKeyEx(pSourceKey, dicTypeStringDefault[valueDevice] + "\\" + "FxProperties", 0, KEY_READ, out pSavedFxKey);
                                            if (nRetEx2 == 0 && nRetDefault2 == 0)
                                            {
                                                CopyRegSSPByWin32(pSavedFxKey, pTargetKey2);
                                            }
                                            // Free 
                                            if (IntPtr.Zero != pSavedFxKey)
                                            {
                                                RegCloseKey(pSavedFxKey);
                                                pSavedFxKey = IntPtr.Zero;
                                            }
                                            if (IntPtr.Zero != pTargetKey2)
                                            {
                                                RegCloseKey(pTargetKey2);
                                                pTargetKey2 = IntPtr.Zero;
                                            }
                                        }
                                    }
                                }
                            }

                            // Free 
                            if (IntPtr.Zero != pSourceKey2)
                            {
                                RegCloseKey(pSourceKey2);
                                pSourceKey2 = IntPtr.Zero;
                            }
                        }
                        nDevNum++;
                    } while (nRetEx == 0);
                }
            }

            // Free 
            if (IntPtr.Zero != pSourceKey)
            {
                // pSourceKey and the second-pass pKey root are closed only here. The other handles
                // are normally already zero after the resets in the loops.
                RegCloseKey(pSourceKey);
            }
            if (IntPtr.Zero != pSavedFxKey)
            {
                RegCloseKey(pSavedFxKey);
            }
            if (IntPtr.Zero != pKey)
            {
                RegCloseKey(pKey);
            }
            if (IntPtr.Zero != pSourceKey2)
            {
                RegCloseKey(pSourceKey2);
            }
            if (IntPtr.Zero != pTargetKey2)
            {
                RegCloseKey(pTargetKey2);
            }
        }

        /// <summary>
        /// Snapshots capture endpoints into RegKeyCxAudioSvc\Device\Capture. For each endpoint
        /// under RegKeyMMDeviceCapture that qualifies by device type, it creates or opens a subkey
        /// with the endpoint's name and copies the whole endpoint subtree into it through
        /// CopyRegSSPByWin32. Existing snapshot values with the same names are overwritten, and
        /// snapshot subkeys of endpoints that are gone are left in place.
        /// </summary>
        void SaveSSP()
        {
            int nRet = -1;
            int nRetEnum = -1;
            IntPtr pSaveRootKey = IntPtr.Zero;
            IntPtr pKey = IntPtr.Zero;
            IntPtr pSourceKey2 = IntPtr.Zero;
            IntPtr pDevSourceKey = IntPtr.Zero;

            // Open CxAudioSvc root for saving device SSP
            nRet = RegOpenKeyEx(HKEY_LOCAL_MACHINE, RegKeyCxAudioSvc, 0, KEY_READ | KEY_CREATE_SUB_KEY, out pSaveRootKey);
            if (nRet == 0)  // Success
            {
                // Open HKEY_LOCAL_MACHINE for enum device type
                nRet = RegOpenKeyEx(HKEY_LOCAL_MACHINE, RegKeyMMDeviceCapture, 0, KEY_READ, out pKey);
                if (nRet == 0)
                {
                    UInt32 nDevNum = 0;
                    do
                    {
                        StringBuilder subKeyName = new StringBuilder(MAX_PATH);
                        UInt32 subKeyNameLen = MAX_PATH;
                        long lastWriteTime = 0;

                        // A separate result variable drives the loop, so a failed Properties open
                        // or key creation inside the body does not end enumeration early.
                        nRetEnum = RegEnumKeyEx(pKey, nDevNum, subKeyName, ref subKeyNameLen, IntPtr.Zero,
                                              IntPtr.Zero, IntPtr.Zero, out lastWriteTime);
                        if (nRetEnum == 0)
                        {
                            // Open Properties
                            nRet = RegOpenKeyEx(pKey, subKeyName.ToString() + "\\" + "Properties", 0, KEY_READ, out pSourceKey2);
                            if (nRet == 0)
                            {
                                // Get device type
                                int valueDevice = 0;
                                bool bDo = false;
                                if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPE_NAME, ref valueDevice))
                                {
                                    // Endpoints classified by FriendlyName qualify only with one
                                    // of these five DWORD values; for example, a value of 3 is
                                    // skipped.
                                    if (valueDevice == 1 ||
                                        valueDevice == 2 ||
                                        valueDevice == 22 ||
                                        valueDevice == 23 ||
                                        valueDevice == 25)
                                    {
                                        bDo = true;
                                    }
                                }
                                else if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPEEX_NAME, ref valueDevice))
                                {
                                    // Endpoints classified by DeviceDesc qualify whatever their
                                    // value.
                                    bDo = true;
                                }
                                else if (GetRegDwordValue(pSourceKey2, RegValuePKEY_DEVICETYPEDEFAULT_NAME, ref valueDevice))
                                {
                                    string cxApoName = string.Empty;
                                    if (GetRegStringValue(pSourceKey2, RegValuePKEY_APO_NAME, ref cxApoName))
                                    {
                                        // Default-binding endpoints qualify only with the fixed
                                        // APO substring, the same test SetupSSP applies.
                                        if (cxApoName.Contains("cxapo"))
                                        {
                                            bDo = true;
                                        }
                                    }
                                }
                                if (bDo)
                                {
                                    // Get into subkey Device
                                    IntPtr pDevKey = IntPtr.Zero;
                                    SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
                                    RegResult regResult = RegResult.CreatedNewKey;

                                    // Create device type into Device subkey
                                    nRet = RegCreateKeyEx(pSaveRootKey, @"Device\Capture\"+subKeyName.ToString(), IntPtr.Zero, string.Empty, RegOption.NonVolatile,
                                                         RegSAM.WOW64_64Key | RegSAM.AllAccess, ref securityAttributes, out pDevKey, out regResult);
                                    if (nRet == 0)
                                    {
                                        // The source is the endpoint key itself, not its
                                        // Properties key. The copy therefore covers every subkey
                                        // below it, including the Properties and FxProperties keys
                                        // that SetupSSP later reads.
                                        nRet = RegOpenKeyEx(pKey, subKeyName.ToString(), 0, KEY_READ, out pDevSourceKey);
                                        if (nRet == 0)
                                        {
                                            // Save device SSP into RegKeyCxAudioSvcDev
                                            CopyRegSSPByWin32(pDevSourceKey, pDevKey);
                                        }
                                    }


                                    // Free 
                                    if (IntPtr.Zero != pDevKey)
                                    {
                                        RegCloseKey(pDevKey);
                                    }
                                    if (IntPtr.Zero != pDevSourceKey)
                                    {
                                        RegCloseKey(pDevSourceKey);
                                        pDevSourceKey = IntPtr.Zero;
                                    }
                                }
                            }
                            // Free 
                            if (IntPtr.Zero != pSourceKey2)
                            {
                                RegCloseKey(pSourceKey2);
                                pSourceKey2 = IntPtr.Zero;
                            }
                        }
                        nDevNum++;
                    } while (nRetEnum == 0);
                }
            }

            // Free 
            if (IntPtr.Zero != pSaveRootKey)
            {
                RegCloseKey(pSaveRootKey);
            }
            if (IntPtr.Zero != pKey)
            {
                RegCloseKey(pKey);
            }
            if (IntPtr.Zero != pSourceKey2)
            {
                RegCloseKey(pSourceKey2);
            }
            if (IntPtr.Zero != pDevSourceKey)
            {
                RegCloseKey(pDevSourceKey);
            }
        }

        /// <summary>
        /// Handler for _syncSspMonitor: each reported change saves a fresh snapshot, but only while
        /// a user is logged on and no PreInstall = 1 restore is in progress.
        /// </summary>
        private void OnRegistryKeyChanged(object sender, EventArgs e)
        {
            if (!CxProcess.IsUserLoggedOn())
            {
                return;
            }

            // The cast expects the sender to be a RegistryMonitor<Int32>; Setup attaches this
            // handler only to such a monitor.
            if (((RegistryMonitor<Int32>)sender)._registryValueName == "SspStatus"
                && (!_preInstall))
            {
                // Save device SSP into RegKeyCxAudioSvcDev
                SaveSSP();
            }

        }

        /// <summary>
        /// Recursively copies a filtered set of values from sourceKey to targetKey, then repeats
        /// for every subkey of sourceKey, opening or creating the same-named subkey under
        /// targetKey. Values are copied with their original registry type and bytes, and target
        /// values missing from the source are left as they are. The caller keeps ownership of both
        /// handles, and subkey handles opened here are closed here.
        /// </summary>
        void CopyRegSSPByWin32(IntPtr sourceKey, IntPtr targetKey)
        {
            // If either handle is zero, the call does nothing, not even recursion.
            if ((IntPtr.Zero != sourceKey) && (IntPtr.Zero != targetKey))
            {
                UInt32 nRet = 0;
                UInt32 nValNum = 0;
                do
                {
                    StringBuilder valueName = new StringBuilder(MAX_PATH);
                    UInt32 valueNameLen = MAX_PATH;
                    // Enumeration by index ends at the first nonzero result, whether that is the
                    // end of the list or a name longer than MAX_PATH.
                    nRet = RegEnumValue(sourceKey, nValNum, valueName, ref valueNameLen,
                                          IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (nRet == 0)
                    {
                        bool bChk = false;
                        // Check PKEY_SSP_Bypass, PKEY_SSP_Cfg_Mode, PKEY_SSP_Ffp_Mode, PKEY_SSP_WindWat_Mode, PKEY_SSP_EnableAec, PKEY_SSP_SSPOn
                        if (valueName.ToString().Contains(RegValuePKEY_DEVICETYPE_NAME) ||
                            valueName.ToString().Contains(RegValuePKEY_DEVICETYPEEX_NAME) ||
                            valueName.ToString().Contains(RegValuePKEY_DEVICETYPEDEFAULT_NAME) ||

                            valueName.ToString().Contains(RegValuePKEY_APO_NAME)||

                            valueName.ToString().Contains(RegValuePKEY_SSP_BYPASS) ||
                            valueName.ToString().Contains(RegValuePKEY_SSP_CFG_MODE) ||
                            valueName.ToString().Contains(RegValuePKEY_SSP_FFP_MODE) ||
                            valueName.ToString().Contains(RegValuePKEY_SSP_WIDW_MODE) ||
                            valueName.ToString().Contains(RegValuePKEY_SSP_AEC_ON) ||
                            valueName.ToString().Contains(RegValuePKEY_SSP_ON)||

                            valueName.ToString().Contains(RegValuePKEY_CAFAPO_PROCESSING_MODE) ||

                            valueName.ToString().Contains(RegValuePKEY_CAFAPO_Internal_BYPASS) ||
                            valueName.ToString().Contains(RegValuePKEY_CAFAPO_External_BYPASS) ||
                            valueName.ToString().Contains(RegValuePKEY_CAFAPO_2Mic_BYPASS))
                        {
                            bChk = true;
                        }
                        if (bChk)
                        {
                            // Copy the value into the target key
                            IntPtr data;
                            int dataLength = 0;
                            RegistryValueKind type = RegistryValueKind.Unknown;
                            // This first call passes no buffer, so only the size and type come
                            // back in dataLength and type.
                            RegQueryValueEx(sourceKey, valueName.ToString(), 0, ref type, IntPtr.Zero, ref dataLength);
                            // A value whose reported length is zero is not copied.
                            if (dataLength != 0)
                            {
                                data = Marshal.AllocHGlobal(dataLength);
                                if (RegQueryValueEx(sourceKey, valueName.ToString(), 0, ref type, data, ref dataLength) == 0)
                                {
                                    // The write reuses the type from the query, so a DWORD stays a
                                    // DWORD and the exact byte count is preserved.
                                    RegSetValueEx(targetKey, valueName.ToString(), 0, type, data, dataLength);
                                }

                                if (IntPtr.Zero != data)
                                {
                                    Marshal.FreeHGlobal(data);
                                }
                            }
                        }
                    }
                    nValNum++;
                } while (nRet == 0);

                IntPtr pSourceKey = IntPtr.Zero;
                IntPtr pTargetKey = IntPtr.Zero;
                UInt32 nKeyIndex = 0;

                int nRetEx = 0;
                int nRetEnum = 0;

                // Second phase: recursion into subkeys starts only after every value at this level
                // has been handled.
                do
                {
                    StringBuilder targetSubKeyName = new StringBuilder(MAX_PATH);
                    UInt32 targetSubKeyNameLen = MAX_PATH;
                    long lastWriteTime = 0;

                    // second level
                    nRetEnum = RegEnumKeyEx(sourceKey, nKeyIndex, targetSubKeyName, ref targetSubKeyNameLen,
                                            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out lastWriteTime);
                    if (nRetEnum == 0)
                    {
                        // An existing target subkey is reused; the create path below runs only
                        // when this open fails.
                        nRetEx = RegOpenKeyEx(targetKey, targetSubKeyName.ToString(), 0, KEY_READ | KEY_WRITE, out pTargetKey);
                        if (nRetEx != 0)
                        {
                            // Create subkey if it doesn't exist
                            IntPtr createdKey = IntPtr.Zero;
                            SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
                            RegResult regResult = RegResult.CreatedNewKey;

                            // The handle from RegCreateKeyEx is closed and the key is reopened
                            // with read and write access, so on both paths pTargetKey comes from
                            // RegOpenKeyEx.
                            nRetEx = RegCreateKeyEx(targetKey, targetSubKeyName.ToString(), IntPtr.Zero, string.Empty, RegOption.NonVolatile,
                                                 RegSAM.WOW64_64Key | RegSAM.AllAccess, ref securityAttributes, out createdKey, out regResult);

                            if (nRetEx == 0)
                            {
                                nRetEx = RegOpenKeyEx(targetKey, targetSubKeyName.ToString(), 0, KEY_READ | KEY_WRITE, out pTargetKey);
                            }
                            if (IntPtr.Zero != createdKey)
                            {
                                RegCloseKey(createdKey);
                            }
                        }

                        // Copy SSP into this subkey
                        if (nRetEx == 0)
                        {
                            nRetEx = RegOpenKeyEx(sourceKey, targetSubKeyName.ToString(), 0, KEY_READ, out pSourceKey);
                            if (nRetEx == 0)
                            {
                                // The recursion goes as deep as the source tree.
                                CopyRegSSPByWin32(pSourceKey, pTargetKey);
                            }
                        }
                    }
                    // Closed and reset every iteration, so the check on the next iteration, which
                    // may skip the opens, never sees a handle that was already closed.
                    if (IntPtr.Zero != pSourceKey)
                    {
                        RegCloseKey(pSourceKey);
                        pSourceKey = IntPtr.Zero;
                    }
                    if (IntPtr.Zero != pTargetKey)
                    {
                        RegCloseKey(pTargetKey);
                        pTargetKey = IntPtr.Zero;
                    }
                    nKeyIndex++;
                } while (nRetEnum == 0);
            }
        }

        /// <summary>
        /// Delete the sub registry key
        /// </summary>
        /// <param name="hive">Hive</param>
        /// <param name="nameKey">Key name</param>
        /// <param name="nameSubKey">Sub key name</param>
        /// <returns>The result of operation</returns>
        bool DeleteSubKeyTree(RegistryHive hive, string nameKey, string nameSubKey)
        {
            // Only CurrentUser and LocalMachine are handled; any other hive returns false. True
            // means the parent key opened for writing and the delete did not throw. A missing
            // subkey makes the .NET DeleteSubKeyTree throw, which is caught and returns false.
            bool Result = false;

            // Any exception, such as a missing subkey or lack of rights, is logged at Information
            // level instead of being passed to the caller; Setup ignores the result.
            try
            {
                // Switch by hive
                switch (hive)
                {
                    // Current user
                    case RegistryHive.CurrentUser:
                        {
                            // Open registry
                            using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(nameKey, true))
                            {
                                // Check it
                                if (registry != null)
                                {
                                    // Delete sub key
                                    registry.DeleteSubKeyTree(nameSubKey);

                                    // Set result
                                    Result = true;
                                }
                            }
                        }
                        break;

                    // Local machine
                    case RegistryHive.LocalMachine:
                        {
                            // Open registry
                            using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(nameKey, true))
                            {
                                // Check it
                                if (registry != null)
                                {
                                    // Delete sub key
                                    registry.DeleteSubKeyTree(nameSubKey);

                                    // Set result
                                    Result = true;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Log
                CxEventLog.Log(string.Format("AudioSSPHelpe::DeleteSubKeyTree exception = {0}", ex),
                    EventLogEntryType.Information);

                // Clear result
                Result = false;
            }
            // Return result
            return Result;
        }

        /// <summary>
        /// Check the sub registry key exists or not
        /// </summary>
        /// <param name="hive">Hive</param>
        /// <param name="nameKey">Key name</param>
        /// <returns>The result of operation</returns>
        bool SubKeyExists(RegistryHive hive, string nameKey)
        {
            // Only LocalMachine is checked; any other hive returns false. The key is opened for
            // writing, so a key that exists but cannot be opened with write access reports false
            // through the catch.
            bool Result = false;

            try
            {
                // Switch by hive
                switch (hive)
                {
                    // Local machine
                    case RegistryHive.LocalMachine:
                        {
                            // Open registry
                            using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(nameKey, true))
                            {
                                // Check it
                                if (registry != null)
                                {
                                    // Set result
                                    Result = true;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Log
                CxEventLog.Log(string.Format("AudioSSPHelpe::SubKeyExists exception = {0}", ex),
                    EventLogEntryType.Information);

                // Clear result
                Result = false;
            }
            // Return result
            return Result;
        }
    }
}
