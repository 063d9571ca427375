/*
 * Loads a scheme's manifest over HTTP from the scheme URI, then loads each service directory the
 * manifest lists, collecting service credentials and network endpoints. Callers do not touch that
 * state directly: GetManifest, LookupCredential and GetEndpoints queue events, and the handlers
 * answer them according to the object's state. The first such request moves the object from
 * Initial to SchemeReading. Requests arriving during loading are parked in _readywaiters; they are
 * replayed on Ready, or completed with the error on Failed or Final. LoadManifest runs detached
 * and reports back only by queueing credential, endpoint, ManifestLoaded or Error events, so all
 * state changes happen in event handlers. Registration either posts an XML request to the scheme
 * host or writes it to a local file.
 */
using Common;
using Common.Stateful;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Common.StringExtensions;
using static MIBEVIA.Diagnostics.VxSchemeManagerVerboseTraceFlag;
using static MIBEVIA.Diagnostics.VxSchemeManagerEventsTraceFlag;
using MIBEVIA.Exceptions;
using MIBEVIA.Data;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Security;
using System.Reflection.Metadata;
using MIBEVIA.Converters;
using Common.Collections;
using System.Xml.Serialization;

namespace MIBEVIA.Schemes
{
    /// <summary>
    /// This endpoint object takes the place of the legacy domain name lookup etc. in the network.
    /// The scheme may not exist on the same server (within the same host domain) as the network server.
    /// </summary>
    public class SchemeManager: StatefulObject, ISchemeManager
    {
        /// <summary>
        /// XML namespace of manifests, service directories and registration documents;
        /// SchemeManifestDocument and ServiceRegistrationHelper use it too.
        /// </summary>
        public const string NamespaceURI = "urn:mibevia.net:scheme";

        /// <summary>
        /// Events that arrived while the manifest was loading; they stay here until a later state
        /// change requeues them or fails them.
        /// </summary>
        readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        /// <summary>
        /// Keyed by credential key identifier. byte[] keys compare by reference by default, so
        /// without the ByteArrayComparer set in the constructor a lookup with a freshly built key
        /// id would always miss.
        /// </summary>
        readonly Dictionary<byte[], ICredential> _servicecredentials;
        /// <summary>
        /// Collects endpoints from every loaded directory, including reloads; nothing here ever
        /// removes an entry.
        /// </summary>
        readonly OrderedSet<string> _networkendpoints;
        /// <summary>
        /// Null until the first ManifestLoadedEvent arrives in SchemeReading; replaced on each
        /// successful reload.
        /// </summary>
        ISchemeManifest _manifest;

        /// <summary>
        /// Returns a copy taken under the lock, so callers may enumerate it while directories are
        /// still being loaded.
        /// </summary>
        public IEnumerable<ICredential> Credentials => GetCredentials();
        public int ID { get; }
        public string SchemeURI { get; }

        /// <summary>
        /// Only validates and registers handlers; no network access happens until the first request
        /// that needs the manifest.
        /// </summary>
        public SchemeManager(string schemeuri)
        {
            ID = ObjectNumberFactory.GetNextID();
            SchemeURI = ValidateURI(schemeuri);
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            _servicecredentials = new Dictionary<byte[], ICredential>(new ByteArrayComparer());
            _networkendpoints = new OrderedSet<string>();
            AddHandler<ManifestLoadedEvent>(ProcessManifestLoaded);
            AddHandler<LookupCredentialEvent>(ProcessLookupCredential);
            AddHandler<ServiceCredentialEvent>(ProcessServiceCredential);
            AddHandler<SetNetworkEndpointsEvent>(ProcessSetNetworkEndpoints);
            // Both query events share ProcessGet's state handling and differ only in the reader
            // run once Ready.
            AddHandler<GetNetworkEndpointsEvent>(e => ProcessGet(e, ReadEndpoints));
            AddHandler<GetManifestEvent>(e => ProcessGet(e, ReadManifest));
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(MIBEVIA.Diagnostics.VxSchemeManagerVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(MIBEVIA.Diagnostics.VxSchemeManagerEventsTraceFlag));
        protected bool ShowRegistration => Verbose;

        //................................................................ Helpers

        public override string ToString() => GetType().Name + "(" + ID + ")";
        /// <summary>
        /// Null input throws ArgumentNullException; a relative or malformed URI throws
        /// ArgumentException.
        /// </summary>
        private string ValidateURI(string schemeuri)
        {
            if (schemeuri == null) throw new ArgumentNullException(nameof(schemeuri));
            if (!Uri.TryCreate(schemeuri, UriKind.Absolute, out Uri uri)) throw new ArgumentException("E5097-03: scheme URI was not accepted.");
            return uri.ToString();
        }
        /// <summary>
        /// Each request gets a new handler, which the caller must dispose.
        /// </summary>
        private HttpClientHandler CreateClientHandler() => new HttpClientHandler();

        //................................................Lifecycle Management

        protected override void OnEnterState(StateBase snew)
        {
            // Base handling runs first. The state just entered then decides the action:
            // SchemeReading starts a fetch, and Ready, Failed and Final settle the parked waiters.
            base.OnEnterState(snew);
            if (State is SchemeReading)
            {
                // LoadManifest returns at its first await and posts its outcome later as an event;
                // entering SchemeReading again reruns it.
                this.LoadManifest();
                return;
            }
            if (State is Ready)
            {
                // Parked events are queued again instead of being answered here. They pass through
                // their handlers a second time and find the Ready state.
                _readywaiters.Requeue(e => this.QueueEvent(e));
                return;
            }
            if (State is Failed failed)
            {
                // Every waiter parked so far receives the load error. Later requests in Failed
                // fall through to the E5063-07 exception in their handlers.
                _readywaiters.Complete(failed.Error, null);
                return;
            }
            if (State is Final)
            {
                _readywaiters.Complete(new ObjectDisposedException("SchemeManager"), null);
            }
        }
        /// <summary>
        /// Marker states: SchemeReading while documents are fetched, Ready once the manifest is
        /// held, and Failed carrying the load error.
        /// </summary>
        private class SchemeReading : StateBase { }
        private class Ready : StateBase { }
        private class Failed : StateBase { public Exception Error { get; } public Failed(Exception error) { Error = error; } }

        //................................................Process Events

        private void ProcessGet<E>(E e, Action<E> handler) where E: WaitableEvent
        {
            // pending records whether the event was parked; only events that were not parked are
            // completed at the end, with null or the caught error.
            bool pending = false;
            Exception error = null;
            try
            {
                // Initial moves to SchemeReading, which starts LoadManifest through OnEnterState.
                // The next check then parks this event.
                if (State is Initial) SetState(new SchemeReading()); // lazy load.
                if (State is SchemeReading) pending = _readywaiters.Enqueue(e);
                else if (State is Ready) handler(e); // serve with caching.
                else throw new InvalidOperationException("E5063-07: scheme unavailable in state [" + State + "].");
            }
            catch (Exception x)
            {
                error = x;
            }
            if (!pending) e.Complete(error);
        }
        private class GetManifestEvent : WaitableEventTaskBase<ISchemeManifest> { public GetManifestEvent() { } }
        public Task<ISchemeManifest> GetManifest() => QueueEvent(new GetManifestEvent()).Task;

        /// <summary>
        /// Allows one reload per request. For example, an unknown key id while Ready sets IsRetry
        /// and restarts loading. If the key is still missing once the event is replayed after
        /// Ready, E5063-23 is thrown.
        /// </summary>
        private void ProcessLookupCredential(LookupCredentialEvent e)
        {
            bool pending = false;
            Exception error = null;
            try
            {
                if (State is Initial) SetState(new SchemeReading());
                if (State is SchemeReading)
                {
                    pending = _readywaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    if (TryLookupCredential(e.Parameters, out ICredential cred))
                    {
                        Trace(Verbose, "M5064-15: lookup found key " + DigestFormatter.To20String(e.Parameters) + " ==> " + cred.DisplayName);
                        e.Result = cred;
                    }
                    else if (!e.IsRetry) // load new certs that may have arrived since the initial load.
                    {
                        e.IsRetry = true;
                        // The reload keeps existing credentials and endpoints, because neither
                        // collection is cleared; newly fetched entries are added or overwrite.
                        SetState(new SchemeReading());
                        pending = _readywaiters.Enqueue(e);
                    }
                    else
                    {
                        throw new ApplicationException("E5063-23: key-identifier " + DigestFormatter.To20String(e.Parameters) + " does not correspond to a registered certificate.");
                    }
                }
                else throw new InvalidOperationException("E5063-07: credential lookup not possible in state [" + State + "].");
            }
            catch (Exception x)
            {
                error = x;
            }
            if (!pending) e.Complete(error);
        }
        private class LookupCredentialEvent : WaitableEventTaskBase<byte[], ICredential>
        {
            /// <summary>
            /// Set on the first miss so that a replayed event cannot trigger another reload.
            /// </summary>
            public bool IsRetry { get; set; }
            public LookupCredentialEvent(byte[] parameters) : base(parameters) { }
        }
        public Task<ICredential> LookupCredential(byte[] keyid) => QueueEvent(new LookupCredentialEvent(keyid)).Task;

        private void ProcessServiceCredential(ServiceCredentialEvent e)
        {
            // A later credential with the same key identifier replaces the earlier entry.
            ICredential cred = e.Credential;
            var keyid = cred.KeyIdentifier;
            lock (_servicecredentials) _servicecredentials[keyid] = cred;
            Trace(Verbose, "M5063-10: service identity " + cred.DisplayName.Quote() + " (" + DigestFormatter.To20String(keyid) + ") registered.");
        }
        private class ServiceCredentialEvent : EventBase
        {
            public ICredential Credential { get; }
            public ServiceCredentialEvent(ICredential cred) { Credential = cred; }
        }

        private void ProcessSetNetworkEndpoints(SetNetworkEndpointsEvent e)
        {
            // Locked because Credentials and ReadEndpoints-style reads can run alongside directory
            // loading.
            lock (_networkendpoints) _networkendpoints.AddRange(e.URIs);
        }
        private class SetNetworkEndpointsEvent : EventBase
        {
            public IEnumerable<string> URIs { get; }
            public SetNetworkEndpointsEvent(IEnumerable<string> enumerable) { URIs = enumerable; }
        }

        private void ProcessManifestLoaded(ManifestLoadedEvent e)
        {
            // A manifest is accepted only while loading. In any other state the event is reported
            // as unhandled and _manifest is left unchanged.
            if (State is SchemeReading)
            {
                Trace(true, "M5202-06: VX scheme " + SchemeURI.Quote() + " manifest loaded ...", e.Manifest.OuterXml);
                this._manifest = e.Manifest;
                SetState(new Ready());
            }
            else ReportUnhandledEvent(e);
        }
        private class ManifestLoadedEvent : EventBase
        {
            public SchemeManifestDocument Manifest { get; }
            public ManifestLoadedEvent(SchemeManifestDocument manifest) { Manifest = manifest; }
        }

        private void ProcessError(ErrorEvent e)
        {
            // The first error moves the object to Failed, including from Ready; repeated errors
            // while already Failed are only reported.
            if (!(State is Failed)) SetState(new Failed(e.Error));
            else ReportUnhandledEvent(e);
        }
        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) { Error = error; }
        }

        //................................................Send Service Registration

        public async Task<ServiceRegistrationResponse> RegisterService(ICredential credential, ServiceKind kind)
        {
            // Each call sends one POST with a new client. Transport errors, non-success status and
            // unreadable XML are all wrapped in ServiceRegistrationException.
            Uri vxscheme = new Uri(SchemeURI);
            var serviceregistration = new Uri(vxscheme, "ServiceRegistration.ashx");
            HttpClient client = null;
            XmlDocument xmlreq = ServiceRegistrationHelper.CreateServiceRegistrationRequest(credential, kind);
            try
            {
                using (var handler = CreateClientHandler())
                using (client = new HttpClient(handler))
                using (var sendreq = new HttpRequestMessage(HttpMethod.Post, serviceregistration))
                {
                    sendreq.Content = new XmlContent(xmlreq);
                    Trace(ShowRegistration, LogSeverity.network, "M5081-22: service registration request:", xmlreq.OuterXml); 
                    var response = await client.SendAsync(sendreq);
                    // The response body becomes the exception message; the wrapping catch below
                    // adds the endpoint URL.
                    if (!response.IsSuccessStatusCode) throw new ApplicationException(await response.Content.ReadAsStringAsync() ?? "E5081-21: no error indication.");
                    using (var repstream = await response.Content.ReadAsStreamAsync())
                    {
                        // The variable is reused to hold the parsed response document.
                        xmlreq = new XmlDocument(); 
                        xmlreq.Load(repstream);
                        Trace(ShowRegistration, LogSeverity.network, "M5081-22: service registration response:", xmlreq.OuterXml); 
                        // The parser reports bad content through the returned object's Error
                        // instead of throwing, so that case does not reach the catch.
                        return ServiceRegistrationHelper.ParseServiceRegistrationResponse(xmlreq);
                    }
                }
            }
            catch(Exception x)
            {
                throw new ServiceRegistrationException("E5049-19: VX service registration failed at " + serviceregistration.ToString().Quote() + ".", x);
            }
        }
        /// <summary>
        /// Writes the same request document to a file in the current directory, named from the key
        /// identifier, instead of sending it.
        /// </summary>
        public Task RegisterServiceLocal(ICredential credential, ServiceKind kind)
        {
            string filename = "vx-qsr-" + DigestFormatter.To7String(credential.KeyIdentifier) + ".xml";
            var doc = ServiceRegistrationHelper.CreateServiceRegistrationRequest(credential, kind);
            doc.Save(filename);
            Trace(Verbose, "U5063-06: VX service registration request written to " + filename.Quote() + ".");
            // Returns an already completed task, because the write above is synchronous.
            return Task.FromResult(0);
        }

        public async Task<bool> IsBailmentAccount(byte[] accountidentifier)
        {
            // Waits for the manifest, which may trigger the first load.
            var manifest = await GetManifest();
            return manifest.IsBailmentAccount(accountidentifier);
        }

        private class GetNetworkEndpointsEvent : WaitableEventTaskBase<string[]> { public GetNetworkEndpointsEvent() { } }
        public Task<string[]> GetEndpoints() => QueueEvent(new GetNetworkEndpointsEvent()).Task;

        private bool TryLookupCredential(byte[] keyid, out ICredential result)
        {
            // Locked because the dictionary is written from event handlers while lookups can come
            // from other paths.
            lock (_servicecredentials) _servicecredentials.TryGetValue(keyid, out result);
            return result != null;
        }

        //................................................Async

        private async void LoadManifest() // async invocation.
        {
            // Fetches manifest.xml, checks its URI, then loads each listed directory in sequence.
            // Success and failure are both reported only by queueing events for the handlers
            // above.
            try
            {
                SchemeManifestDocument manifest;
                using (var repstream = await GetHostDocument("manifest.xml"))
                {
                    manifest = new SchemeManifestDocument(); manifest.Load(repstream);
                }
                // Exact string comparison with the normalized SchemeURI, so a trailing slash or
                // case difference in the manifest fails the whole load.
                if (manifest.SchemeURI != SchemeURI) throw new ApplicationException("E5063-09: VX scheme URI mismatch.");
                var directories = manifest.GetServiceDirectories();
                foreach (var dir in directories)
                {
                    // A directory that cannot be fetched throws and fails the whole load. One that
                    // fetches but cannot be parsed is only logged by LoadServiceDirectory.
                    using (var dirfile = await GetHostDocument(dir)) LoadServiceDirectory(dirfile);
                }
                // Queued after every directory's credential and endpoint events.
                QueueEvent(new ManifestLoadedEvent(manifest));
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }
        /// <summary>
        /// Parse errors are logged as warnings; credentials already queued from this directory stay
        /// queued.
        /// </summary>
        private void LoadServiceDirectory(Stream content)
        {
            try
            {
                var directory = new SchemeManifestDocument(); directory.Load(content);
                // GetCredentials skips certificates it cannot load, so one bad entry does not stop
                // the rest.
                foreach (var cred in directory.GetCredentials()) QueueEvent(new ServiceCredentialEvent(cred));
                // The enumerable is lazy and is read only when the SetNetworkEndpointsEvent
                // handler calls AddRange.
                QueueEvent(new SetNetworkEndpointsEvent(directory.GetInnerTextsOf("u:NetworkEndpoint")));
            }
            catch (Exception x)
            {
                Warning(true, "W5063-10: service directory loading error:", x); // not a failure.
            }
        }
        private async Task<Stream> GetHostDocument(string relpath)
        {
            HttpClient client = null;
            HttpClientHandler handler = null;
            Uri url = new Uri(SchemeURI);
            // Relative paths resolve against SchemeURI the same way as the registration URL.
            url = new Uri(url, relpath);
            try
            {
                handler = CreateClientHandler();
                client = new HttpClient(handler);
                Trace(Verbose, "M5063-08: GET " + (url)?.ToString() + " ...");
                var response = await client.GetAsync(url);
                // A non-success status throws here and is wrapped with the requested URL.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception x)
            {
                throw new ApplicationException("E5075-12: scheme document " + url.ToString().Quote() + " could not be retrived.", x);
            }
            finally
            {
                client?.Dispose();
                handler?.Dispose();
            }
        }
        private IEnumerable<ICredential> GetCredentials()
        {
            // A copy of the values, so callers never enumerate the live dictionary.
            lock (_servicecredentials) return _servicecredentials.Values.ToList();
        }
        private void ReadEndpoints(GetNetworkEndpointsEvent e)
        {
            // A copy taken under the lock, so later additions do not change the returned array.
            lock (_networkendpoints) e.Result = _networkendpoints.ToArray();
            e.Complete();
        }
        /// <summary>
        /// Called only in Ready, where _manifest has been set.
        /// </summary>
        private void ReadManifest(GetManifestEvent e) { e.Result = _manifest;  e.Complete(); }
        /// <summary>
        /// HTTP content that writes an XmlDocument directly to the request stream, labelled
        /// application/xml.
        /// </summary>
        public sealed class XmlContent : HttpContent
        {
            private readonly XmlDocument _document;
            private readonly XmlWriterSettings _settings;
            public XmlContent(XmlDocument document, XmlWriterSettings settings = null)
            {
                this._document = document ?? throw new ArgumentNullException(nameof(document));
                // Async = true is required because SerializeToStreamAsync calls FlushAsync, which
                // XmlWriter rejects when async is off.
                _settings = settings ?? new XmlWriterSettings { Encoding = Encoding.UTF8, Async = true, };
                Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
            }
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (var writer = XmlWriter.Create(stream, _settings))
                {
                    _document.WriteTo(writer);
                    await writer.FlushAsync();
                }
            }
            protected override bool TryComputeLength(out long length)
            {
                // The length is not known before serializing, so it is reported as unknown.
                length = -1;
                return false;
            }
        }
    }
}
