namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// The outcome of an authentication step (AuthenticationMessage.Status); nothing in the repo
    /// names one.
    /// </summary>
    public enum AuthenticationStatus
    {
    }
}
