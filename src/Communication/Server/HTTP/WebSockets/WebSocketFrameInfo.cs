namespace Communication.Server.HTTP.WebSockets
{
    public class WebSocketFrameInfo
    {
        public WebSocketCode Code { get; set; }
    }
}
