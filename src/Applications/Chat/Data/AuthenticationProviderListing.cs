namespace Applications.Chat.Data
{
    /// <summary>
    /// Providers stays null until assigned; no empty list is made.
    /// </summary>
    public class AuthenticationProviderListing
    {
        public List<AuthenticationProvider> Providers;
    }
}
