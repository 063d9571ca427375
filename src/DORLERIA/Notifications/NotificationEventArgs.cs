namespace DORLERIA.Notifications
{
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// What happened, as a URI, e.g. <c>chat:notification:MessagePublished</c>.
        /// </summary>
        public string Kind;

        public object Instance;

        public object Content;
    }
}
