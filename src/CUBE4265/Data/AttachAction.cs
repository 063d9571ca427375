namespace CUBE4265.Data
{
    /// <summary>
    /// Attach is zero, so an unset field reads as Attach.
    /// </summary>
    public enum AttachAction
    {
        Attach,
        Detach
    }
}
