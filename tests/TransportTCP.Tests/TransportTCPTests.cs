/*
 * xUnit tests for the TCP transport, run against a loopback listener. They cover registration and
 * factory selection, a two-way byte exchange, and the exceptions GetStream throws after Close and
 * after Dispose. They also cover how a failed connect is mapped to an HRESULT, the logger output,
 * the socket-error mapping and the timeout helper.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

namespace Proxy.Mono.Transport.TransportTCP.Tests
{
    public class TransportTCPTests
    {
        [Fact]
        public void RegistersAndCreatesByProtocol()
        {
            TransportTCP.Initialize();

            Assert.IsType<TransportTCP>(TransportManager.Instance.CreateTransport(TransportProtocols.TCP));
            // The TCP factory returns null for SSL, so it filters protocols itself.
            Assert.Null(new TransportTcpFactory().Create(TransportProtocols.SSL));
        }

        [Fact]
        public async Task OpensExchangesAndCloses()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TransportTCP.Initialize();
            var transport = (TransportTCP)TransportManager.Instance.CreateTransport(TransportProtocols.TCP);

            var attributes = await transport.OpenAsync(TransportProtocols.TCP, "localhost", port, ProxyCertError.Reject);
            // The listener queues the connection in its backlog, so OpenAsync can finish before
            // the accept.
            using (var peer = await listener.AcceptTcpClientAsync())
            {
                Assert.Equal(port, attributes.Peer.Address.Port);
                var buffer = new byte[3];
                await transport.GetStream().WriteAsync(new byte[] { 1, 2, 3 }, 0, 3);
                // ReadExactlyAsync waits for all three bytes, since a single read may return
                // fewer.
                await peer.GetStream().ReadExactlyAsync(buffer, 0, 3);
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
                await peer.GetStream().WriteAsync(new byte[] { 4, 5, 6 }, 0, 3);
                await transport.GetStream().ReadExactlyAsync(buffer, 0, 3);
                Assert.Equal(new byte[] { 4, 5, 6 }, buffer);
            }

            listener.Stop();
            transport.Close();
            // After Close, GetStream throws TransportClosedException; after Dispose, it throws
            // ObjectDisposedException.
            Assert.Throws<TransportClosedException>(() => transport.GetStream());
            transport.Dispose();
            Assert.Throws<ObjectDisposedException>(() => transport.GetStream());
        }

        [Fact]
        public async Task ReportsFailedConnect()
        {
            // Starting then stopping the listener yields a port with nothing listening, so the
            // connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var refused = await Assert.ThrowsAsync<PrxNetClientException>(() => new TransportTCP().OpenAsync(TransportProtocols.TCP, "localhost", port, ProxyCertError.Reject));
            // A refusal maps to 0xC004C04D, and the message is that code's text from
            // GetProxyErrorString.
            Assert.Equal(unchecked((int)0xC004C04D), refused.HResult);
            Assert.True(refused.IsTransportException);
            Assert.Equal(HRESULT.GetProxyErrorString(refused.HResult), refused.Message);
            // A port above 65535 is rejected with BadProtocolTargetException.
            await Assert.ThrowsAsync<BadProtocolTargetException>(() => new TransportTCP().OpenAsync(TransportProtocols.TCP, "localhost", 70000, ProxyCertError.Reject));
            // A TCP transport asked to open SSL throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => new TransportTCP().OpenAsync(TransportProtocols.SSL, "localhost", port, ProxyCertError.Reject));
        }

        [Fact]
        public void LogsUnderPrxTransportTCP()
        {
            // Console.Error is swapped for a StringWriter and restored in finally, so later tests
            // write to the real stream.
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                new TransportTCP().Dispose();
            }
            finally
            {
                Console.SetError(error);
            }

            Assert.Contains("PrxTransportTCP", log.ToString());
            Assert.Contains("TransportTCP() Created", log.ToString());
        }

        /// <summary>
        /// Codes are passed as uint because values above int.MaxValue cannot be int literals.
        /// TryAgain shares HostNotFound's code, and an unlisted error such as AccessDenied falls
        /// back to 0x80004005.
        /// </summary>
        [Theory]
        [InlineData(SocketError.AddressAlreadyInUse, 0xC004C04E)]
        [InlineData(SocketError.HostNotFound, 0xC004C050)]
        [InlineData(SocketError.HostUnreachable, 0xC004C001)]
        [InlineData(SocketError.ConnectionRefused, 0xC004C04D)]
        [InlineData(SocketError.TryAgain, 0xC004C050)]
        [InlineData(SocketError.AccessDenied, 0x80004005)]
        public void ConvertsSocketErrorToHRESULT(SocketError socketError, uint hresult)
        {
            Assert.Equal(unchecked((int)hresult), TransportTCP.ConvertSocketErrorToHRESULT(socketError));
        }

        [Fact]
        public async Task TimeoutAfterThrowsOrRethrows()
        {
            // A TaskCompletionSource task never completes, so the 50 ms delay wins.
            await Assert.ThrowsAsync<TimeoutException>(() => new TaskCompletionSource<bool>().Task.TimeoutAfter(TimeSpan.FromMilliseconds(50)));
            // An already faulted task wins WhenAny, so its SocketException is rethrown instead of
            // a timeout.
            await Assert.ThrowsAsync<SocketException>(() => Task.FromException(new SocketException()).TimeoutAfter(TimeSpan.FromSeconds(5)));
        }
    }
}
