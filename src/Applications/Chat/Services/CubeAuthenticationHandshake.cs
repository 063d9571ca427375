using DORLERIA.Converters;
using Common;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Security;
using Security.Context;
using Security.Interfaces;
using DORLERIA;
using DORLERIA.Security;
using Server = Communication.Server;

namespace Applications.Chat.Services
{
    //     110             -   module identity mechanism.
    /*a!hshndl1 M4851-01.48.23: client-side host-to-module authentication handshake engine.*/
    public class CubeAuthenticationHandshake
    {
        /// <summary>
        /// Indented, and null fields are left out of the request, so unset optional members such as
        /// ServiceName are not sent.
        /// </summary>
        static readonly /*a!settings1 M8538-05: json settings.*/ JsonSerializerSettings
            JsonSettings/*^settings1*/ = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
            };/*JsonSerializerSettings1 M8538-06: json settings.*/

        //                CLASSES.

        public class /*a!tok1 M8346-08: decoded pairing token.*/ PairingToken/*^tok1*/
        {
            public byte[] /*a!skey1 M8346-09: session key.*/ SessionKey;//^skey1.
            public string /*a!code1 M8346-10: original pairing code.*/ Code;//^code1.
            public byte[] /*a!comm1 M8347-07: encoded host commitment.*/ Commitment;//^comm1.
            public string /*a!hsurl1 M8348-15: url of handshake server.*/ HandshakeURL;
        }//^PairingToken1.

        public /*a!in1 M8347-14: encoded pairing token.*/ PairingToken Input
        { get; private set; }//^in1.
        /* M8347-15: injected module identity.*/ public ISecurityContext ServiceSecurity { get; set; }
        public /*a!swarm1 M8346-34: service warrant.*/ string ServiceName { get; set; }
        public Server.DIGID.Messages.HandshakeResponse Response { get; private set; }
        public ISecurityContext RemoteIdentity { get; private set; }

        public override string/*a!tos1 M5118-14: for subsystem tracing.*/ ToString() => GetType().Name;

        private void Trace(string message, params object[] data) {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data).Submit();
        }//^Trace.
        /// <summary>
        /// Response and RemoteIdentity are cleared first, so a failed call never leaves the result
        /// of an earlier handshake visible. The code is parsed before the credential check, so a
        /// malformed code fails even for an unsupported credential.
        /// </summary>
        public async Task Authenticate(string hsurl, string code)
        {
            Response = null;
            RemoteIdentity = null;
            Input = ParsePairingCode/*a!fcn1 M4657-23: decode pairing code.*/(code);//^fcn1.
            // The handshake address is stored on the token because the decoded code carries no
            // URL.
            Input.HandshakeURL = hsurl;
            // Only ECIC credentials are handled. Any other credential, or null, ends in
            // NotSupportedException.
            if (ServiceSecurity is ECICSecurityCredential ecic)
            {
                //  Dispatch handler based on module identity scheme.
                await AuthenticateECIC(Input, ecic);
            }
            else
            {
                throw new NotSupportedException("E4549-10: service credential [" + ServiceSecurity?.ToString() + "] was not supported."); //{c15540287}
            }//?
        }//^Authenticate.

        private async Task /*a!fcn2 M8348-26: secure module authentication via cheq.*/
            AuthenticateECIC/*^fcn2*/ (PairingToken input, ECICSecurityCredential/*a!idty1 M8349-01: devices are ECIC credentials.*/ credential)
        {
            //  We must use Identity (the identity factory) with Terminal (protocol).
            ISecurityPrincipal/*a!Pipd1 M8355-43.55: protocol identity principal.*/ principal/*a!Pipd1*/ = credential.Principal;
            // A server-role terminal is created from the principal's own protocol factory.
            ISecurityProtocolTerminal/*a!term1 M8348-06: security protocol terminal.*/ protocol/*^term1*/ = principal.GetService<ISecurityProtocolServerFactory>().CreateServer();
            //  Inject local ECIC identity as parameter for security protocol.
            //  The injection of credential into protocol enables it to identify principal.
            SetProtocolCommitment(protocol, principal, input.Commitment);
            // The commitment must be injected before this first step. Processing null starts the
            // exchange and yields the challenge that is sent to the server.
            byte[] challenge = (byte[])
                /*a!step1 M8348-07: do (default) first step to get challenge.*/ protocol.Process(null/*^step1*/)!;
            using (HttpClient/*a!client1 M8348-05: server authentication channel.*/ client/*^client1*/ = new HttpClient())
            {
                // URLs:
                // E0892 B5101 CUBE/IDP Server URLs [{c7002918}].
                // E0892 B5101 CUBE-FE Server URLs [{c7002919}].
                //  Prepare to exchange authentication using obtained URL.
                client.BaseAddress = new Uri(input.HandshakeURL);
                //  Pro forma GET on dummy root-level resource.
                await/*pro forma*/ client.GetAsync(string.Empty);
                //  Exchange handshake with server, first request challenge and second sends response.
                //  1. Send challenge message with request-challenge message.
                string
                /*a!jsonchal1 M8348-08: json-formatted server challenge.*/ json/*^jsonchal1*/
                = Newtonsoft.Json.JsonConvert.SerializeObject(new Server.DIGID.Messages.HandshakeRequest
                {
                    op = Server.DIGID.Messages.HandshakeOpCode.challenge.ToString(),
                    // input-specified handshake code.
                    code = input.Code,
                    // challenge value from protocol.
                    data = challenge,
                    hsurl = input.HandshakeURL,
                    service = ServiceName,
                    wanttoken = true,
                    wantsepl = true
                }, JsonSettings);
                HttpContent/*a!content1 M8348-09: json content.*/ content/*^content1*/ =
                    new StringContent(json!, Encoding.UTF8, "application/json");
                Trace("M4649-13: <==== AUTH");
                // Posts to the base address itself. The HTTP status is not checked here; success
                // is judged only from the success flag in the response body.
                json = await (await /*a!post1 M8348-13: post challenge.*/
                    client.PostAsync("", content/*^post1*/)).Content.ReadAsStringAsync();
                Response = /*a!dchal1 M8348-10: handshake response.*/ JsonConvert.DeserializeObject<Server.DIGID.Messages.HandshakeResponse>(json!)!;
                Trace("M4649-13: ====> AUTH", Response.success);
                if (!Response.success)
                {
                    //  Fail fast, give-up.
                    throw new ApplicationException("E4549-14: handshake unsuccessful: " + Response.message);
                }//?
                byte[]? data = /*a!rdata1 M8348-27: response data.*/ Response.data;
                // Feeding the server's data back into the same terminal completes the exchange.
                // The bytes returned by this step are not sent anywhere.
                data = (byte[])/*a!step2 M8348-28: complete protocol exchange.*/ protocol.Process(/*a!data1 M8348-29.1623.33: response data.*/ data/*^data1*/)!;
                // A server-reported success is not enough; the local protocol must also reach the
                // ready state, or the handshake fails.
                if (protocol.Disposition != SecurityProtocolDisposition.ready)
                {
                    throw new ApplicationException("E4649-15: handshake security protocol failed.");
                }//?
                // The peer principal is read under the "Remote" result name. A missing result, or
                // one of another type, throws.
                ISecurityPrincipal? remoteidentity = protocol.GetResult("Remote") as ISecurityPrincipal;
                if (remoteidentity != null) RemoteIdentity = DeviceCertificateManager.Instance.OpenCredential(remoteidentity)!;
                else
                {
                    throw new ApplicationException("E4651-03: remote identity unavailable.");
                }//?
            }//^using-!client1.
            // RemoteIdentity is set here, because every other path out of the exchange has thrown.
            Log.Create(LogSeverity.success).WithHeader(
                "M4649-17: CUBE device authentication handshake successful.").WithFormattedData(
                new { identity = RemoteIdentity.UserName, keyid = RemoteIdentity.KeyIdentifier, input.HandshakeURL })
                .Submit();
        }//^AuthenticateECIC1.
        private void SetProtocolCommitment(ISecurityProtocolTerminal protocol, ISecurityPrincipal identity, byte[] commitment)
        {
            // The commitment bytes are loaded as a key through the principal's key-store service
            // and handed to the protocol as "InjectedCommitment".
            Key key = identity.GetService<Security.Interfaces.KeyStores.IKeyStoreLoad>().LoadKey(commitment);
            protocol.SetParameter("InjectedCommitment", key);
        }//^SetProtocolCommitment1.

        /// <summary>
        /// Decoded layout: the first 32 bytes are the session key and any remaining bytes are the
        /// commitment. For example, 52 decoded bytes give a 32-byte key and a 20-byte commitment;
        /// exactly 32 bytes leave Commitment null.
        /// </summary>
        private PairingToken /*a!fcn1 M8346-03: decode encoded pairing code to bytes.*/ ParsePairingCode/*^fcn1*/(string code)
        {
            PairingToken result = new PairingToken();
            byte[] bytes = Base32Encoding.GetBytes(code);
            // 32 bytes session key.
            result.SessionKey = bytes.Extract(0, 32);
            //^M8346-05:session key.
            // optional commitment.
            if (bytes.Length > 32)
            {
                result.Commitment/*commitment1*/ = bytes.Extract(32, bytes.Length - 32);
            }//^commitment1.
            // The code is kept exactly as passed in and is sent to the server verbatim.
            result.Code = code;
            return result;
        }//^ParsePairingCode1.
    }//^CubeAuthenticationHandshake.
}//^Applications.Chat.Services.
