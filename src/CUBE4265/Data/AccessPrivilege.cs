namespace CUBE4265.Data
{
    /// <summary>
    /// Read is the only member, so it is also the zero value of an unset field.
    /// </summary>
    public enum AccessPrivilege
    {
        Read
    }
}
