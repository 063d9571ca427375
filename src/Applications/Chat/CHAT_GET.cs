/*
 * Handles chat GET requests. A request whose Upgrade header yields a WebSocket connect request
 * becomes a raw-socket notification stream backed by the chat server's collections. Every other
 * request falls through to the inherited DAV GET handling.
 */
namespace Applications.Chat
{
   using DORLERIA.Extensions;
   using Common;
   using Communication.Exceptions;
   using Communication.Server.DAV;
   using Communication.Server.DAV.Actions;
   using Communication.Server.HTTP.WebSockets;
   using System.Threading.Tasks;


   // ----------------------------------------------------------------------------

   internal class CHAT_GET : DAV_GET
   {
      public ChatServer ChatServer
      {
         get
         {
            // The cast throws InvalidCastException if the hosting server is not a ChatServer.
            return (ChatServer)HC.Server;
         }
      }

      public CHAT_GET(DAVContext davc) : base(davc)
      {
         return;
      }

      public override Task<int> BeginExecute()
      {
         if (null != Request.Headers[@"Upgrade"])
         {
            // A null result means the upgrade request was not a usable WebSocket handshake, so it
            // is served as an ordinary GET.
            var connect = WebSocketHandlerHelper.ConnectExtract(HC);
            if (null != connect)
            {
               return BeginWebSocketConnect(connect);
            }
         }
         return base.BeginExecute();
      }

      private Task<int> BeginWebSocketConnect(WebSocketConnect connect)
      {
         // The connection must expose its raw socket, or the upgrade cannot be handed over and the
         // request fails.
         if (!(HC is Communication.Server.HTTP.Abstract.IRawSocketContext rc))
         {
            throw new System.NotSupportedException(@"E4488-20: WS raw socket not supported.");
         }
         if (!connect.IsValid)
         {
            // Prefers the error recorded during extraction and falls back to a generic one.
            throw connect.Error ?? new WebSocketServerException(@"E4488-15: WS connection failed.");
         }
         if (0 != connect.ProtocolsRequested.Length)
         {
            throw new System.NotImplementedException(@"R4488-18: TODO: select from protocols " + connect.ProtocolsRequested.ToSeparatorList() + @".");
         }
         var rs = new Services.ChatNotifyService(ChatServer.Collections);
         // The socket is handed to the notify service in raw mode before the handshake
         // confirmation is sent. The zero result is returned as an already completed task.
         rc.SwitchToRawMode(rs, null); // ref data
         WebSocketHandlerHelper.ConnectConfirm(HC, connect);
         return Task.FromResult(0);
      }
   }
}
