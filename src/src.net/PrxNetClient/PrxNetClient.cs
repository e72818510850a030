/*
 * Client-side transport contracts and a registry. TransportManager maps each protocol to a
 * factory, and callers get a new ITransport from its shared Instance. They open it with OpenAsync,
 * use GetStream, then Close it. A successful open yields TransportConnectionAttributes describing
 * the peer and any certificate. Failures surface as PrxNetClientException carrying an HRESULT,
 * with subclasses for a closed transport and an invalid target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public enum TransportProtocols
    {
        TCP,
        SSL,
    }

    public enum ProxyCertError
    {
        Reject,
    }

    public static class NetSessionMgrDef
    {
        public enum ProgressState
        {
            Connecting,
        }
    }

    public interface ITransport
    {
        /// <summary>
        /// The progress reporter and cancellation token are optional and default to null and none.
        /// </summary>
        Task<TransportConnectionAttributes> OpenAsync(
            TransportProtocols protocol,
            string address,
            int port,
            ProxyCertError action,
            IProgress<NetSessionMgrDef.ProgressState> progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// graceful defaults to false when omitted.
        /// </summary>
        void Close(bool graceful = false);

        Stream GetStream();

        TransportProtocols TransportProtocol { get; }

        bool AllowUntrustedCertificate { set; }

        bool NeedFlush { get; }

        bool FlushAfterEveryWrite { set; }

        bool TrustedSSLCertificate { get; set; }

        string SecurityLevelString { get; }
    }

    public interface ITransportFactory
    {
        ITransport Create(TransportProtocols protocol);
    }

    public class TransportManager
    {
        /// <summary>
        /// Holds one factory per protocol.
        /// </summary>
        private readonly Dictionary<TransportProtocols, ITransportFactory> factories = new Dictionary<TransportProtocols, ITransportFactory>();

        /// <summary>
        /// A single shared registry, so factories registered by any caller are visible to every
        /// other caller.
        /// </summary>
        public static TransportManager Instance { get; } = new TransportManager();

        public void RegisterTransportFactory(TransportProtocols protocol, ITransportFactory factory)
        {
            // The indexer replaces an earlier factory for the same protocol instead of throwing as
            // Add would.
            factories[protocol] = factory;
        }

        public ITransport CreateTransport(TransportProtocols protocol)
        {
            // Returns null when no factory is registered, and a factory may itself return null for
            // a protocol it does not handle.
            return factories.TryGetValue(protocol, out var factory) ? factory.Create(protocol) : null;
        }
    }

    public class PeerAddress
    {
        public string Name { get; set; }

        public int Port { get; set; }

        public override string ToString()
        {
            // Name "localhost" and Port 80 give "localhost:80"; a null Name gives ":80".
            return Name + ":" + Port;
        }
    }

    public class PeerConnection
    {
        public TransportProtocols Protocol { get; set; }

        public PeerAddress Address { get; set; }
    }

    public class TransportConnectionAttributes
    {
        public TransportConnectionAttributes(PeerConnection peer, X509Certificate certificate)
        {
            Peer = peer;
            Certificate = certificate;
        }

        public PeerConnection Peer { get; }

        public X509Certificate Certificate { get; }
    }

    public class PrxNetClientException : Exception
    {
        /// <summary>
        /// The default code is reinterpreted as a negative int through unchecked and stored in
        /// Exception.HResult.
        /// </summary>
        public PrxNetClientException(string message, int hresult = unchecked((int)0x80004005), bool isTransportException = false)
            : base(message)
        {
            HResult = hresult;
            IsTransportException = isTransportException;
        }

        /// <summary>
        /// Both subclasses below set this to true.
        /// </summary>
        public bool IsTransportException { get; }
    }

    public class TransportClosedException : PrxNetClientException
    {
        public TransportClosedException()
            : base("The transport is closed.", isTransportException: true)
        {
        }
    }

    public class BadProtocolTargetException : PrxNetClientException
    {
        public BadProtocolTargetException()
            : base("The protocol target is not valid.", isTransportException: true)
        {
        }
    }
}
