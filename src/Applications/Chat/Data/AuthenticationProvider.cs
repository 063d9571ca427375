namespace Applications.Chat.Data
{
    /// <summary>
    /// One entry of an AuthenticationProviderListing; every field is null until set.
    /// </summary>
    public class AuthenticationProvider
    {
        public string Key;
        public string Method;
        public string RedirectURI;
        public string Header;
        public string Description;
        public string Logo;
    }
}
