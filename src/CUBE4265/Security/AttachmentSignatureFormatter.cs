namespace CUBE4265.Security
{
    /// <summary>
    /// Makes and checks attachment signatures with a signer.
    /// </summary>
    public class AttachmentSignatureFormatter
    {
        public AttachmentSignatureFormatter(IAttachmentSigner signer)
        {
            Signer = signer;
        }

        public IAttachmentSigner Signer { get; }

        public AttachmentSignature ComputeSignature(SignerReference signer, AttachmentToBeSigned tbs, DateTime timestamp)
        {
            timestamp = timestamp == default ? DateTime.UtcNow : timestamp.ToUniversalTime();
            return new AttachmentSignature
            {
                UserName = signer.UserName,
                KeyIdentifier = signer.KeyIdentifier,
                Timestamp = timestamp,
                Value = Signer.Sign(tbs.Encode(signer, timestamp))
            };
        }

        /// <summary>
        /// Checks the signature over the attachment as signed by the name, key and time the
        /// signature gives.
        /// </summary>
        public bool VerifySignature(AttachmentToBeSigned tbs, AttachmentSignature signature)
        {
            SignerReference signer = new SignerReference { UserName = signature.UserName, KeyIdentifier = signature.KeyIdentifier };
            return Signer.Verify(tbs.Encode(signer, signature.Timestamp), signature.Value);
        }
    }
}
