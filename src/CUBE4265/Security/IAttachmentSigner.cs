namespace CUBE4265.Security
{
    /// <summary>
    /// Signs data, and checks a signature against the same data.
    /// </summary>
    public interface IAttachmentSigner
    {
        byte[] Sign(byte[] data);

        bool Verify(byte[] data, byte[] signature);
    }
}
