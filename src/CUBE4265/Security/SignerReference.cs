namespace CUBE4265.Security
{
    /// <summary>
    /// Names a signer by user name and key identifier.
    /// </summary>
    public class SignerReference
    {
        public string UserName;

        public string KeyIdentifier;
    }
}
