using Applications.Chat.Data;
using Applications.Chat.Operations;
using Applications.Chat.Serialization;
using Applications.Chat.Services;
using Applications.Chat.Services.DIGID;
using CFS.Commands;
using Common;
using Communication.Server.DAV;
using Communication.Server.HTTP;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Security;
using DORLERIA.Streams.Abstract;
using DORLERIA.Web.DAV;
using Security.Context;

namespace Applications.Chat
{
    /// <summary>
    /// The Chat application's HTTP server over a workspace: POST runs a Chat command, GET serves
    /// the workspace's files, or with an Upgrade header opens the notification socket. While it
    /// runs, contact and credential notifications are acquired for its clients.
    /// </summary>
    public class ChatServer : HTTPServer
    {
        private readonly ContactNotificationAcquirer _contacts;

        private readonly Lazy<ImageCache> _imagecache;

        public ChatServer(DORLERIAWorkspace workspace)
        {
            Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            FileSystem = new ChatCMB(this);
            _contacts = new ContactNotificationAcquirer();
            _imagecache = new Lazy<ImageCache>(() => new ImageCache(Collections.GetService<ILocalStreamRepository>()));
        }

        public DORLERIAWorkspace Workspace { get; }

        public ICollectionManager Collections => Workspace;

        public IDAVFileSystemBinding2 FileSystem { get; }

        public ICertificateManager Certificates => Collections.Certificates;

        public IAONProtectionService Protection => Collections.Protection;

        public ISecurityContext DefaultSecurity => Collections.DefaultSecurity;

        private ImageCache ImageCache => _imagecache.Value;

        /// <summary>
        /// The DIGID token and the image cache have paths of their own; any other GET is a file or
        /// the notification socket, any other POST a command.
        /// </summary>
        protected override async Task ProcessRequest(HTTPContext hc)
        {
            string path = hc.Request.Path;
            if (path == ChatConfiguration.TokenAcceptorURI)
            {
                await new DigidTokenHandler(Protection).AcceptToken(hc);
            }
            else if (path == ChatConfiguration.ImageCacheURI)
            {
                await ImageCache.GetHandler(hc);
            }
            else if (hc.Request.HttpMethod == "GET")
            {
                await new CHAT_GET(new DAVContext(hc, FileSystem, Collections)).BeginExecute();
            }
            else if (hc.Request.HttpMethod == "POST")
            {
                await ProcessCommand(hc);
            }
            else
            {
                hc.Response.StatusCode = 405;
            }
        }

        /// <summary>
        /// The body is a Chat command; its operation's result goes back as JSON. A failure gives a
        /// failed result holding the error.
        /// </summary>
        private async Task ProcessCommand(HTTPContext hc)
        {
            ChatApiSerializer serializer = new ChatApiSerializer();
            CommandResult result;
            try
            {
                IOperation operation = OperationFactory.Create(this, serializer.Deserialize(hc.Request.InputStream));
                await operation.Execute();
                result = operation.Context.Result;
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                Log.CreateWarning().WithHeader("W5304-01: CHAT command failed: " + x.Message).Submit();
                result = new CommandResult { Status = CommandStatusCode.failed };
                result.Items.Add(new ChatErrorInfo(x));
            }
            hc.Response.ContentType = "application/json; charset=utf-8";
            serializer.Serialize(result, hc.Response.OutputStream, true);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _contacts.Dispose();
        }
    }
}
