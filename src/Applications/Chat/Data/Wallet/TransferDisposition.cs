namespace Applications.Chat.Data.Wallet
{
    /// <summary>
    /// ReadCoinWork reads a minter's Minted as InFlight and Melted as Consumed.
    /// </summary>
    public enum TransferDisposition
    {
        Unspecified,
        Minted,
        InFlight,
        Received,
        Consumed,
        Melted,
        NotFound,
    }
}
