using System.Diagnostics;

namespace CxAudioSvc.Util
{
    static class CxProcess
    {
        /// <summary>
        /// An interactive user is logged on when the user's shell, explorer.exe, runs
        /// </summary>
        public static bool IsUserLoggedOn()
        {
            return Process.GetProcessesByName("explorer").Length > 0;
        }
    }
}
