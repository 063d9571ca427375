using Communication.Server.DAV;
using Communication.Server.HTTP;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Security;
using DORLERIA.Web.DAV;
using Security.Context;
using Applications.Chat.Services;

namespace Applications.Chat
{
    /// <summary>
    /// The Chat application's HTTP server over a workspace: GET serves the workspace's files, or
    /// with an Upgrade header opens the notification socket. While it runs, contact and credential
    /// notifications are acquired for its clients.
    /// </summary>
    public class ChatServer : HTTPServer
    {
        private readonly ContactNotificationAcquirer _contacts;

        public ChatServer(DORLERIAWorkspace workspace)
        {
            Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            FileSystem = new ChatCMB(this);
            _contacts = new ContactNotificationAcquirer();
        }

        public DORLERIAWorkspace Workspace { get; }

        public ICollectionManager Collections => Workspace;

        public IDAVFileSystemBinding2 FileSystem { get; }

        public ICertificateManager Certificates => Collections.Certificates;

        public IAONProtectionService Protection => Collections.Protection;

        public ISecurityContext DefaultSecurity => Collections.DefaultSecurity;

        protected override async Task ProcessRequest(HTTPContext hc)
        {
            if (hc.Request.HttpMethod == "GET")
            {
                await new CHAT_GET(new DAVContext(hc, (IDAVFileSystemBinding)FileSystem, Collections)).BeginExecute();
            }
            else
            {
                hc.Response.StatusCode = 405;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _contacts.Dispose();
        }
    }
}
