/*
 * Base classes for network service nodes: ServiceNode holds the node's credential and the shared
 * message serializer, and ServiceNode<S> ties a node to a service S. Start initializes the
 * service, and BindToNetwork binds the scheme's endpoints on the adapter, waits for connections
 * and publishes the node under the manifest's service name. For each relay request a response
 * message is sent, the request body is deserialized to a ServiceRequest, run through TransactGuard
 * and the overridable Transact, and the reply is serialized into the response body. Service
 * failures come back as an ErrorIndication; body handling failures send a ServiceStatusMessage to
 * the requester.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using Common;
using Serialization.S4450;
using MIBEVIA.Converters;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Diagnostics;
using MIBEVIA.Messages;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Network.Abstract
    {
    public abstract class ServiceNode : AuthenticatedService
        {
        public ICredential Credential { get; set; }
        public abstract Task Start();

        protected MessageSerializer Serializer => MessageSerializer.Instance;

        protected ServiceNode(INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address) { }
        protected override bool ShowState => true;
        }

    public abstract class ServiceNode<S> : ServiceNode, INetworkManagementNode
        where S : ServiceBase
        {
        private readonly Lazy<string> _label;
        public abstract S Service { get; }

        string INetworkManagementNode.Label => _label.Value;

        protected ServicePublisher Publisher { get; private set; }

        protected ServiceNode(INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
            {
            // ValidateLabel runs once, on the first read of the management Label, and its result
            // is kept; the base version gives null.
            _label = new Lazy<string>(ValidateLabel);
            }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxServiceEventsTraceFlag));
        protected bool ShowAPDU => ClassTrace.IsTraceEnabled(typeof(VxServiceIOTraceFlag));
        protected virtual string ValidateLabel()
            => null;

        /// <summary>
        /// Starting a node only initializes its service; joining the network is done separately by
        /// BindToNetwork.
        /// </summary>
        public override Task Start()
            => Service.Initialize();

        public async Task BindToNetwork()
            {
            var timestamp = DateTime.UtcNow;

            var bindcount = 0;
            var manifest = await Service.Scheme.GetManifest();
            var endpoints = await Service.Scheme.GetEndpoints();
            Trace(true, "M5079-08: found " + endpoints.Length + " endpoint(s):", endpoints.ToSeparatorList(null));
            foreach (var endpoint in endpoints)
                {
                // Starts as the raw endpoint so the warning still names it when ConvertEndpointURI
                // throws.
                var endpointUri = endpoint;
                try
                    {
                    endpointUri = await NetworkConverter.ConvertEndpointURI(endpoint, false);
                    Adapter.Bind(endpointUri, BindAction.Connect);
                    // Counts only endpoints whose conversion and bind both returned; a failed
                    // endpoint is logged and skipped, and binding goes on.
                    ++bindcount;
                    }
                catch (Exception ex)
                    {
                    Warning(true, "W5087-08: endpoint " + endpointUri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " bind error:", ex);
                    }
                }

            Trace(true, "M5079-12: waiting for " + bindcount + " network connection(s) ...");
            // Waits whatever bindcount is, including 0, so publishing goes ahead even if no
            // endpoint bound.
            await Adapter.WaitForConnections(10);
            Trace(true, "M5079-14: publish as " + manifest.CubeNetServiceName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " service " + ServiceAddress + " on " + Adapter.LocalAddress + " ...");
            // An existing publisher is kept, so a repeated bind starts the same publisher again
            // rather than creating another.
            Publisher = Publisher ?? new ServicePublisher(this, manifest.CubeNetServiceName);
            Publisher.Start();
            Trace(true, "M5079-14: bind to network completed.");
            }

        protected override bool OnRelayRequestReceived(RelayMessage request)
            {
            var result = true;
            try
                {
                // The response message is created from the request and sent before Transact fills
                // its body.
                var response = RelayMessage.CreateResponse(request);
                Send(response);
                // Transact is async void, so only exceptions thrown before its first await reach
                // this catch; later failures are handled inside it.
                Transact(request, response);
                }
            catch (Exception ex)
                {
                Warning(true, "W5061-28: relay message processing error:", ex);
                result = false;
                }
            return result;
            }

        /// <summary>
        /// Reports a failure to the requester by swapping the request's sender and recipient and
        /// echoing its timestamp with the exception summary.
        /// </summary>
        private void SendServiceStatusError(RelayMessage request, Exception ex)
            {
            var error = new ServiceStatusMessage();
            error.Sender = request.Recipient;
            error.Recipient = request.Sender;
            error.RequestTimestamp = request.Timestamp;
            error.ErrorMessage = ex.ToSummaryString();
            Send(error);
            }

        protected override void Dispose(bool disposing)
            {
            // The publisher is disposed before the base node, and is null if BindToNetwork never
            // ran.
            Publisher?.Dispose();
            base.Dispose(disposing);
            }

        /// <summary>
        /// The base handles only ServiceStatusRequest; anything else throws NotSupportedException,
        /// which TransactGuard turns into an ErrorIndication.
        /// </summary>
        protected virtual Task<ServiceResponse> Transact(ServiceRequest request)
            {
            ServiceResponse response;
            if (request is ServiceStatusRequest status)
                response = GetServiceStatus();
            else
                throw new NotSupportedException("E5061-28: service request [" + request + "] was not supported.");
            return Task.FromResult(response);
            }

        protected virtual ServiceStatusResponse GetServiceStatus()
            => new ServiceStatusResponse();

        private async void Transact(RelayMessage request, RelayMessage response)
            {
            using (var input = new MemoryStream())
            using (var output = new MemoryStream())
                {
                try
                    {
                    // The body is copied into memory and rewound so the serializer reads from
                    // position 0.
                    await request.Body.CopyToAsync(input);
                    input.Position = 0;
                    var srequest = Serializer.DeserializeFromStream<ServiceRequest>(input);
                    TraceAPDU(false, request, srequest);
                    var sresponse = await TransactGuard(srequest);
                    TraceAPDU(true, response, sresponse);
                    Serializer.SerializeToStream(output, sresponse);
                    output.Position = 0;
                    await output.CopyToAsync(response.Body);
                    response.Body.Flush();
                    }
                catch (Exception ex)
                    {
                    // Failures here come from reading, deserializing, serializing or writing the
                    // body, since TransactGuard catches the service's own errors.
                    Warning(true, "W5062-13: service [" + this + "] transaction failed:", ex);
                    SendServiceStatusError(request, ex);
                    }
                }
            }

        private void TraceAPDU(bool sending, RelayMessage message, object content)
            {
            if (ShowAPDU)
                {
                // Received messages show ====>, replies <====, with the message type name padded
                // to 30 characters.
                var prefix = (sending ? "<====" : "====>");
                var sname = content.GetType().Name.SQLIDQuote();
                Trace(true, "M5064-28: " + prefix + " " + sname.PadRight(30) + " " + message.Sender + " -> " + message.Recipient + ":", content.ToDebugString());
                }
            }

        private async Task<ServiceResponse> TransactGuard(ServiceRequest srequest)
            {
            ServiceResponse sresponse = null;
            try
                {
                sresponse = await Transact(srequest);

                // A null response is treated as a failure so the caller always gets something to
                // serialize.
                if (sresponse == null)
                    throw new InvalidOperationException("E5062-14: service did not produce a response-message.");
                }
            catch (Exception ex)
                {
                Warning(true, "W5061-27: service request [" + srequest + "] failed:", ex.ToSummaryString(), ex);
                // Any exception becomes an ErrorIndication with the summary text, so the client
                // still receives a response.
                sresponse = new ErrorIndication() { ErrorMessage = ex.ToSummaryString() };
                }

            return sresponse;
            }

        }
    }
