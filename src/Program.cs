using CxAudioSvc.Util;
using System.ServiceProcess;
using System.Threading;

namespace CxAudioSvc
{
    /// <summary>
    /// The CxAudioSvc Windows service: keeps the capture endpoints' SSP settings through AudioSSPHelper
    /// </summary>
    class CxAudioService : ServiceBase
    {
        private AudioSSPHelper _audioSSPHelper = null;

        public CxAudioService()
        {
            ServiceName = "CxAudioSvc";
        }

        protected override void OnStart(string[] args)
        {
            // AudioSSPHelper may sleep 15 seconds while it sets up, longer than a start should block
            new Thread(() => _audioSSPHelper = new AudioSSPHelper()).Start();
        }

        static void Main()
        {
            Run(new CxAudioService());
        }
    }
}
