using Common;
using CUBE4265;
using CUBE4265.Converters;
using CUBE4265.Data;
using CUBE4265.Security;
using CUBE4265.Serialization;
using Security.Context;

namespace DORLERIA.Repositories
{
    public static class RepositoryOperations
    {
        public const string VoucherControlContentType = "cube/voucher-control";

        /// <summary>
        /// Attaches the content under the anchor at index ".", signed with the user's key; with
        /// readers, only they (and the user) may read it. The content key defaults to the
        /// content's SHA-256.
        /// </summary>
        public static async Task<AttachResult> AttachSigned(this IRepositoryLocator locator, ISecurityContext security, byte[] anchor, string contenttype, byte[] content, IEnumerable<string> readers = null, byte[] contentkey = null)
        {
            AttachParameters attachment = new AttachParameters
            {
                ActionCode = AttachAction.Attach,
                ContentType = contenttype,
                Content = content,
                ContentKey = contentkey ?? content.ToSHA256(),
                Index = ".",
                AccessControl = new AttachmentAccessControl()
            };
            foreach (string reader in readers ?? Enumerable.Empty<string>())
            {
                AttachmentAccessConverter.WithEntry(attachment.AccessControl, reader, AccessPrivilege.Read);
            }
            SignerReference signer = new SignerReference { UserName = security.UserName, KeyIdentifier = security.KeyIdentifier };
            attachment.Signature = new AttachmentSignatureFormatter(new X509AttachmentSigner(security.GetX509Certificate2(true)))
                .ComputeSignature(signer, new AttachmentToBeSigned(anchor, attachment), DateTime.UtcNow);
            AttachResponse response = await locator.Connect(security).Attach(anchor, new[] { attachment });
            return response?.Results?.FirstOrDefault()
                ?? throw new InvalidDataException("E5315-01: repository " + locator.Location.Quote() + " gave no result for the attachment.");
        }

        /// <summary>
        /// Every attachment of the content type under the anchor that the user may read, newest
        /// first: page after page, each before the last one seen, until an empty page or one
        /// updated at or before <paramref name="after"/>.
        /// </summary>
        public static async Task<List<AttachResult>> QueryAll(this IRepositoryLocator locator, ISecurityContext security, byte[] anchor, string contenttype, bool wantcontent = true, DateTime after = default)
        {
            ICUBE4365Client client = locator.Connect(security);
            QueryParameters parameters = new QueryParameters { Direction = QueryDirection.Backward, ContentType = contenttype, ContentIndex = "." };
            List<AttachResult> result = new List<AttachResult>();
            while (true)
            {
                QueryResponse page = await client.Query(new QueryRequest { AnchorKey = anchor, WantContent = wantcontent, Parameters = parameters });
                if (page?.Attachments == null || page.Attachments.Count == 0)
                {
                    return result;
                }
                foreach (AttachResult attachment in page.Attachments)
                {
                    if (attachment.UpdateTime <= after)
                    {
                        return result;
                    }
                    result.Add(attachment);
                    parameters.Before = attachment.UpdateTime;
                }
            }
        }

        /// <summary>
        /// A voucher request (the action, e.g. <c>voucher-push</c>) as a manifest of the
        /// repository, and the repository's answer.
        /// </summary>
        public static async Task<VoucherControl> Control(this IRepositoryLocator locator, ISecurityContext security, string action, VoucherControl control)
        {
            ICUBEBinarySerializer serializer = CUBE4265.CUBE4265Factory.GetSerializer();
            ManifestResponse response = await locator.Connect(security).Manifest(new ManifestRequest
            {
                Action = action,
                ContentType = VoucherControlContentType,
                Content = serializer.SerializeToArray(control)
            });
            if (response?.Content == null)
            {
                throw new InvalidDataException("E5312-03: repository " + locator.Location.Quote() + " gave no answer to " + action + ".");
            }
            return serializer.DeserializeFromBuffer<VoucherControl>(response.Content);
        }
    }
}
