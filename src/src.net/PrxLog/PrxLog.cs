/*
 * Minimal logging to standard error. Logger holds a fixed name, and InstanceLogger tags each
 * message with the owning object's type name and hash code before passing it to a Logger with a
 * level.
 */
using System;

namespace Proxy.Mono.Utility.PrxLog
{
    public enum PrxLogTransport
    {
        Normal,
    }

    public class Logger
    {
        private readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        public void Write(string level, PrxLogTransport transport, string message)
        {
            // Each line has the form "name level transport: message".
            Console.Error.WriteLine("{0} {1} {2}: {3}", name, level, transport, message);
        }
    }

    public class InstanceLogger
    {
        private readonly Logger logger;
        private readonly string instanceName;

        public InstanceLogger(Logger logger, object instance)
        {
            this.logger = logger;
            // The tag looks like "TransportTCP#" plus the hash code, and two live instances can
            // still share a hash code.
            instanceName = instance.GetType().Name + "#" + instance.GetHashCode();
        }

        public void WriteInfo(PrxLogTransport transport, string format, params object[] args)
        {
            // string.Format throws FormatException when format names an argument that args does
            // not supply.
            logger.Write("Info", transport, instanceName + " " + string.Format(format, args));
        }

        public void WriteError(PrxLogTransport transport, string format, params object[] args)
        {
            logger.Write("Error", transport, instanceName + " " + string.Format(format, args));
        }
    }
}
