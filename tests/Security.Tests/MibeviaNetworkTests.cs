using System.IO;
using System.Text;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Sockets;
using Xunit;

namespace Security.Tests
{
    public class MibeviaNetworkTests
    {
        /// <summary>
        /// Answers a request with its body upper-cased, as a service node does: the response is
        /// sent first and goes when its body is flushed.
        /// </summary>
        private class UpperService : AuthenticatedService
        {
            public UpperService(INetworkAdapter adapter) : base(adapter) { }

            protected override bool OnRelayRequestReceived(RelayMessage request)
            {
                var response = RelayMessage.CreateResponse(request);
                Send(response);
                var text = new StreamReader(request.Body).ReadToEnd().ToUpperInvariant();
                response.Body.Write(Encoding.UTF8.GetBytes(text));
                response.Body.Flush();
                return true;
            }
        }

        private class Caller : AuthenticatedClient
        {
            public Caller(INetworkAdapter adapter) : base(adapter) { }

            public override Task Connect(bool forcelookup = false) => Task.CompletedTask;

            public Task<ServiceLookupResult> Find(string name) => ServiceLookup(new ServiceLookupParameters { ServiceName = name });

            public async Task<string> Call(NetworkAddress service, string text)
                => new StreamReader(await TransactStream(new MemoryStream(Encoding.UTF8.GetBytes(text)), service)).ReadToEnd();
        }

        private static InternetNetworkAdapter Adapter(string endpoint, BindAction action)
        {
            var adapter = new InternetNetworkAdapter();
            adapter.Start();
            adapter.Bind(endpoint, action);
            return adapter;
        }

        [Fact]
        public async Task PortalRelaysBetweenSpokes()
        {
            var endpoint = "127.0.0.1:" + ShellTests.FreePort();
            using var portal = Adapter(endpoint, BindAction.Bind);
            using var one = Adapter(endpoint, BindAction.Connect);
            using var two = Adapter(endpoint, BindAction.Connect);
            await one.WaitForConnections(10);
            await two.WaitForConnections(10);

            var service = new UpperService(one);
            new ServicePublisher(service, "upper").Start();
            using var caller = new Caller(two);
            var found = (await caller.Find("upper")).Endpoints.Single().ServiceAddress;
            Assert.Equal(service.ServiceAddress, found);
            Assert.Empty((await caller.Find("nobody")).Endpoints);

            Assert.Equal("HELLO", await caller.Call(found, "hello"));

            // The service goes: its spoke answers the request with an error.
            service.Dispose();
            var error = await Assert.ThrowsAsync<ApplicationException>(() => caller.Call(found, "again"));
            Assert.StartsWith("E5374-06:", error.Message);
        }
    }
}
