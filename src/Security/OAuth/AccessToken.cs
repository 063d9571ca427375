namespace Security.OAuth
{
    public class AccessToken
    {
        public string access_token;

        /// <summary>
        /// Seconds; zero or less for a token that does not expire.
        /// </summary>
        public int expires_in;
    }
}
