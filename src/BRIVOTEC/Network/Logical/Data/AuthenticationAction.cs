namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// The step of an authentication exchange (AuthenticationMessage.Action); nothing in the repo
    /// names a step.
    /// </summary>
    public enum AuthenticationAction
    {
    }
}
