namespace Security.Interfaces.KeyStores
{
    public interface IKeyStoreLoad
    {
        /// <summary>
        /// The key of a DER SubjectPublicKeyInfo.
        /// </summary>
        Key LoadKey(byte[] data);
    }
}
