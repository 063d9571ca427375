using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Diagnostics;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Network.Client
{
    /// <summary>
    /// MIBEVIA network service manager.
    /// </summary>
    internal class ClientServiceManager : ISchemeService, IDisposable
    {
        #region  attributes

        /// <summary> Map of service address to stub. </summary>
        private readonly Dictionary<NetworkAddress, ClientServiceProxy> _proxymap;

        #endregion //attributes

        #region  properties

        /// <summary> The hosting node. </summary>
        public VxClientNode Node { get; }

        /// <summary> Gets an enumerator for the proxy objects that provide minter services. </summary>
        public IEnumerable<ClientServiceProxy> Minters => GetProxies(p => p.IsMinter && p.IsConnected);

        /// <summary> Gets an enumerator for the proxy objects that participate on the balance-consensus. </summary>
        public IEnumerable<ClientServiceProxy> Validators => GetProxies(p => p.IsValidator && p.IsConnected);

        /// <inheritdoc />
        public IConsensusSystem Consensus => throw new NotSupportedException();

        /// <inheritdoc />
        public ISchemeManifest Manifest => throw new NotSupportedException();

        /// <inheritdoc />
        public ISchemeManager Scheme => Node.Scheme;

        /// <summary> Random. </summary>
        private Random R { get; }

        #endregion //properties

        #region  construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientServiceManager"/> class.
        /// </summary>
        /// <param name="node"> The node providing the local service layer.</param>
        public ClientServiceManager(VxClientNode node)
        {
            // One shared Random instance, so repeated selections do not reuse the same seed.
            R = new Random();
            Node = node ?? throw new ArgumentNullException(nameof(node));
            _proxymap = new Dictionary<NetworkAddress, ClientServiceProxy>();
        }

        #endregion //construction

        #region  boilerplate

        /// <summary> Diagnostic trace adapter. </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxClientServiceTraceFlag));

        /// <inheritdoc />
        public override string ToString() { return GetType().Name; }

        /// <summary> Diagnostic trace adapter. </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            // Routes to the severity overload at debug level.
            if (condition) { Trace(true, LogSeverity.debug, message, data); }
        }

        /// <summary> Diagnostic trace adapter. </summary>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) { Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).WithData(Log.GetStackTrace()).Submit(); } 
        }

        /// <summary>
        /// Creates a diagnostics dump string.
        /// </summary>
        /// <returns> A string.</returns>
        public string ToDebugString()
        {
            var sb = new StringBuilder();

            lock (_proxymap)
            {
                // Validators are listed last: score 2 for validators, 1 for minters, 0 for any
                // other kind.
                var orderedproxies = _proxymap.Values.OrderBy(p => GetProxyOrderingScore(p));
                foreach (var proxy in orderedproxies)
                {
                    sb.AppendFormat("D5061-23: {0,6} {1} {2,-16} {3,-16} {4} {5}", "[" + proxy.ID.ToString() + "]", proxy.ServiceAddress, proxy.DebugState, proxy.Kind, proxy.Credential?.KeyIdentifier?.To20String(), proxy.Credential?.DisplayName);
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary> Score for display order. </summary>
        private int GetProxyOrderingScore(ClientServiceProxy p)
        {
            switch (p.Kind)
            {
                case ServiceKind.validator: return 2;
                case ServiceKind.minter: return 1;
                default: return 0;
            }
        }

        #endregion //boilerplate

        #region behavior

        /// <inheritdoc />
        public void Dispose()
        {
            using (var ds = new DisposalContext(true))
            {
                lock (_proxymap)
                {
                    // Proxies are handed to the disposal context under the lock and the map is
                    // cleared. They are disposed when the using block ends, after the lock is
                    // released.
                    ds.AddDisposal(_proxymap.Values);
                    _proxymap.Clear();
                }
            }
        }

        /// <summary>
        /// Registers information about service endpoints.
        /// </summary>
        /// <param name="endpoints"> The discovered service-endpoints.</param>
        public void RegisterEndpoints(IEnumerable<ServiceEndpointDescriptor> endpoints)
        {
            foreach (var ep in endpoints)
            {
                // The endpoint is bound on the node adapter before its proxy is created, because
                // creating a proxy starts connecting to that address.
                this.Node.Adapter.Bind(ep, BindAction.Bind);
                // Duplicate endpoints reuse the existing proxy and do not start a second
                // connection.
                GetProxy(ep.ServiceAddress);
            }
        }

        /// <summary>
        /// Selects a service.
        /// </summary>
        /// <returns> An <see cref="IMinterService"/>.</returns>
        public Task<IMinterService> SelectMinter()
        {
            // Both minters and validators are picked uniformly at random among connected proxies;
            // an empty set throws instead of waiting.
            var minters = Minters.Where(m => m.IsConnected).ToArray();
            if (!minters.Any()) { throw new ApplicationException("E5073-22: VX minter service unavailable."); }

            var random = R.Next(0, minters.Length);
            var mp = minters[random]; 
            Trace(Verbose, "M5078-03: using minter " + mp.Credential.KeyIdentifier.To20String() + " ...");
            return Task.FromResult((IMinterService)new MinterProxy(this, mp.ServiceAddress));
        }

        /// <summary>
        /// Selects a validator.
        /// </summary>
        /// <returns> An <see cref="IValidatorService"/>.</returns>
        public Task<IValidatorService[]> SelectValidators()
        {
            var validators = Validators.Where(s => s.IsConnected).ToArray();
            if (!validators.Any()) { throw new ApplicationException("E5073-22: VX validator service unavailable."); }

            var random = R.Next(0, validators.Length);
            var p = validators[random];
            var result = new ValidatorProxy(this, p.ServiceAddress);
            // Only one validator is returned, wrapped in an array.
            return Task.FromResult(new IValidatorService[] { result });
        }

        /// <summary>
        /// Lookup credential by key-identifier.
        /// </summary>
        /// <param name="argument"> The key identifier.</param>
        /// <returns>A Task containing an ICredential.</returns>
        public async Task<ICredential> CredentialLookup(CredentialData argument)
        {
            var kid = SecurityConverter.GetKeyIdentifier(argument);
            return await this.Scheme.LookupCredential(kid);
        }

        /// <summary>
        /// Wait ready for active services.
        /// </summary>
        /// <returns> A <see cref="ClientBindingStatus"/>.</returns>
        public async Task<ClientBindingStatus> WaitReady(bool reconnect = false)
        {
            Trace(Verbose, "M5068-09: waiting for scheme services ...");
            ClientBindingStatus status = new ClientBindingStatus();

            // concurrently connect endpoints
            await Task.WhenAll(GetProxies(p => reconnect || p.IsConnecting).ToArray().Select(p => p.Connect(reconnect)));

            // gather binding status
            status = GetBindingStatus();

            Trace(Verbose, status.IsAvailable ? LogSeverity.success : LogSeverity.alert, "M5061-24: client " + this.Node.Address?.ToString() + " scheme services " + (status.IsAvailable ? "available" : "not available"), ToDebugString(), ObjectDebugFormatter.ToDebugString(status));
            return status;
        }

        /// <summary> Gets available enpoint proxies. </summary>
        private IEnumerable<ClientServiceProxy> GetProxies(Func<ClientServiceProxy, bool> filter)
        {
            ClientServiceProxy[] proxies;
            // A snapshot is taken under the lock, so callers can iterate while the map changes.
            lock (_proxymap) { proxies = _proxymap.Values.Where(filter).ToArray(); }
            return proxies;
        }

        /// <summary>
        /// Gets a service proxy.
        /// </summary>
        /// <param name="serviceaddress"> The service endpoint.</param>
        /// <returns> A ServiceProxy.</returns>
        private ClientServiceProxy GetProxy(NetworkAddress serviceaddress)
        {
            var firsttime = false;
            ClientServiceProxy proxy;
            lock (_proxymap)
            {
                if (!_proxymap.TryGetValue(serviceaddress, out proxy))
                {
                    proxy = new ClientServiceProxy(Node, serviceaddress);
                    _proxymap.Add(serviceaddress, proxy);
                    firsttime = true;
                }
            }

            // Connect is started outside the lock, and its task is not awaited; WaitReady awaits
            // proxies that are still connecting.
            if (firsttime) { proxy.Connect(); } // begin connection attempts
            return proxy;
        }

        private ClientBindingStatus GetBindingStatus()
        {
            var result = new ClientBindingStatus { Errors = new List<Exception>() };

            lock (_proxymap)
            {
                foreach (var sp in _proxymap.Values)
                {
                    // A proxy with an error only counts as unavailable. Its kind is ignored even
                    // if it was a minter or validator.
                    if (sp.Error != null) { result.UnavailableServices++; }
                    else
                    {
                        // Kind is tested as flags, so a single proxy can count as both a validator
                        // and a minter.
                        if (0 != (sp.Kind & ServiceKind.validator)) { result.NumberOfValidators++; }
                        if (0 != (sp.Kind & ServiceKind.minter)) { result.NumberOfMinters++; }
                    }
                }
            }

            // The client is only available when at least one minter and at least one validator are
            // free of errors.
            result.IsAvailable = 0 < result.NumberOfMinters && 0 < result.NumberOfValidators;
            return result;
        }

        #endregion //behavior
    } // class
} // namespace
