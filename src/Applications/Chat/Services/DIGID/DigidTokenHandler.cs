using System;
using System.Web;
using Common;
using Common.Stateful;
using DORLERIA.Security;
using System.Collections.Generic;

using static Applications.Chat.Diagnostics.ChatScmClientTraceFlag;
using System.Threading.Tasks;
using Communication.Server.DIGID.Messages;
using Security.OAuth;
using System.Collections.Specialized;

namespace Applications.Chat.Services.DIGID
{
    internal class DigidTokenHandler
        : StatefulObject
    {
        public IAONProtectionService Protection { get; }

        /// <summary>
        /// True to declare verbose.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DigidTokenHandler));

        /// <summary>
        /// Creates a new instance of the token accepter.
        /// </summary>

        public DigidTokenHandler(IAONProtectionService protection)
        {
            Protection = protection ?? throw new ArgumentNullException(nameof(protection));
        }

        /// <summary>
        /// Invoke to receive a token.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>

        public async Task AcceptToken(HttpContextBase context)
        {
            var response = context.Response;

            Trace(Verbose, "M4648-23: CHAT accept OpenID token:", context.Request.QueryString.ToDebugString());

            // hsurl must be an absolute URI, since GetServiceURI and RegisterServiceEndpoints both
            // parse it with new Uri.
            var hsurl = context.Request.QueryString["hsurl"];
            var code = context.Request.QueryString["code"];

            // Create the handshake exchange with the DIGID service.

            var handshake = new CubeAuthenticationHandshake();
            handshake.ServiceSecurity = DeviceCertificateManager.DeviceCertificate;
            handshake.ServiceName = ChatConfiguration.DigidServiceName;

            // WAIT: Perform the handshake.

            await handshake.Authenticate(hsurl, code);

            // Obtain client-entry.
            var username = handshake.RemoteIdentity.CommonName;

            // The entry is fetched and reset before RegisterServiceEndpoints adds this handshake's
            // endpoints to it, so this order must hold.
            var clm = GetClientEntry(username);

            // Reset tokens.
            await clm.Reset();

            // Register individual service endpoints:
            var tokencount = await RegisterServiceEndpoints(clm, hsurl, handshake);

            Trace(Verbose, $"M4653-07: CHAT received {tokencount} token(s) from {hsurl.Quote()}.");

            // Setup the redirect to the CHAT entry-point.
            var qs = new NameValueCollection();
            qs.Add("flow", "digid");
            qs.Add("UserName", username);
            qs.Add("ServiceURI", GetServiceURI(hsurl, "scm4653"));

            // 303 See Other makes the browser follow up with a GET to the redirect location.
            response.StatusCode = 303; // (O, CHAT)
            // The redirect is relative to the current host, and the query carries the flow, user
            // name and service URI.
            response.RedirectLocation = "/?" + qs.EncodeQueryString();

            Trace(Verbose, $"M4655-13: CHAT authentication OpenID completed, redirect ...", qs.ToDebugString());
        }

        private string GetServiceURI(string hsurl, string serviceuri)
        {
            return new Uri(new Uri(hsurl), serviceuri).ToString();
        }

        /// <summary>
        /// Returns the client-entry for the established user-name.
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        private DigidClientManager GetClientEntry(string username)
        {
            return DigidClientManager.GetEntry(username, Protection, true);
        }

        /// <summary>
        /// Invoke to register service endpoints.
        /// </summary>
        /// <param name="clm"></param>
        /// <param name="hsurl"></param>
        /// <param name="handshake"></param>
        /// <returns></returns>

        private async Task<int> RegisterServiceEndpoints(DigidClientManager clm, string hsurl, CubeAuthenticationHandshake handshake)
        {
            var result = 0;

            var baseuri = new Uri(hsurl);
            
            var username = clm.UserName;

            // A missing sepl list counts as empty, which leads to the warning below.
            foreach (var binding in handshake.Response.sepl ?? new List<HandshakeServiceBinding>())
            {
                // Endpoint can be a complete URI or a base relative path.

                var endpoint = binding.endpoint;

                // A relative endpoint is resolved against hsurl. Strings that do not parse as URIs
                // are warned about and skipped.
                if (Uri.TryCreate(endpoint, UriKind.RelativeOrAbsolute, out var endpointuri))
                {
                    // Create the complete absolute URI.
                    endpointuri = !endpointuri.IsAbsoluteUri ? new Uri(baseuri, endpointuri) : endpointuri;

                    // Register access-token:
                    Trace(Verbose, $"M4655-12: service ({username}, {binding.service}) endpoint {endpointuri.ToString().Quote()} register access-token ...");

                    // A binding without its own token falls back to the handshake token, and every
                    // token gets the handshake ttl.
                    var token = new AccessToken()
                    {
                        access_token = binding.token ?? handshake.Response.token,
                        expires_in = handshake.Response.ttl,
                    };

                    // WAIT: Register the token with the specified Service-URI.
                    await AccessTokenManager.RegisterToken(new TokenRequest() { URI = endpointuri.ToString(), UserName = username }, token);

                    // Register service at local context:
                    clm.RegisterServiceEndpoint(
                        new HandshakeServiceBinding() { service = binding.service, endpoint = endpointuri.ToString() }
                        );

                }
                else
                {
                    Warning(true, $"W4655-11: service endpoint {endpoint.Quote()} not accepted.");
                }

                // Every binding is counted, accepted or not, so the return value is bindings
                // received, not tokens registered.
                result++;
            }

            if (result == 0)
            {
                Warning(true, $"M4668-07: handshake did not receive any service-endpoint(s).");
            }

            return result;
        }
    }
}
