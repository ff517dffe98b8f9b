/*
 * Wraps the operating system's network check so that any exception is reported as no network
 * instead of propagating.
 */
using System.Net.NetworkInformation;

namespace PelsaRix.Client.Shared.Helpers
{
    public static class WebService
    {        
        public static bool IsNetworkAvailable()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return false;
            }
        }
       
    }

}
