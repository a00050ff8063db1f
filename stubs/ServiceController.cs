// Stand-in for the DsServiceController library, which asks Windows' service manager about the
// audio service. There is no service manager here: the audio service counts as stopped while
// the environment variable AUDIO_SERVICE is "Stopped".
using System;

namespace DsServiceController
{
    public enum ServiceType
    {
        AudioOnly
    }

    public class ServiceController
    {
        public bool IsStopped(ServiceType serviceType)
        {
            return Environment.GetEnvironmentVariable("AUDIO_SERVICE") == "Stopped";
        }
    }
}
