namespace Applications.Chat.Data.Wallet
{
    /// <summary>
    /// Loading comes first: an account that has not finished loading reports it.
    /// </summary>
    public enum AccountDisposition
    {
        Loading,
        Active,
        NotExisting,
        Unavailable,
        Failed,
    }
}
