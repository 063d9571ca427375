namespace Security.OAuth
{
    /// <summary>
    /// A user's token for a service endpoint.
    /// </summary>
    public class TokenRequest
    {
        public string URI;

        public string UserName;
    }
}
