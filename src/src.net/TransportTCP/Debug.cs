/*
 * Holds the shared logger, tagged PrxTransportTCP, that the TCP transport writes through.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    static class Debug
    {
        public static Logger Log = new Logger("PrxTransportTCP");
    }
}
