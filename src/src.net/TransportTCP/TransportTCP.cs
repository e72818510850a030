/*
 * Provides a TCP implementation of ITransport that a factory hands out once Initialize has
 * registered it with TransportManager. A TransportTCP owns one dual-mode TcpClient for its whole
 * life: OpenAsync resolves the host and connects it, GetStream exposes its network stream, and
 * Close shuts it down for good. A lock-guarded closing flag is shared by these three methods, so
 * after Close every later call to them throws TransportClosedException and a fresh instance is
 * needed to connect again. Socket failures during connect are turned into a PrxNetClientException
 * carrying one of the class's HRESULT codes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Security;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace Proxy.Mono.Transport.TransportTCP
{
    public class TransportTcpFactory : ITransportFactory
    {
        /// <summary>
        /// Returns null for any protocol but TCP, so callers must check the result.
        /// </summary>
        public ITransport Create(TransportProtocols protocol)
        {
            if (protocol == TransportProtocols.TCP)
            {
                return new TransportTCP();
            }

            return null;
        }
    }

    public class TransportTCP : ITransport, IDisposable
    {
        /// <summary>
        /// Error codes handed out by ConvertSocketErrorToHRESULT; E_FAIL is the fallback for any
        /// socket error without a specific mapping.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_ADDRESSINUSE = unchecked((int)0xC004C04E);
        private const int E_NAMERESOLUTIONFAILED = unchecked((int)0xC004C050);
        private const int E_NETWORKUNREACHABLE = unchecked((int)0xC004C001);
        private const int E_TARGETNOTLISTENING = unchecked((int)0xC004C04D);

        /// <summary>
        /// Must run before TransportManager can create TCP transports, since it registers the
        /// factory under TransportProtocols.TCP.
        /// </summary>
        public static void Initialize()
        {
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.TCP, new TransportTcpFactory());
        }

        private bool flushAfterEveryWrite;
        private TcpClient tcpClient;
        /// <summary>
        /// Set once by Close and never cleared; read and written only under thisLock.
        /// </summary>
        private bool closing;

        // Protects access to the TcpClient
        private object thisLock = new object();

        /// <summary>
        /// The socket is IPv6 with DualMode on, so this one client can connect to either the IPv4
        /// or the IPv6 addresses that DNS returns. The first use of Log here creates the instance
        /// logger.
        /// </summary>
        public TransportTCP()
        {
            Log.WriteInfo(PrxLogTransport.Normal, "TransportTCP() Created");

            // Create a dual mode socket
            tcpClient = new TcpClient(AddressFamily.InterNetworkV6)
            {
                Client =
                {
                    DualMode = true,
                },
            };
        }

        // Code that implements the disposable pattern. The client should call
        // Dispose to free up resources in a timely fashion.
        public void Dispose()
        {
            // Guards against disposing the TcpClient twice; it does not set closing, but
            // OpenAsync, Close and GetStream each check IsDisposed before anything else.
            if (!IsDisposed)
            {
                tcpClient.Dispose();
                IsDisposed = true;
            }
        }

        public bool IsDisposed { get; private set; }

        public async Task<TransportConnectionAttributes> OpenAsync(
            TransportProtocols protocol,
            string address,
            int port,
            ProxyCertError action,
            IProgress<NetSessionMgrDef.ProgressState> progress = null,
            CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("TransportTCP");
            }

            // The client reference is read under the lock together with the closing check, and the
            // slow DNS and connect work then runs outside the lock.
            TcpClient tcpClientCopy = null;
            lock (thisLock)
            {
                if (closing)
                {
                    // Connections have been closed so start a new connection
                    // This code will be hit if a hang-up occurs during the peer connection phase.
                    throw new TransportClosedException();
                }

                tcpClientCopy = tcpClient;
            }

            Log.WriteInfo(PrxLogTransport.Normal, "Open(Protocol: {0}, Address: {1}, Port: {2})", protocol, address, port);

            // Thrown before the try block, so this ArgumentException reaches the caller as is
            // rather than becoming a BadProtocolTargetException.
            if (protocol != TransportProtocols.TCP)
            {
                throw new ArgumentException(string.Format("Wrong protocol: expecting TCP got {0}.", protocol));
            }

            try
            {
                // Eventually conclude trying to connect.
                var ipaddress = await Dns.GetHostAddressesAsync(address);
                // ConnectAsync is given every resolved address and tries them in turn, and the
                // whole wait is bounded with TimeoutAfter at 15000 ms.
                await tcpClientCopy.ConnectAsync(ipaddress, port).TimeoutAfter(TimeSpan.FromMilliseconds(15000));

                if (!tcpClientCopy.Connected)
                {
                    Log.WriteError(PrxLogTransport.Normal, "OpenAsync Failed to connect.");
                    // Thrown inside the try, so the general catch below logs it and wraps it again
                    // with the same message.
                    throw new PrxNetClientException("Failed to connect.", isTransportException: true);
                }

                var peerConnection = TransportTCP.ExtractPeerData(tcpClientCopy);

                Log.WriteInfo(PrxLogTransport.Normal, "OpenAsync Sucessfully connected to: {0}", peerConnection.Address.ToString());

                return new TransportConnectionAttributes(peerConnection, null);
            }
            catch (ArgumentException e)
            {
                Log.WriteError(PrxLogTransport.Normal, "OpenAsync caught ArgumentException on TcpClient.ConnectAsync: {0}", e.Message);
                // An ArgumentException from resolution or connect, such as an out-of-range port,
                // is reported as a bad target.
                throw new BadProtocolTargetException();
            }
            catch (SocketException e)
            {
                Log.WriteError(PrxLogTransport.Normal, "OpenAsync caught SocketException on TcpClient.ConnectAsync: {0}", e.Message);
                // A mapped code gets the proxy's error string, while for E_FAIL the socket's own
                // message is kept; for example ConnectionRefused becomes E_TARGETNOTLISTENING with
                // its string, but an unlisted error keeps e.Message.
                int hresult = TransportTCP.ConvertSocketErrorToHRESULT(e.SocketErrorCode);

                if (hresult != E_FAIL)
                {
                    throw new PrxNetClientException(HRESULT.GetProxyErrorString(hresult), hresult, true);
                }

                throw new PrxNetClientException(e.Message, hresult, true);
            }
            catch (Exception e)
            {
                Log.WriteError(PrxLogTransport.Normal, "OpenAsync caught Exception on TcpClient.ConnectAsync: {0}", e.Message);
                throw new PrxNetClientException(e.Message, isTransportException: true);
            }
        }

        /// <summary>
        /// Ends the transport for good: closing is set under the lock, so a second call throws
        /// TransportClosedException instead of closing again.
        /// </summary>
        public void Close(bool graceful = false)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("TransportTCP");
            }

            TcpClient tcpClientCopy = null;
            lock (thisLock)
            {
                if (closing)
                {
                    // Connection alreday closed, create a new one
                    throw new TransportClosedException();
                }

                closing = true;
                tcpClientCopy = tcpClient;
            }

            // Close the connection this stuff probably does not need to be done in the lock.
            // In fact we would prefer if Close did not block, but there is no non-blocking
            // PrxNetClient.
            try
            {
                if (tcpClientCopy != null)
                {
                    // Connected is checked first because TcpClient.GetStream throws on an
                    // unconnected client; the stream is closed before the client itself.
                    if (tcpClientCopy.Connected && tcpClientCopy.GetStream() != null)
                    {
                        tcpClientCopy.GetStream().Close();
                    }

                    tcpClientCopy.Close();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(PrxLogTransport.Normal, "Close caught Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the network stream of the client that OpenAsync connected; the closing check and
        /// the read of tcpClient share the lock with Close.
        /// </summary>
        public Stream GetStream()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("TransportTCP");
            }

            lock (thisLock)
            {
                if (closing)
                {
                    // Connection alreday closed, create a new one
                    throw new TransportClosedException();
                }

                return tcpClient.GetStream();
            }
        }

        // Properties and functions

        public TransportProtocols TransportProtocol
        {
            get { return TransportProtocols.TCP; }
        }

        public bool AllowUntrustedCertificate
        {
            set
            {
            }
        }

        public bool NeedFlush
        {
            get { return false; }
        }

        public bool FlushAfterEveryWrite
        {
            set { flushAfterEveryWrite = value; }
        }

        public bool TrustedSSLCertificate { get; set; }

        public string SecurityLevelString
        {
            get { return null; }
        }

        /// <summary>
        /// Groups socket errors into the class's HRESULT codes: connectivity failures and TimedOut
        /// all become E_NETWORKUNREACHABLE, the DNS errors HostNotFound, TryAgain and NoData become
        /// E_NAMERESOLUTIONFAILED, and anything not listed falls to E_FAIL.
        /// </summary>
        public static int ConvertSocketErrorToHRESULT(SocketError socketError)
        {
            switch (socketError)
            {
                case SocketError.AddressAlreadyInUse:
                    return E_ADDRESSINUSE;
                case SocketError.HostNotFound:
                    return E_NAMERESOLUTIONFAILED;

                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.TimedOut:
                case SocketError.HostDown:
                case SocketError.HostUnreachable:
                case SocketError.SystemNotReady:
                    return E_NETWORKUNREACHABLE;

                case SocketError.ConnectionRefused:
                    return E_TARGETNOTLISTENING;

                case SocketError.TryAgain:
                case SocketError.NoData:
                    return E_NAMERESOLUTIONFAILED;

                default:
                    return E_FAIL;
            }
        }

        /// <summary>
        /// Builds the peer description from the socket's remote endpoint; if that is not an
        /// IPEndPoint, null included, the peer is reported with the name unknown and port 0.
        /// </summary>
        public static PeerConnection ExtractPeerData(TcpClient client)
        {
            string address = "unknown";
            int port = 0;
            if (client.Client.RemoteEndPoint is IPEndPoint ip)
            {
                port = ip.Port;
                address = ip.Address.ToString();
            }

            return new PeerConnection
            {
                Protocol = TransportProtocols.TCP,
                Address = new PeerAddress
                {
                    Name = address,
                    Port = port,
                },
            };
        }

        private InstanceLogger instanceLogger;

        /// <summary>
        /// Created lazily on first use, wrapping the shared Debug.Log together with this instance
        /// so that its entries can be attributed to it.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }

                return instanceLogger;
            }
        }
    }
}
