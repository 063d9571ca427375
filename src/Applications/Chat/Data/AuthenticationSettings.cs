namespace Applications.Chat.Data
{
    /// <summary>
    /// The session kept for auto-login (settings.json).
    /// </summary>
    public class AuthenticationSettings
    {
        public string KeyContainer;
        public string ProtectedPassword;
        public string RepositoryURI;
    }
}
