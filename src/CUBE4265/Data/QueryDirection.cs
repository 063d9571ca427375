namespace CUBE4265.Data
{
    /// <summary>
    /// Backward is the only member, so it is also the default value.
    /// </summary>
    public enum QueryDirection
    {
        Backward
    }
}
