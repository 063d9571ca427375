namespace Applications.Chat.Data.DIGID
{
    public enum CredentialSource
    {
        /// <summary>
        /// None is 0, the default when no source was set.
        /// </summary>
        None,
        SCM,
        UserKeyStore,
        LocalFile,
        DeviceKeyStore,
    }
}
