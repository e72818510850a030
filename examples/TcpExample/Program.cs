/*
 * A console client that connects over TCP to the host and port given on the command line. It then
 * sends each line typed on standard input to the peer and prints the one-line reply. It registers
 * the TCP transport before asking the shared manager for one, reports client errors with their
 * HRESULT, and disposes the transport in a finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportTCP.Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exit codes are 2 for missing arguments, 1 for a client error and 0 once standard
            // input ends.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TcpExample HOST PORT");
                return 2;
            }

            // Runs before CreateTransport so the manager has a TCP factory; without one
            // CreateTransport returns null.
            TransportTCP.Initialize();
            var transport = TransportManager.Instance.CreateTransport(TransportProtocols.TCP);
            try
            {
                // int.Parse throws FormatException for a non-numeric port, and the
                // PrxNetClientException handler below does not catch it.
                var attributes = await transport.OpenAsync(TransportProtocols.TCP, args[0], int.Parse(args[1]), ProxyCertError.Reject);
                Console.WriteLine("Connected to " + attributes.Peer.Address);

                var reader = new StreamReader(transport.GetStream());
                // Reader and writer share the one stream; AutoFlush sends each line before the
                // reply is awaited.
                var writer = new StreamWriter(transport.GetStream()) { AutoFlush = true };
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    writer.WriteLine(line);
                    Console.WriteLine(reader.ReadLine());
                }

                transport.Close();
                return 0;
            }
            catch (PrxNetClientException e)
            {
                // X8 prints the HRESULT as eight hex digits, so 0xC004C04D shows as "Error
                // 0xC004C04D".
                Console.WriteLine("Error 0x{0:X8}: {1}", e.HResult, e.Message);
                return 1;
            }
            finally
            {
                ((IDisposable)transport).Dispose();
            }
        }
    }
}
