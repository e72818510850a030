/*
 * Turns proxy HRESULT codes into readable messages and adds a helper that limits how long a task
 * may be awaited.
 */
using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Utility.PrxCom
{
    public static class HRESULT
    {
        public static string GetProxyErrorString(int hresult)
        {
            // Casting to uint lets the cases be written as hex literals above int.MaxValue;
            // unchecked stops negative codes from throwing in a checked context.
            switch (unchecked((uint)hresult))
            {
                case 0xC004C04E:
                    return "The address is already in use.";
                case 0xC004C050:
                    return "The host name could not be resolved.";
                case 0xC004C001:
                    return "The network is unreachable.";
                case 0xC004C04D:
                    return "The target is not listening.";
                default:
                    // Unknown codes fall back to hex text, so 0x80004005 gives "Error
                    // 0x80004005.".
                    return string.Format("Error 0x{0:X8}.", hresult);
            }
        }
    }

    public static class TaskExtensions
    {
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            // If the delay finishes first, TimeoutException is thrown while the original task
            // keeps running unobserved.
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
            {
                throw new TimeoutException();
            }

            // Awaiting the finished task returns normally or rethrows its own exception.
            await task;
        }
    }
}
