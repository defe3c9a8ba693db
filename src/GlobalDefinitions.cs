namespace CxAudioSvc.Util
{
    /// <summary>
    /// Registry keys shared by the service's helpers, all under HKEY_LOCAL_MACHINE
    /// </summary>
    static class GlobalDefinitions
    {
        // The service's own key: KeepSSP and PreInstall
        public const string CxAudioSvcKey = @"SYSTEM\CurrentControlSet\Services\CxAudioSvc";

        // Where the driver's settings UI writes SspStatus
        public const string AppSyncKey = @"SOFTWARE\Callario\CxAudioSvc";
    }
}
