using System.Diagnostics;

namespace CxAudioSvc.Util
{
    /// <summary>
    /// Writes the service's entries to the Windows event log
    /// </summary>
    static class CxEventLog
    {
        public static void Log(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry("CxAudioSvc", message, type);
        }
    }
}
